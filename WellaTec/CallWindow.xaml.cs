using System;
using System.Windows;

namespace WellaTec
{
    /// <summary>
    /// Incoming call: shows the caller's name and raises Accept or Decline (sender is the window).
    /// </summary>
    public partial class CallWindow : Window
    {
        public event EventHandler Accept;
        public event EventHandler Decline;

        public CallWindow(string caption)
        {
            InitializeComponent();
            CaptionTextBlock.Text = caption;
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (Accept != null)
            {
                Accept(this, EventArgs.Empty);
            }
        }

        private void DeclineButton_Click(object sender, RoutedEventArgs e)
        {
            if (Decline != null)
            {
                Decline(this, EventArgs.Empty);
            }
        }
    }
}
