/*
 * Runs one side of a conference session. Once device settings are initialized it builds senders
 * for the camera, the desktop screen, input and a printer, and receivers for the remote conference
 * video, a remote desktop, a photo preview and photo snapshots. It registers them all with the
 * inherited conference manager and starts their background tasks. The public commands check Status
 * and, mostly, whether the call was accepted, then send control packets addressed to the client
 * role or the touch role. Incoming conference start, end and control packets update the shared
 * role ids and flags and raise the matching events. A periodic update refreshes settings, files
 * and the playlist.
 */
namespace WellaTec {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Interop;
    using System.Windows.Media;

    using Bribelia.Common;
    using Talnotro.AudioVideo;
    using Talnotro.Common;
    using WellaTec.Properties;

    public class MainModel : MainTalnotroModel {
        /// <summary>
        /// Assigned only in OnDeviceSettingsInitialized, as are every sender, receiver, helper and
        /// sound object below; the image-source properties read them and are null-dereferences
        /// before that has run.
        /// </summary>
        private FileManager fileManager;

        private AudioVideoTransmissionSender conferenceSender;
        private AudioVideoTransmissionSender desktopSender;
        private InputTransmissionSender inputSender;
        private PrinterTransmissionSender printerSender;

        private AudioVideoTransmissionReceiver conferenceReceiver;
        private AudioVideoTransmissionReceiver desktopReceiver;
        private AudioVideoTransmissionReceiver photoPreviewReceiver;
        private SnaphotTransmissionReceiver photoSnapshotReceiver;

        private SenderHelper desktopSenderHelper;
        private SenderHelper inputSenderHelper;
        private EchoCancellation echoCancellation;

        private SoundDevice soundDevice;
        private SoundSample ringingSample;

        /// <summary>
        /// Holds only the enabled playlist entries. It is rebuilt on each periodic update and
        /// patched in place by the download handlers.
        /// </summary>
        private List<PlaylistItem> playlistItems = new List<PlaylistItem>();

        /// <summary>
        /// Set by AcceptConference and cleared by EndConference and OnConferenceEnded. Every media,
        /// photo and sharing command requires it.
        /// </summary>
        private bool isConferenceAccepted;

        /// <summary>
        /// Both role ids are resolved in OnConferenceStarted. Client-role packets carry caption and
        /// movie commands; touch-role packets carry start-conference, screen and photo commands,
        /// and the printer and helpers target the touch role.
        /// </summary>
        private int clientRoleId;
        private int touchRoleId;

        private int currentFileId;
        private bool isPhotoEnabled;
        /// <summary>
        /// Tracks photo-preview frames after a snapshot is closed: 0 idle, 1 set by CloseSnapshot,
        /// 2 after the first frame. The next frame raises PhotoPreviewResumed and resets it to 0.
        /// </summary>
        private int snapshotFrameCounter;

        /// <summary>
        /// Last caption received with ShowInformation; cleared when the conference ends.
        /// </summary>
        private string information;

        public event EventHandler<ConferenceStartedEventArgs> ConferenceStarted;
        public event EventHandler ConferenceEnded;
        public event EventHandler ConferenceTransmissionStarted;
        public event EventHandler ConferenceTransmissionFinished;
        public event EventHandler PlaylistItemsChanged;
        public event EventHandler<FileDownloadedEventArgs> ThumbnailDownloaded;
        public event EventHandler<FileDownloadedEventArgs> FileDownloaded;
        public event EventHandler DesktopTransmissionStarted;
        public event EventHandler DesktopTransmissionFinished;
        public event EventHandler InputTransmissionStarted;
        public event EventHandler InputTransmissionFinished;
        public event EventHandler PhotoEnabled;
        public event EventHandler PhotoPreviewStarted;
        public event EventHandler PhotoPreviewFinished;
        public event EventHandler PhotoSnapshotReceived;
        public event EventHandler PhotoPreviewResumed;
        public event EventHandler ScreenSharingStarted;
        public event EventHandler ScreenSharingFinished;
        public event EventHandler<InformationChangedEventArgs> InformationChanged;

        public string AssistantName { get; set; }

        /// <summary>
        /// True when the resolved touch role is the configured one, which OnConferenceStarted
        /// arranges when the configured touch role initiated the call. With configured TouchRoleId
        /// 2, initiator 2 gives true and initiator 7 gives false. Before any conference touchRoleId
        /// is 0, so it is true only if the configured id is 0.
        /// </summary>
        public bool IsDualClient {
            get { return this.touchRoleId == DeviceSettings.Instance.TouchRoleId; }
        }

        public bool IsConferenceEnabled {
            get { return this.conferenceManager.IsConferenceEnabled; }
        }

        public ImageSource ConferenceImageSource {
            get { return this.conferenceReceiver.ImageSource; }
        }

        public ImageSource PreviewImageSource {
            get { return this.conferenceSender.ImageSource; }
        }

        public bool IsPreviewVerticallyFlipped {
            get { return this.conferenceSender.IsVerticallyFlipped; }
        }

        public IEnumerable<PlaylistItem> PlaylistItems {
            get { return this.playlistItems; }
        }

        public int CurrentFileId {
            get { return this.currentFileId; }
        }

        public ImageSource DesktopImageSource {
            get { return this.desktopReceiver.ImageSource; }
        }

        public InputGrabber InputGrabber {
            get { return this.inputSender.InputGrabber; }
        }

        public ImageSource PhotoPreviewImageSource {
            get { return this.photoPreviewReceiver.ImageSource; }
        }

        public ImageSource PhotoSnapshotImageSource {
            get { return this.photoSnapshotReceiver.ImageSource; }
        }

        public byte[] PhotoSnapshotRawData {
            get { return this.photoSnapshotReceiver.RawData; }
        }

        /// <summary>
        /// Works only once per incoming call, while it is still unaccepted. The order matters:
        /// ringing stops, the touch role is told to start, the camera sender starts toward the
        /// client role, and then the assistant's name is sent as the caption.
        /// </summary>
        public void AcceptConference() {
            if (this.Status == Status.TransmissionStarted && this.conferenceManager.IsConferenceStarted && !this.isConferenceAccepted) {
                this.isConferenceAccepted = true;
                this.ringingSample.Stop();
                this.SendStartConference();
                this.conferenceSender.Startup(this.clientRoleId);
                this.SendSetCaption(this.AssistantName);
            }
        }

        /// <summary>
        /// Leaves isConferenceAccepted false. It turns the conference off before ending it, so the
        /// call is refused instead of only closed.
        /// </summary>
        public void DeclineConference() {
            if (this.Status == Status.TransmissionStarted && this.conferenceManager.IsConferenceStarted && !this.isConferenceAccepted) {
                this.ringingSample.Stop();
                this.conferenceManager.SetConferenceEnabled(false);
                this.conferenceManager.EndConference();
            }
        }

        /// <summary>
        /// Clears the flag before asking the manager to end, so every gated command is refused at
        /// once; OnConferenceEnded clears it again.
        /// </summary>
        public void EndConference() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.isConferenceAccepted = false;
                this.conferenceManager.EndConference();
            }
        }

        public void SetConferenceEnabled(bool enabled) {
            if (this.Status == Status.TransmissionStarted) {
                this.conferenceManager.SetConferenceEnabled(enabled);
            }
        }

        /// <summary>
        /// Pauses the local camera video while the client plays the file. currentFileId stays set
        /// until ViewConference resets it to 0.
        /// </summary>
        public void PlayFile(int fileId, double volume) {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.currentFileId = fileId;
                this.conferenceSender.PauseVideo();
                this.SendPlayFile(fileId, volume);
            }
        }

        /// <summary>
        /// Reverses PlayFile: camera video resumes, the client is told to show the conference
        /// again, and the caption is resent.
        /// </summary>
        public void ViewConference() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.currentFileId = 0;
                this.conferenceSender.ResumeVideo();
                this.SendViewConference();
                this.SendSetCaption(this.AssistantName);
            }
        }

        /// <summary>
        /// This and the next three movie commands keep no local state; they only forward the
        /// position or volume to the client role.
        /// </summary>
        public void PauseMovie(double position) {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.SendPauseMovie(position);
            }
        }

        public void ResumeMovie() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.SendResumeMovie();
            }
        }

        public void SetMoviePosition(double position) {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.SendSetMoviePosition(position);
            }
        }

        public void SetMovieVolume(double volume) {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.SendSetMovieVolumne(volume);
            }
        }

        /// <summary>
        /// On a single client the camera video is resumed; on a dual client the camera is left as
        /// it is. Then the touch role is asked to start its screen preview.
        /// </summary>
        public void StartRemoteControl() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                if (!this.IsDualClient) {
                    this.conferenceSender.ResumeVideo();
                }
                this.SendStartScreenPreview();
            }
        }

        public void EndRemoteControl() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.SendEndScreenPreview();
            }
        }

        /// <summary>
        /// Also requires EnablePhoto to have been received in this conference. Resetting the
        /// counter stops stray preview frames from raising PhotoPreviewResumed. The camera is
        /// paused on a single client only.
        /// </summary>
        public void StartPhotoPreview() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted && this.isPhotoEnabled) {
                this.snapshotFrameCounter = 0;
                if (!this.IsDualClient) {
                    this.conferenceSender.PauseVideo();
                }
                this.SendStartPhotoPreview();
            }
        }

        public void EndPhotoPreview() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted && this.isPhotoEnabled) {
                this.SendEndPhotoPreview();
            }
        }

        /// <summary>
        /// Needs the preview stream to be running. The snapshot comes back through
        /// photoSnapshotReceiver, whose TransmissionFinished raises PhotoSnapshotReceived.
        /// </summary>
        public void MakeSnapshot() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted && this.photoPreviewReceiver.IsStarted) {
                this.SendSendPhotoSnapshot();
            }
        }

        /// <summary>
        /// Setting the counter to 1 makes OnPhotoPreviewFrameReceived report the resume on the
        /// second preview frame after this request.
        /// </summary>
        public void CloseSnapshot() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted && this.photoPreviewReceiver.IsStarted) {
                this.photoSnapshotReceiver.CloseSnapshot();
                this.snapshotFrameCounter = 1;
                this.SendResumePhotoPreview();
            }
        }

        /// <summary>
        /// Starts the helper rather than desktopSender directly. ScreenSharingStarted is raised
        /// later, when desktopSender reports its transmission started.
        /// </summary>
        public void StartScreenSharing() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                if (!this.IsDualClient) {
                    this.conferenceSender.PauseVideo();
                }
                this.desktopSenderHelper.Start();
            }
        }

        public void EndScreenSharing() {
            if (this.Status == Status.TransmissionStarted && this.isConferenceAccepted) {
                this.desktopSenderHelper.Stop();
            }
        }

        /// <summary>
        /// The base runs first. The rest builds every component and registers it with
        /// conferenceManager, and starts the background tasks last, once everything they use
        /// exists.
        /// </summary>
        protected override void OnDeviceSettingsInitialized() {
            base.OnDeviceSettingsInitialized();
            
            this.fileManager = new FileManager(this.commandManager);
            this.fileManager.DownloadMode = DownloadMode.ThumbnailsAndFiles;
            this.fileManager.FileDownloaded += this.OnFileDownloaded;
            this.fileManager.ThumbnailDownloaded += this.OnThumbnailDownloaded;

            // The camera name comes from user settings and the size and bitrate from device
            // settings. Preview is on so PreviewImageSource shows the local camera, and recording
            // is off.
            var conferenceSenderFactory = new AudioVideoFactory(Application.Current.MainWindow);
            conferenceSenderFactory.CameraName = Settings.Default.ConferenceCameraName;
            conferenceSenderFactory.CameraWidth = DeviceSettings.Instance.ConferenceWidth;
            conferenceSenderFactory.CameraHeight = DeviceSettings.Instance.ConferenceHeight;
            var conferenceSenderParameters = new VideoEncoderParameters();
            conferenceSenderParameters.CbrKbps = DeviceSettings.Instance.ConferenceVideoCbrKbps;
            this.conferenceSender = new AudioVideoTransmissionSender(TransmissionType.Conference, conferenceSenderFactory, conferenceSenderParameters);
            this.conferenceSender.IsPreviewEnabled = true;
            this.conferenceSender.IsRecordingEnabled = false;

            // Captures screen index 0 including the mouse and encodes it at the configured target
            // size. There is no local preview of the shared screen.
            var desktopSenderFactory = new AudioVideoFactory(Application.Current.MainWindow);
            desktopSenderFactory.ScreenIndex = 0;
            desktopSenderFactory.GrabMouse = true;
            var desktopSenderParameters = new VideoEncoderParameters();
            desktopSenderParameters.CbrKbps = DeviceSettings.Instance.DesktopVideoCbrKbps;
            desktopSenderParameters.TargetWidth = DeviceSettings.Instance.DesktopWidth;
            desktopSenderParameters.TargetHeight = DeviceSettings.Instance.DesktopHeight;
            this.desktopSender = new AudioVideoTransmissionSender(TransmissionType.DesktopScreen, desktopSenderFactory, desktopSenderParameters);
            this.desktopSender.IsPreviewEnabled = false;
            this.desktopSender.TransmissionStarted += this.OnScreenSharingStarted;
            this.desktopSender.TransmissionFinished += this.OnScreenSharingFinished;

            this.inputSender = new InputTransmissionSender();
            this.inputSender.TransmissionStarted += this.OnInputTransmissionStarted;
            this.inputSender.TransmissionFinished += this.OnInputTransmissionFinished;

            // Configured here but started only when an EnablePrinter control packet arrives, and
            // then toward the touch role.
            this.printerSender = new PrinterTransmissionSender();
            this.printerSender.PrinterName = DeviceSettings.Instance.VirtualPrinterName;
            this.printerSender.PortName = "TalnotroPrinterPort";
            this.printerSender.PortAddress = "127.0.0.1";
            this.printerSender.PortNumber = DeviceSettings.Instance.VirtualPrinterPort;
            this.printerSender.PortMonitor = "Standard TCP/IP Port";

            // The sound device is started with the main window's handle, so
            // Application.Current.MainWindow must already be set.
            this.soundDevice = new SoundDevice();
            this.soundDevice.Start(new WindowInteropHelper(Application.Current.MainWindow).Handle);
            
            // One factory, bound to the shared sound device, builds all three audio/video
            // receivers.
            var receiverFactory = new AudioVideoFactory(Application.Current.MainWindow);
            receiverFactory.SoundDevice = this.soundDevice;
            this.conferenceReceiver = new AudioVideoTransmissionReceiver(TransmissionType.Conference, receiverFactory);
            this.conferenceReceiver.TransmissionStarted += this.OnConferenceTransmissionStarted;
            this.conferenceReceiver.TransmissionFinished += this.OnConferenceTransmissionFinished;
            this.desktopReceiver = new AudioVideoTransmissionReceiver(TransmissionType.DesktopScreen, receiverFactory);
            this.desktopReceiver.TransmissionStarted += this.OnDesktopTransmissionStarted;
            this.desktopReceiver.TransmissionFinished += this.OnDesktopTransmissionFinished;
            this.photoPreviewReceiver = new AudioVideoTransmissionReceiver(TransmissionType.PhotoPreview, receiverFactory);
            this.photoPreviewReceiver.TransmissionStarted += this.OnPhotoPreviewStarted;
            this.photoPreviewReceiver.TransmissionFinished += this.OnPhotoPreviewFinished;
            this.photoPreviewReceiver.FrameReceived += this.OnPhotoPreviewFrameReceived;
            this.photoSnapshotReceiver = new SnaphotTransmissionReceiver();
            this.photoSnapshotReceiver.TransmissionFinished += this.OnPhotoSnapshotReceived;
        
            // Registration ties each sender and receiver to conference start and stop and to
            // packet routing inside conferenceManager.
            this.conferenceManager.AddSender(this.conferenceSender);
            this.conferenceManager.AddSender(this.desktopSender);
            this.conferenceManager.AddSender(this.inputSender);
            this.conferenceManager.AddSender(this.printerSender);
            this.conferenceManager.AddReceiver(this.conferenceReceiver);
            this.conferenceManager.AddReceiver(this.desktopReceiver);
            this.conferenceManager.AddReceiver(this.photoPreviewReceiver);
            this.conferenceManager.AddReceiver(this.photoSnapshotReceiver);
        
            // Both helpers are built with the configured touch role. OnConferenceStarted
            // overwrites ReceiverRoleId with the resolved touch role of each call.
            this.desktopSenderHelper = new SenderHelper(this.desktopSender, DeviceSettings.Instance.TouchRoleId);
            this.inputSenderHelper = new SenderHelper(this.inputSender, DeviceSettings.Instance.TouchRoleId);
            
            // Couples the camera sender with the conference receiver. Only the sender threshold is
            // set here; the receiver-side values arrive later through SetEchoCancellation packets.
            this.echoCancellation = new EchoCancellation(this.conferenceSender, this.conferenceReceiver);
            this.echoCancellation.SenderThreshold = DeviceSettings.Instance.EchoSenderThreshold;

            // The ringing sound is loaded from a WAV file beside the executing assembly. If the
            // file is missing, File.Open throws and the background tasks below are never started.
            var ringingWavPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"Resources\Ringing.wav");
            this.ringingSample = new SoundSample(this.soundDevice);
            using (var ringingWavSteam = File.Open(ringingWavPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                this.ringingSample.LoadSample(ringingWavSteam);
            }

            this.StartBackgroundTask(this.fileManager.BackgroundTask);
            this.StartBackgroundTask(this.desktopSenderHelper.BackgroundTask);
            this.StartBackgroundTask(this.inputSenderHelper.BackgroundTask);
        }

        /// <summary>
        /// Settings are refreshed before fileManager is used, and the playlist is fetched only
        /// after the file manager's own update has completed.
        /// </summary>
        protected override async Task OnPeriodicUpdateAsync(CancellationToken cancellationToken) {
            await this.InitializeDeviceSettingsAsync(DeviceSettings.Initialize, cancellationToken);
            await this.fileManager.PeriodicUpdateAsync(cancellationToken);
        
            // The list is cleared only after the await, so readers keep seeing the previous
            // entries while the fetch runs. Each entry gets its type and local paths from
            // fileManager.
            var playlistItems = await this.GetPlaylistItemsAsync(cancellationToken);
            this.playlistItems.Clear();
            var enabledIds = new List<int>();
            var disabledIds = new List<int>();
            foreach (var playlistItem in playlistItems) {
                playlistItem.Type = this.fileManager.GetFileType(playlistItem.FileId);
                playlistItem.Path = this.fileManager.GetFilePath(playlistItem.FileId);
                playlistItem.ThumbnailPath = this.fileManager.GetThumbnailPath(playlistItem.FileId);
                // Example: entries A enabled, B disabled and C enabled give a visible list of A
                // and C and a download order of A, C, B.
                if (playlistItem.Enabled) {
                    enabledIds.Add(playlistItem.FileId);
                    this.playlistItems.Add(playlistItem);
                } else {
                    disabledIds.Add(playlistItem.FileId);
                }
            }
            // Concat keeps enabled ids ahead of disabled ones, so visible entries are requested
            // first; disabled files are still downloaded.
            this.fileManager.DownloadFiles(enabledIds.Concat(disabledIds));
        
            if (this.PlaylistItemsChanged != null) {
                this.PlaylistItemsChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// If the configured touch role started the call, the two roles come from device settings.
        /// Otherwise the initiator serves as both roles. With configured touch 2 and client 3,
        /// initiator 2 gives client 3 and touch 2, while initiator 7 gives 7 for both.
        /// </summary>
        protected override void OnConferenceStarted(object sender, EventArgs e) {
            base.OnConferenceStarted(sender, e);

            if (this.conferenceManager.InitiatorRoleId == DeviceSettings.Instance.TouchRoleId) {
                this.clientRoleId = DeviceSettings.Instance.ClientRoleId;
                this.touchRoleId = DeviceSettings.Instance.TouchRoleId;
            } else {
                this.clientRoleId = this.conferenceManager.InitiatorRoleId;
                this.touchRoleId = this.conferenceManager.InitiatorRoleId;
            }
            
            this.desktopSenderHelper.ReceiverRoleId = this.touchRoleId;
            this.inputSenderHelper.ReceiverRoleId = this.touchRoleId;
            
            // Loops until AcceptConference, DeclineConference or the end of the conference stops
            // it.
            this.ringingSample.PlayLooping();
            
            if (this.ConferenceStarted != null) {
                this.ConferenceStarted(this, new ConferenceStartedEventArgs(this.conferenceManager.InitiatorName));
            }
        }

        /// <summary>
        /// Resets the per-call flags so the next call starts unaccepted and without photo. The role
        /// ids and currentFileId are left as they were.
        /// </summary>
        protected override void OnConferenceEnded(object sender, EventArgs e) {
            base.OnConferenceEnded(sender, e);

            this.isConferenceAccepted = false;
            this.isPhotoEnabled = false;
            this.information = null;

            this.ringingSample.Stop();

            if (this.ConferenceEnded != null) {
                this.ConferenceEnded(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The base handles the packet first; commands not listed here are ignored by this
        /// override.
        /// </summary>
        protected override void OnControlPacketReceived(object sender, PacketAsyncEventArgs e) {
            base.OnControlPacketReceived(sender, e);

            var controlCommand = e.Packet.Headers.ControlCommand.Value;
            switch (controlCommand) {
                case ControlCommand.EnablePhoto:
                    // The flag keeps PhotoEnabled to one raise per conference, even if the packet
                    // repeats.
                    if (!this.isPhotoEnabled) {
                        this.isPhotoEnabled = true;
                        if (this.PhotoEnabled != null) {
                            this.PhotoEnabled(this, EventArgs.Empty);
                        }
                    }
                    break;
                case ControlCommand.EnablePrinter:
                    // IsActive keeps a repeated EnablePrinter from starting the printer sender
                    // twice.
                    if (!this.printerSender.IsActive) {
                        this.printerSender.Startup(this.touchRoleId);
                    }
                    break;
                case ControlCommand.SetEchoCancellation:
                    this.echoCancellation.ReceiverThreshold = e.Packet.Headers.EchoCancellationParameters.ReceiverThreshold;
                    this.echoCancellation.MuteVolume = e.Packet.Headers.EchoCancellationParameters.MuteVolume;
                    this.echoCancellation.MuteDelay = e.Packet.Headers.EchoCancellationParameters.MuteDelay;
                    this.echoCancellation.UnmuteDelay = e.Packet.Headers.EchoCancellationParameters.UnmuteDelay;
                    break;
                case ControlCommand.ShowInformation:
                    this.information = e.Packet.Headers.Caption;
                    if (this.InformationChanged != null) {
                        this.InformationChanged(this, new InformationChangedEventArgs(this.information));
                    }
                    break;
            }
        }

        private void OnConferenceTransmissionStarted(object sender, EventArgs e) {
            if (this.ConferenceTransmissionStarted != null) {
                this.ConferenceTransmissionStarted(this, EventArgs.Empty);
            }
        }

        private void OnConferenceTransmissionFinished(object sender, EventArgs e) {
            if (this.ConferenceTransmissionFinished != null) {
                this.ConferenceTransmissionFinished(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Updates every playlist entry with the id, so duplicates all get the new path. It
        /// forwards the original sender and args rather than this.
        /// </summary>
        private void OnFileDownloaded(object sender, FileDownloadedEventArgs e) {
            foreach (var playlistItem in this.playlistItems) {
                if (playlistItem.FileId == e.Id) {
                    playlistItem.Path = e.Path;
                }
            }
            if (this.FileDownloaded != null) {
                this.FileDownloaded(sender, e);
            }
        }

        /// <summary>
        /// Same as OnFileDownloaded, but for the thumbnail path.
        /// </summary>
        private void OnThumbnailDownloaded(object sender, FileDownloadedEventArgs e) {
            foreach (var playlistItem in this.playlistItems) {
                if (playlistItem.FileId == e.Id) {
                    playlistItem.ThumbnailPath = e.Path;
                }
            }
            if (this.ThumbnailDownloaded != null) {
                this.ThumbnailDownloaded(sender, e);
            }
        }

        /// <summary>
        /// Input forwarding follows the remote desktop stream. The input helper starts when a
        /// desktop transmission arrives and stops when it ends.
        /// </summary>
        private void OnDesktopTransmissionStarted(object sender, EventArgs e) {
            this.inputSenderHelper.Start();
            if (this.DesktopTransmissionStarted != null) {
                this.DesktopTransmissionStarted(this, EventArgs.Empty);
            }
        }

        private void OnDesktopTransmissionFinished(object sender, EventArgs e) {
            this.inputSenderHelper.Stop();
            if (this.DesktopTransmissionFinished != null) {
                this.DesktopTransmissionFinished(this, EventArgs.Empty);
            }
        }

        private void OnInputTransmissionStarted(object sender, EventArgs e) {
            if (this.InputTransmissionStarted != null) {
                this.InputTransmissionStarted(this, EventArgs.Empty);
            }
        }

        private void OnInputTransmissionFinished(object sender, EventArgs e) {
            if (this.InputTransmissionFinished != null) {
                this.InputTransmissionFinished(this, EventArgs.Empty);
            }
        }

        private void OnPhotoPreviewStarted(object sender, EventArgs e) {
            if (this.PhotoPreviewStarted != null) {
                this.PhotoPreviewStarted(this, EventArgs.Empty);
            }
        }

        private void OnPhotoPreviewFinished(object sender, EventArgs e) {
            if (this.PhotoPreviewFinished != null) {
                this.PhotoPreviewFinished(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Counts from the value CloseSnapshot sets: at 1 the first frame moves it to 2, the second
        /// frame raises PhotoPreviewResumed and sets it to 0. At 0, frames do nothing.
        /// </summary>
        private void OnPhotoPreviewFrameReceived(object sender, EventArgs e) {
            if (this.snapshotFrameCounter == 1) {
                this.snapshotFrameCounter += 1;
            } else if (this.snapshotFrameCounter == 2) {
                if (this.PhotoPreviewResumed != null) {
                    this.PhotoPreviewResumed(this, EventArgs.Empty);
                }
                this.snapshotFrameCounter = 0;
            }
        }

        private void OnPhotoSnapshotReceived(object sender, EventArgs e) {
            if (this.PhotoSnapshotReceived != null) {
                this.PhotoSnapshotReceived(this, EventArgs.Empty);
            }
        }

        private void OnScreenSharingStarted(object sender, EventArgs e) {
            if (this.ScreenSharingStarted != null) {
                this.ScreenSharingStarted(this, EventArgs.Empty);
            }
        }

        private void OnScreenSharingFinished(object sender, EventArgs e) {
            if (this.ScreenSharingFinished != null) {
                this.ScreenSharingFinished(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Each Send method builds a fresh control packet, addresses one role and hands it to
        /// conferenceManager. Start-conference goes to the touch role.
        /// </summary>
        private void SendStartConference() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.touchRoleId;
            packet.Headers.ControlCommand = ControlCommand.StartConference;

            this.conferenceManager.SendPacket(packet);
        }

        /// <summary>
        /// Captions go to the client role. AssistantName may be null, since nothing here assigns
        /// it.
        /// </summary>
        private void SendSetCaption(string caption) {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.clientRoleId;
            packet.Headers.ControlCommand = ControlCommand.SetCaption;
            packet.Headers.Caption = caption;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendPlayFile(int fileId, double volume) {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.clientRoleId;
            packet.Headers.ControlCommand = ControlCommand.PlayFile;
            packet.Headers.FileId = fileId;
            packet.Headers.Volume = volume;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendViewConference() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.clientRoleId;
            packet.Headers.ControlCommand = ControlCommand.ViewConference;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendPauseMovie(double position) {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.clientRoleId;
            packet.Headers.ControlCommand = ControlCommand.PauseMovie;
            packet.Headers.Position = position;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendResumeMovie() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.clientRoleId;
            packet.Headers.ControlCommand = ControlCommand.ResumeMovie;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendSetMoviePosition(double position) {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.clientRoleId;
            packet.Headers.ControlCommand = ControlCommand.SetMoviePosition;
            packet.Headers.Position = position;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendSetMovieVolumne(double volume) {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.clientRoleId;
            packet.Headers.ControlCommand = ControlCommand.SetMovieVolume;
            packet.Headers.Volume = volume;

            this.conferenceManager.SendPacket(packet);
        }
       
        /// <summary>
        /// Screen-preview and photo packets, from here to the end, all address the touch role.
        /// </summary>
        private void SendStartScreenPreview() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.touchRoleId;
            packet.Headers.ControlCommand = ControlCommand.StartScreenPreview;

            this.conferenceManager.SendPacket(packet);
        }
       
        private void SendEndScreenPreview() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.touchRoleId;
            packet.Headers.ControlCommand = ControlCommand.EndScreenPreview;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendStartPhotoPreview() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.touchRoleId;
            packet.Headers.ControlCommand = ControlCommand.StartPhotoPreview;

            this.conferenceManager.SendPacket(packet);
        }
       
        private void SendEndPhotoPreview() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.touchRoleId;
            packet.Headers.ControlCommand = ControlCommand.EndPhotoPreview;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendSendPhotoSnapshot() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.touchRoleId;
            packet.Headers.ControlCommand = ControlCommand.SendPhotoSnapshot;

            this.conferenceManager.SendPacket(packet);
        }

        private void SendResumePhotoPreview() {
            var packet = new Packet(PacketType.Control);
            packet.Headers.ReceiverRoleId = this.touchRoleId;
            packet.Headers.ControlCommand = ControlCommand.ResumePhotoPreview;

            this.conferenceManager.SendPacket(packet);
        }
    }
}
