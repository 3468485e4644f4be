using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Bribelia.Common;

namespace Talnotro.Common
{
    // Main model that adds the device settings and the proxy connection to the server session.
    public class MainTalnotroModel : MainBaseModel
    {
        protected ConferenceManager conferenceManager = new ConferenceManager();
        private bool isDeviceSettingsInitialized;
        private bool isSessionConnected;
        private bool isProxyConnected;

        public MainTalnotroModel()
        {
            conferenceManager.ConferenceStarted += OnConferenceStarted;
            conferenceManager.ConferenceEnded += OnConferenceEnded;
            conferenceManager.ControlPacketReceived += OnControlPacketReceived;
            conferenceManager.StatusChanged += OnProxyStatusChanged;
        }

        public event EventHandler DeviceSettingsInitialized;

        // Fetches the device settings through the initializer; the first time the model is then set up.
        public async Task InitializeDeviceSettingsAsync(
            Func<CommandManager, CancellationToken, Task> initializer, CancellationToken cancellationToken)
        {
            await initializer(commandManager, cancellationToken);
            if (!isDeviceSettingsInitialized)
            {
                isDeviceSettingsInitialized = true;
                OnDeviceSettingsInitialized();
            }
        }

        public async Task<PlaylistItem[]> GetPlaylistItemsAsync(CancellationToken cancellationToken)
        {
            using (var command = new JsonCommand<PlaylistItem[]>(HttpMethod.Get, "json/playlist"))
            {
                return await commandManager.ExecuteWithResultAsync(command, cancellationToken);
            }
        }

        protected virtual void OnDeviceSettingsInitialized()
        {
            DeviceSettingsInitialized?.Invoke(this, EventArgs.Empty);
            conferenceManager.Startup(SerialNumber);
            StartBackgroundTask(conferenceManager.BackgroundTask);
        }

        protected virtual void OnConferenceStarted(object sender, EventArgs e)
        {
        }

        protected virtual void OnConferenceEnded(object sender, EventArgs e)
        {
        }

        protected virtual void OnControlPacketReceived(object sender, PacketAsyncEventArgs e)
        {
        }

        protected override void OnShutdown()
        {
            conferenceManager.Shutdown();
            base.OnShutdown();
        }

        // The session's Connected becomes TransmissionStarted while the proxy is connected too.
        protected override void ChangeStatus(Status status, string reason = null)
        {
            isSessionConnected = status == Status.Connected;
            base.ChangeStatus(isSessionConnected && isProxyConnected ? Status.TransmissionStarted : status, reason);
        }

        // While the session is up, the proxy's status shows: its failures with their reasons; an error on a
        // connection that stays up keeps TransmissionStarted and only passes its reason on.
        private void OnProxyStatusChanged(object sender, StatusChangedEventArgs e)
        {
            isProxyConnected = e.Status == Status.Connected || (e.Status == Status.Error && isProxyConnected);
            if (isSessionConnected)
            {
                var failed = e.Status == Status.Disconnected || e.Status == Status.Failed || (e.Status == Status.Error && !isProxyConnected);
                base.ChangeStatus(failed ? e.Status : isProxyConnected ? Status.TransmissionStarted : Status.Connected, e.Reason);
            }
        }
    }
}
