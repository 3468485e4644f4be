/*
 * A confirmation dialog whose heading, message and button labels are filled in through write-only
 * properties; each button ends a modal showing with true or false.
 */
using System.Windows;
using System.Windows.Interop;

namespace WellaTec
{
    public partial class ConfirmWindow : Window
    {
        public ConfirmWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Write-only, so callers set all four strings before showing the window.
        /// </summary>
        public string Caption
        {
            set
            {
                this.HeaderTextBlock.Text = value;
            }
        }

        public string Text
        {
            set
            {
                this.ContentTextBlock.Text = value;
            }
        }

        public string ConfirmText
        {
            set
            {
                this.ConfirmButton.Content = value;
            }
        }

        public string DenyText
        {
            set
            {
                this.DenyButton.Content = value;
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult throws unless the window came from ShowDialog, so this guards
            // by checking that the thread is modal.
            if(ComponentDispatcher.IsThreadModal)
            {
                // Assigning DialogResult also closes the window, and ShowDialog returns true.
                this.DialogResult = true;
            }
        }

        private void DenyButton_Click(object sender, RoutedEventArgs e)
        {
            if(ComponentDispatcher.IsThreadModal)
            {
                // ShowDialog returns false here.
                this.DialogResult = false;
            }
        }
    }
}
