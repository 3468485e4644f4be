/*
 * Shows a preview image in a small window the user can drag. Callers set PreviewImageSource, which
 * reads and writes the image element's Source directly.
 */
using System.Windows;
using System.Windows.Input;

namespace WellaTec
{
    /// <summary>
    /// Interaction logic for ScreenSharePopup.xaml
    /// </summary>
    public partial class ScreenSharePopup : Window
    {
        public ScreenSharePopup()
        {
            InitializeComponent();
            DataContext = this;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Top = 50;
            // Keeps a 50-unit margin from the top and right of the primary screen; for a screen
            // width of 1920 and a Width of 300, Left is 1570.
            Left = SystemParameters.PrimaryScreenWidth - 50 - Width;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        public System.Windows.Media.ImageSource PreviewImageSource
        {
            get { return previewImage.Source; }
            set { previewImage.Source = value; }
        }

        #region Event Handlers
        private void OnCloseButtonClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
