/*
 * Starts the application only when CheckIfAlreadyRunning returns false and CheckConfiguration
 * returns true, then builds the main model and window and shows the window before base startup
 * runs. Once the model raises DeviceSettingsInitialized, a parseable proxy IP address is required,
 * and only then are the display language and custom skin applied. The configuration checks run in
 * a fixed order: FFmpeg executable, conference camera, sound output, sound input. The first one
 * that fails shows a warning, calls Shutdown and returns false.
 */
using System.IO;
using System.Net;
using System.Windows;
using Bribelia.Common;
using Talnotro.AudioVideo;
using Talnotro.Common;
using WellaTec.I18n;
using WellaTec.Properties;

namespace WellaTec
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : BaseTalnotroApplication
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Short-circuit evaluation skips CheckConfiguration, with its dialogs and shutdown,
            // when CheckIfAlreadyRunning returns true; on any failed check base.OnStartup is never
            // called.
            if (!CheckIfAlreadyRunning() && CheckConfiguration())
            {
                MainModel model = new MainModel();
                model.DeviceSettingsInitialized += OnDeviceSettingsInitialized;

                MainWindow mainWindow = new MainWindow(new MainWindowModel(model));
                mainWindow.Show();
                base.OnStartup(e);
            }
        }
        
        public void SetDisplayCulture()
        {
            // A null, empty or whitespace language leaves the current culture unchanged.
            if (!string.IsNullOrWhiteSpace(DeviceSettings.Instance.DisplayLanguage))
            {
                ChangeDisplayCulture(DeviceSettings.Instance.DisplayLanguage);
            }
        }

        private void OnDeviceSettingsInitialized(object sender, System.EventArgs e)
        {
            // Check if the proxy address has been configured
            IPAddress proxyAddress;
            // Only text that IPAddress.TryParse accepts passes; a null or empty value, or a host
            // name, throws out of the event handler.
            if (!IPAddress.TryParse(ConferenceManager.ProxyAddress, out proxyAddress))
            {
                throw new UnexpectedErrorException("The proxy IP address is not configured.");
            }

            // Culture and skin are applied only after the proxy check has passed.
            SetDisplayCulture();
            LoadCustomSkin();
        }

        private bool CheckConfiguration()
        {
            if (!File.Exists(VideoEncoder.FFmpegPath))
            {
                MessageBox.Show(I18n.Common.FFmpegNotFound, I18n.Common.ConfigurationError, MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return false;
            }

            if (!AudioVideoFactory.CheckCamera(Settings.Default.ConferenceCameraName))
            {
                MessageBox.Show(I18n.Common.ConferenceCameraNotFound, I18n.Common.ConfigurationError, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Only the camera failure also opens RemoteSettings before the application shuts
                // down.
                RemoteSettings.Show();
                Shutdown();
                return false;
            }

            if (!SoundDevice.CheckDevice())
            {
                MessageBox.Show(I18n.Common.SoundOutputNotFound, I18n.Common.ConfigurationError, MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return false;
            }

            if (!SoundBaseRecorder.CheckDevice())
            {
                MessageBox.Show(I18n.Common.SoundInputNotFound, I18n.Common.ConfigurationError, MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown();
                return false;
            }

            return true;
        }
    }
}
