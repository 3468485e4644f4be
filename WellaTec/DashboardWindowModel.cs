/*
 * View model for the dashboard window. It wraps a MainModel, turns the model's transmission,
 * photo, playlist, screen-sharing and information events into its own events and notifying
 * properties, and exposes relay commands that call back into the model. A view change goes through
 * OnChangeViewCommand: it records the previous view, sets ViewType, marks a change as pending and
 * releases the previous view. The target view opens at once only when the previous view was
 * Undefined, Conversation or Presentation; otherwise it opens when the model reports that desktop
 * transmission, photo preview or screen sharing has finished. The constructor subscribes to the
 * model, Initialize must run afterwards to publish the starting values, and DisposeManagedObjects
 * detaches everything.
 */
using Bribelia.Common;
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Talnotro.Common;
using System.Linq;
 
namespace WellaTec
{
 /// <summary>
 /// Data model of the main window of the application.
 /// </summary>
 public class DashboardWindowModel : BaseViewModel
 {
 /// <summary>
 /// Source of all media state and images; its events are subscribed in the constructor and removed
 /// in DisposeManagedObjects.
 /// </summary>
 private MainModel model;
 /// <summary>
 /// Changed only by the conference transmission handlers, without a property change notification;
 /// consumers learn of changes through ConferenceTransmissionChanged.
 /// </summary>
 private bool isConferenceStarted;
 private bool isConferenceEnding;
 /// <summary>
 /// True only while RefreshPlaylist clears and refills PlaylistItems, so a bound view can ignore
 /// the selection changes caused by that rebuild.
 /// </summary>
 private bool suspendPlaylistItemSelection;
 /// <summary>
 /// View that was visible before the last change; ClosePreviousView switches on it, it fills both
 /// preview event arguments, and closing the screen-share popup returns to it.
 /// </summary>
 private DisplayMode previousViewType;
 /// <summary>
 /// Guards OpenTargetView so that a view opens only after a change request, and only once per
 /// request.
 /// </summary>
 private bool isChangeViewPending;
 /// <summary>
 /// Makes the screen-sharing start and finish handlers ignore repeats, and tells
 /// DisposeManagedObjects whether a popup is still open.
 /// </summary>
 private bool isScreenSharing;
 /// <summary>
 /// Created on first use by OpenScreenSharePopup and set back to null by CloseScreenSharePopup.
 /// </summary>
 private ScreenSharePopup screenSharePopup;
 
 // Application events.
 public event EventHandler<ValueChangedEventArgs<DisplayMode>> OpeningPreview;
 public event EventHandler<ValueChangedEventArgs<DisplayMode>> ClosingPreview;
 /// <summary>
 /// A handler must set IsAccepted on the arguments; with no handler attached, the end-conference
 /// command cannot execute.
 /// </summary>
 public event EventHandler<ConfirmationNeededEventArgs> ConfirmEndConference;
 public event EventHandler<ValueChangedEventArgs<bool>> ConferenceTransmissionChanged;
 public event EventHandler<ValueChangedEventArgs<bool>> DesktopTransmissionChanged;
 public event EventHandler<ValueChangedEventArgs<bool>> InputTransmissionChanged;
 public event EventHandler<ValueChangedEventArgs<bool>> PhotoPreviewChanged;
 public event EventHandler<ValueChangedEventArgs<bool>> PhotoSnapshotChanged;
 public event EventHandler<ValueChangedEventArgs<bool>> ScreenSharingChanged;
 public event EventHandler<InformationChangedEventArgs> InformationChanged;
 
 /// <summary>
 /// Creates a new instance of the <see cref="DashboardWindowModel"/> class.
 /// </summary>
 public DashboardWindowModel(DisplayMode viewType, MainModel model)
 {
 // Stored in the field without notification; Initialize assigns it again through ViewType so
 // bindings are told.
 this.viewType = viewType;
 this.model = model;
 
// Each handler is wrapped in a new delegate; delegate equality compares target and method, so the
// matching removals in DisposeManagedObjects detach these same handlers.
this.model.ConferenceTransmissionStarted += new EventHandler(OnConferenceTransmissionStarted);
 this.model.ConferenceTransmissionFinished += new EventHandler(OnConferenceTransmissionFinished);
 this.model.PlaylistItemsChanged += new EventHandler(OnPlaylistItemsChanged);
 this.model.FileDownloaded += new EventHandler<FileDownloadedEventArgs>(OnFileDownloaded);
 this.model.ThumbnailDownloaded += new EventHandler<FileDownloadedEventArgs>(OnThumbnailDownloaded);
 this.model.DesktopTransmissionStarted += new EventHandler(OnDesktopTransmissionStarted);
 this.model.DesktopTransmissionFinished += new EventHandler(OnDesktopTransmissionFinished);
 this.model.InputTransmissionStarted += new EventHandler(OnInputTransmissionStarted);
 this.model.InputTransmissionFinished += new EventHandler(OnInputTransmissionFinished);
 this.model.PhotoEnabled += new EventHandler(OnPhotoEnabled);
 this.model.PhotoPreviewStarted += new EventHandler(OnPhotoPreviewStarted);
 this.model.PhotoPreviewFinished += new EventHandler(OnPhotoPreviewFinished);
 this.model.PhotoSnapshotReceived += new EventHandler(OnPhotoSnapshotReceived);
 this.model.PhotoPreviewResumed += new EventHandler(OnPhotoPreviewResumed);
 this.model.ScreenSharingStarted += new EventHandler(OnScreenSharingStarted);
 this.model.ScreenSharingFinished += new EventHandler(OnScreenSharingFinished);
 this.model.InformationChanged += new EventHandler<InformationChangedEventArgs>(OnInformationChanged);
 
 // Created here so RefreshPlaylist and the download handlers always have a list to work on, even
 // before the model sends a playlist.
 this.PlaylistItems = new BindingList<PlaylistItem>();
 }
 
#region Base Class Members Overridden
 
 public override void Initialize()
 {
 base.Initialize();
 
 // Starting values go through the notifying setters so bound controls receive them; photo support
 // stays off until the model raises PhotoEnabled.
 this.EnableToolbar = true;
 this.IsPhotoEnabled = false;
 
 this.ViewType = viewType;
 this.IsDualClient = model.IsDualClient;
 }
 
 protected override void DisposeManagedObjects()
 {
 // CloseScreenSharePopup dereferences the popup, so it runs only while sharing is active, which is
 // when a popup exists.
 if (isScreenSharing)
 {
 CloseScreenSharePopup();
 }
 
 model.ConferenceTransmissionStarted -= new EventHandler(OnConferenceTransmissionStarted);
 model.ConferenceTransmissionFinished -= new EventHandler(OnConferenceTransmissionFinished);
 model.PlaylistItemsChanged -= new EventHandler(OnPlaylistItemsChanged);
 model.FileDownloaded -= new EventHandler<FileDownloadedEventArgs>(OnFileDownloaded);
 model.ThumbnailDownloaded -= new EventHandler<FileDownloadedEventArgs>(OnThumbnailDownloaded);
 model.DesktopTransmissionStarted -= new EventHandler(OnDesktopTransmissionStarted);
 model.DesktopTransmissionFinished -= new EventHandler(OnDesktopTransmissionFinished);
 model.InputTransmissionStarted -= new EventHandler(OnInputTransmissionStarted);
 model.InputTransmissionFinished -= new EventHandler(OnInputTransmissionFinished);
 model.PhotoEnabled -= new EventHandler(OnPhotoEnabled);
 model.PhotoPreviewStarted -= new EventHandler(OnPhotoPreviewStarted);
 model.PhotoPreviewFinished -= new EventHandler(OnPhotoPreviewFinished);
 model.PhotoSnapshotReceived -= new EventHandler(OnPhotoSnapshotReceived);
 model.PhotoPreviewResumed -= new EventHandler(OnPhotoPreviewResumed);
 model.ScreenSharingStarted -= new EventHandler(OnScreenSharingStarted);
 model.ScreenSharingFinished -= new EventHandler(OnScreenSharingFinished);
 model.InformationChanged -= new EventHandler<InformationChangedEventArgs>(OnInformationChanged);
 
 base.DisposeManagedObjects();
 }
 
#endregion
 
#region Public Properties
 
 /// <summary>
 /// Plain flag without change notification; OnEndConferenceCommand sets it before ending the
 /// conference.
 /// </summary>
 public bool IsConferenceEnding
 {
 get { return isConferenceEnding; }
 set { isConferenceEnding = value; }
 }
 
 public bool IsConferenceStarted
 {
 get { return isConferenceStarted; }
 }
 
 /// <summary>
 /// The image and input properties below read straight from the model and raise no change
 /// notification of their own.
 /// </summary>
 public ImageSource PreviewImageSource
 {
 get { return model.PreviewImageSource; }
 }
 
 public bool PreviewVerticallyFlipped
 {
 get { return model.IsPreviewVerticallyFlipped; }
 }
 
 public ImageSource ConferenceImageSource
 {
 get { return model.ConferenceImageSource; }
 }
 
 public bool SuspendPlaylistItemSelection
 {
 get { return this.suspendPlaylistItemSelection; }
 }
 
 public ImageSource DesktopImageSource
 {
 get { return model.DesktopImageSource; }
 }
 
 public InputGrabber InputGrabber
 {
 get { return model.InputGrabber; }
 }
 
 public ImageSource PhotoPreviewImageSource
 {
 get { return model.PhotoPreviewImageSource; }
 }
 
 public ImageSource PhotoSnapshotImageSource
 {
 get { return model.PhotoSnapshotImageSource; }
 }
#endregion
 
#region Public and Protected Properties
 
 public bool IsDualClient
 {
 get
 {
 return this.isDualClient;
 }
 set
 {
 this.isDualClient = value;
 this.OnPropertyChanges("IsDualClient");
 }
 }
 
 public DisplayMode ViewType
 {
 get
 {
 return this.viewType;
 }
 set
 {
 this.viewType = value;
 this.OnPropertyChanges("ViewType");
 }
 }
 
 public bool EnableToolbar
 {
 get
 {
 return this.enableToolbar;
 }
 set
 {
 this.enableToolbar = value;
 this.OnPropertyChanges("EnableToolbar");
 }
 }
 
 public BindingList<PlaylistItem> PlaylistItems
 {
 get
 {
 return this.playlistItems;
 }
 set
 {
 this.playlistItems = value;
 this.OnPropertyChanges("PlaylistItems");
 }
 }
 
 public PlaylistItem SelectedItemToPlay
 {
 get
 {
 return this.selectedItemToPlay;
 }
 set
 {
 this.selectedItemToPlay = value;
 this.OnPropertyChanges("SelectedItemToPlay");
 }
 }
 
 public bool IsPhotoEnabled
 {
 get
 {
 return this.isPhotoEnabled;
 }
 set
 {
 this.isPhotoEnabled = value;
 this.OnPropertyChanges("IsPhotoEnabled");
 }
 }
 
 public bool IsPhotoPreviewStarted
 {
 get
 {
 return this.isPhotoPreviewStarted;
 }
 set
 {
 this.isPhotoPreviewStarted = value;
 this.OnPropertyChanges("IsPhotoPreviewStarted");
 }
 }
 
 public bool IsPhotoCaptured
 {
 get
 {
 return this.isPhotoCaptured;
 }
 set
 {
 this.isPhotoCaptured = value;
 this.OnPropertyChanges("IsPhotoCaptured");
 }
 }
 
 public bool IsInformationVisible
 {
 get
 {
 return this.isInformationVisible;
 }
 set
 {
 this.isInformationVisible = value;
 this.OnPropertyChanges("IsInformationVisible");
 }
 }
 
#endregion
 
#region Commands
 
 /// <summary>
 /// Commands are created on first access and cached in their fields. The parameter must be a
 /// DisplayMode, because it is cast without a check.
 /// </summary>
 public ICommand ChangeViewCommand
 {
 get
 {
 if (this.changeViewCommand == null)
 {
 this.changeViewCommand = new RelayCommand(param => this.OnChangeViewCommand((DisplayMode)param),
 param => true
 );
 }
 return this.changeViewCommand;
 }
 }
 
 /// <summary>
 /// Its can-execute check calls CanEndConference, which raises ConfirmEndConference each time the
 /// check is evaluated. Whether the command runs therefore depends on the answer given at that
 /// moment.
 /// </summary>
 public ICommand EndConferenceCommand
 {
 get
 {
 if (this.endConferenceCommand == null)
 {
 this.endConferenceCommand = new RelayCommand(param => this.OnEndConferenceCommand(),
 param => this.CanEndConference()
 );
 }
 return this.endConferenceCommand;
 }
 }
 
 public ICommand PlayFileCommand
 {
 get
 {
 if (this.playFileCommand == null)
 {
 this.playFileCommand = new RelayCommand(param =>
 {
 // The parameter must be an object array whose first element is the PlaylistItem and whose second
 // is the volume as a double. Both the execute and the can-execute lambdas cast it this way.
 object[] paramValues = (object[])param;
 OnPlayFileCommand((PlaylistItem)paramValues[0], (double)paramValues[1]);
 },
 param =>
 {
 object[] paramValues = (object[])param;
 return CanPlayFileCommand((PlaylistItem)paramValues[0]);
 });
 
 }
 return this.playFileCommand;
 }
 }
 
 public ICommand PauseMoviceCommand
 {
 get
 {
 if (this.pauseMovieCommand == null)
 {
 // The parameter is the movie position as a double. Like the other movie commands, it is enabled
 // only while a movie is selected.
 this.pauseMovieCommand = new RelayCommand(param => this.OnPauseMovieCommand((double)param),
 param => this.CanManipulateMovie()
 );
 }
 return this.pauseMovieCommand;
 }
 }
 
 public ICommand ResumeMovieCommand
 {
 get
 {
 if (this.resumeMovieCommand == null)
 {
 this.resumeMovieCommand = new RelayCommand(param => this.OnResumeMovieCommand(),
 param => this.CanManipulateMovie()
 );
 }
 return this.resumeMovieCommand;
 }
 }
 
 public ICommand SetMoviePositionCommand
 {
 get
 {
 if (this.setMoviePositionCommand == null)
 {
 this.setMoviePositionCommand = new RelayCommand(param => this.OnSetMoviePositionCommand((double)param),
 param => this.CanManipulateMovie()
 );
 }
 return this.setMoviePositionCommand;
 }
 }
 
 public ICommand SetMovieVolumeCommand
 {
 get
 {
 if (this.setMovieVolumeCommand == null)
 {
 this.setMovieVolumeCommand = new RelayCommand(param => this.OnSetMovieVolumeCommand((double)param),
 param => this.CanManipulateMovie()
 );
 }
 return this.setMovieVolumeCommand;
 }
 }
 
 public ICommand CapturePhotoCommand
 {
 get
 {
 if (this.capturePhotoCommand == null)
 {
 this.capturePhotoCommand = new RelayCommand(param => this.OnCapturePhotoCommand(),
 param => true
 );
 }
 return this.capturePhotoCommand;
 }
 }
 
 public ICommand SavePhotoCommand
 {
 get
 {
 if (this.savePhotoCommand == null)
 {
 this.savePhotoCommand = new RelayCommand(param => this.OnSavePhotoCommand(),
 param => true
 );
 }
 return this.savePhotoCommand;
 }
 }
 
 public ICommand RejectPhotoCommand
 {
 get
 {
 if (this.rejectPhotoCommand == null)
 {
 this.rejectPhotoCommand = new RelayCommand(param => this.OnRejectPhotoCommand(),
 param => true
 );
 }
 return this.rejectPhotoCommand;
 }
 }
 
#endregion
 
#region Commands implementation
 
 /// <summary>
 /// Example: going from Photo to Conversation stores Photo as the previous view, sets ViewType to
 /// Conversation and marks the change pending. ClosePreviousView then calls EndPhotoPreview and
 /// raises ClosingPreview(Photo, Conversation). Conversation opens only when OnPhotoPreviewFinished
 /// calls OpenTargetView.
 /// </summary>
 private void OnChangeViewCommand(DisplayMode targetViewType)
 {
 // Must be captured before ViewType changes, because ClosePreviousView switches on the old view
 // while reading the new one from viewType.
 this.previousViewType = this.viewType;
 
// Temporarily visualize requested view area.
 this.ViewType = targetViewType;
 // Set before the previous view is closed, so a finished event raised by the model during
 // ClosePreviousView can already open the target view.
 this.isChangeViewPending = true;
 
// Hide current visible view area.
 ClosePreviousView();
 
// In case previous view was not visible, display target view at once.
 if (this.previousViewType == DisplayMode.Undefined || 
 this.previousViewType == DisplayMode.Conversation || 
 this.previousViewType == DisplayMode.Presentation)
 {
 // These views have no finished event from the model that would open the target later, so the
 // target opens directly.
 OpenTargetView();
 }
 }
 
 private void ClosePreviousView()
 {
// Release resources allocated for current view.
 switch (this.previousViewType)
 {
 // In a dual-client conference the presentation keeps playing when switching views; the selection
 // is cleared only when the new view is Undefined.
 case DisplayMode.Presentation :
// Stop playing only in case single-client conference or when the presentation is closing during the transition to other view.
 if (!IsDualClient || this.viewType == DisplayMode.Undefined)
 {
 this.SelectedItemToPlay = null;
 }
 break;
 case DisplayMode.RemoteControl :
// Stop displaying remote control in case the remote control is closing during the transition to other view.
 if (this.viewType == DisplayMode.Undefined)
 {
 this.SelectedItemToPlay = null;
 }
 
// Remote control is ended whatever the target view is; the selection is cleared only when going to
// Undefined.
model.EndRemoteControl();
 break;
 case DisplayMode.Photo :
// Stop displaying photo in case the photo area is closing during the transition to other view.
 if (this.viewType == DisplayMode.Undefined)
 {
 this.SelectedItemToPlay = null;
 }
 
model.EndPhotoPreview();
 break;
 case DisplayMode.ScreenShare:
// End screen sharing.
 this.model.EndScreenSharing();
 break;
 }
 
 // The arguments carry the old view and the new view, in that order.
 if (this.ClosingPreview != null)
 {
 ClosingPreview(this, new ValueChangedEventArgs<DisplayMode>(this.previousViewType, this.viewType));
 }
 }
 
 private void OpenTargetView()
 {
 // Without a pending request, a late finished event from the model does nothing, so no view is
 // opened twice.
 if (!this.isChangeViewPending)
 {
 return;
 }
 
// Allocate resources for new visible view.
 switch (this.viewType)
 {
 case DisplayMode.Conversation :
 this.model.ViewConference();
 break;
 case DisplayMode.Presentation :
// Synchronize conference playlist.
 RefreshPlaylist();
 break;
 case DisplayMode.RemoteControl :
// Start remote control.
 this.model.StartRemoteControl();
 // The toolbar stays disabled until OnDesktopTransmissionStarted enables it again.
 this.EnableToolbar = false;
 break;
 case DisplayMode.Photo :
// Start camera and process photo snapshot requests.
 this.model.StartPhotoPreview();
 // Re-enabled by OnPhotoPreviewStarted once the camera preview is running.
 this.EnableToolbar = false;
 break;
 case DisplayMode.ScreenShare :
 this.model.StartScreenSharing();
 break;
 }
 
 if (this.OpeningPreview != null)
 {
 OpeningPreview(this, new ValueChangedEventArgs<DisplayMode>(this.previousViewType, this.viewType));
 }
 
 // Cleared only after OpeningPreview has been raised, which ends the request.
 this.isChangeViewPending = false;
 }
 
 private void OnConferenceTransmissionStarted(object sender, EventArgs e)
 {
 this.isConferenceStarted = true;
 
 if (this.ConferenceTransmissionChanged != null)
 {
 this.ConferenceTransmissionChanged(this, new ValueChangedEventArgs<bool>(false, true));
 }
 }
 
 private void OnConferenceTransmissionFinished(object sender, EventArgs e)
 {
 this.isConferenceStarted = false;
 
 if (this.ConferenceTransmissionChanged != null)
 {
 this.ConferenceTransmissionChanged(this, new ValueChangedEventArgs<bool>(true, false));
 }
 }
 
 private void OnEndConferenceCommand()
 {
 // Set before the model is called, so anything reacting to the events that follow can already read
 // IsConferenceEnding as true.
 this.isConferenceEnding = true;
 
 // Terminate conference by stopping all multimedia transmission.
 model.EndConference();
 }
 
 private bool CanEndConference()
 {
 if (ConfirmEndConference == null)
 {
 return false;
 }
 
 ConfirmationNeededEventArgs args = new ConfirmationNeededEventArgs();
 
 // The confirmation texts come from localized resources; the handler shows them and reports the
 // answer in IsAccepted.
 args.Caption = I18n.Common.PleaseConfirm;
 args.Text = I18n.Common.ConfirmEndConference;
 args.ConfirmtText = I18n.Common.Yes;
 args.DenyText = I18n.Common.No;
 
 ConfirmEndConference(this, args);
 
 return args.IsAccepted;
 }
 
 private void OnInformationChanged(object sender, InformationChangedEventArgs e)
 {
 // Mark information area as visible.
 this.IsInformationVisible = true;
 
 if (this.InformationChanged != null)
 {
 // The model's arguments are forwarded unchanged, after the information area has been marked
 // visible.
 this.InformationChanged(this, e);
 }
 }
 
 private void OnPlaylistItemsChanged(object sender, EventArgs e)
 {
 // The whole local list is rebuilt, not patched.
 RefreshPlaylist();
 }
 
 private void OnFileDownloaded(object sender, FileDownloadedEventArgs e)
 {
 // Every item with the downloaded file's id is updated, not only the first one. Example: FileIds
 // [5, 7, 5] with e.Id 5 match index 0, then the search resumes at 1 and matches 2. The search at
 // 3 returns -1 and the loop ends.
 int itemToRefreshIndex = 0;
 
 while ((itemToRefreshIndex = this.PlaylistItems.ToList().FindIndex(itemToRefreshIndex, item => item.FileId == e.Id)) >= 0)
 {
 this.PlaylistItems[itemToRefreshIndex].Path = e.Path;
 // ResetItem raises a ListChanged event for that index, so bound controls pick up the new path.
 this.PlaylistItems.ResetItem(itemToRefreshIndex);
 
 itemToRefreshIndex++;
 }
 }
 
 private void OnThumbnailDownloaded(object sender, FileDownloadedEventArgs e)
 {
 int itemToRefreshIndex = 0;
 
 // Same scan as OnFileDownloaded, but it stores the path as the thumbnail path.
 while ((itemToRefreshIndex = this.PlaylistItems.ToList().FindIndex(itemToRefreshIndex, item => item.FileId == e.Id)) >= 0)
 {
 this.PlaylistItems[itemToRefreshIndex].ThumbnailPath = e.Path;
 this.PlaylistItems.ResetItem(itemToRefreshIndex);
 
 itemToRefreshIndex++;
 }
 }
 
 private void RefreshPlaylist()
 {
 // The selection is remembered by Id because the list is refilled with the model's current item
 // objects; -1 stands for no selection.
 int selectedId = this.selectedItemToPlay != null ? this.selectedItemToPlay.Id : -1;
 
 suspendPlaylistItemSelection = true;
 
 // Synchronize local playlist with conference playlist.
 this.PlaylistItems.Clear();
 
foreach (PlaylistItem item in model.PlaylistItems)
 {
 // Disabled items are left out of the local list.
 if (!item.Enabled)
 {
 continue;
 }
 
 this.PlaylistItems.Add(item);
 
 // Selects the new object that carries the old Id. If no enabled item matches, SelectedItemToPlay
 // keeps referring to the previous object.
 if (item.Id == selectedId)
 {
 this.SelectedItemToPlay = item;
 }
 }
 
 suspendPlaylistItemSelection = false;
 }
 
 private bool CanPlayFileCommand(PlaylistItem playlistItem)
 {
 // An item cannot be played when its file is already the model's current file.
 return playlistItem != null && model.CurrentFileId != playlistItem.FileId;
 }
 
 private void OnPlayFileCommand(PlaylistItem playlistItem, double volume)
 {
 model.PlayFile(playlistItem.FileId, volume);
 }
 
 private bool CanManipulateMovie()
 {
 // Pause, resume, position and volume are enabled only while the selected item is a movie.
 return this.selectedItemToPlay != null && this.selectedItemToPlay.Type == FileType.Movie;
 }
 
 private void OnPauseMovieCommand(double position)
 {
 model.PauseMovie(position);
 }
 
 private void OnResumeMovieCommand()
 {
 model.ResumeMovie();
 }
 
 private void OnSetMoviePositionCommand(double position)
 {
 model.SetMoviePosition(position);
 }
 
 private void OnSetMovieVolumeCommand(double volume)
 {
 model.SetMovieVolume(volume);
 }
 
 private void OnDesktopTransmissionStarted(object sender, EventArgs e)
 {
 if (this.DesktopTransmissionChanged != null)
 {
 this.DesktopTransmissionChanged(this, new ValueChangedEventArgs<bool>(false, true));
 }
 
 // Re-enables the toolbar that OpenTargetView disabled when it started remote control.
 this.EnableToolbar = true;
 }
 
 private void OnDesktopTransmissionFinished(object sender, EventArgs e)
 {
 if (this.DesktopTransmissionChanged != null)
 {
 this.DesktopTransmissionChanged(this, new ValueChangedEventArgs<bool>(true, false));
 }
 
 // Completes a pending view change that was waiting for remote control to stop. Without a pending
 // change, OpenTargetView returns at once.
 OpenTargetView();
 }
 
 private void OnInputTransmissionStarted(object sender, EventArgs e)
 {
 if (this.InputTransmissionChanged != null)
 {
 this.InputTransmissionChanged(this, new ValueChangedEventArgs<bool>(false, true));
 }
 }
 
 private void OnInputTransmissionFinished(object sender, EventArgs e)
 {
 if (this.InputTransmissionChanged != null)
 {
 this.InputTransmissionChanged(this, new ValueChangedEventArgs<bool>(true, false));
 }
 }
 
 private void OnPhotoEnabled(object sender, EventArgs e)
 {
 this.IsPhotoEnabled = true;
 }
 
 private void OnPhotoPreviewStarted(object sender, EventArgs e)
 {
 // Starting a preview discards any captured state, then re-enables the toolbar that opening the
 // Photo view disabled.
 this.IsPhotoPreviewStarted = true;
 this.IsPhotoCaptured = false;
 
 if (this.PhotoPreviewChanged != null)
 {
 this.PhotoPreviewChanged(this, new ValueChangedEventArgs<bool>(false, true));
 }
 
 this.EnableToolbar = true;
 }
 
 private void OnPhotoPreviewFinished(object sender, EventArgs e)
 {
 this.IsPhotoPreviewStarted = false;
 this.IsPhotoCaptured = false;
 
 if (this.PhotoPreviewChanged != null)
 {
 this.PhotoPreviewChanged(this, new ValueChangedEventArgs<bool>(true, false));
 }
 
 // Completes a pending view change that was waiting for the camera preview to stop.
 OpenTargetView();
 }
 
 private void OnPhotoSnapshotReceived(object sender, EventArgs e)
 {
 // A snapshot pauses the preview; OnPhotoPreviewResumed reverses both flags and raises
 // PhotoSnapshotChanged with the opposite values.
 this.IsPhotoPreviewStarted = false;
 this.IsPhotoCaptured = true;
 
 if (this.PhotoSnapshotChanged != null)
 {
 this.PhotoSnapshotChanged(this, new ValueChangedEventArgs<bool>(false, true));
 }
 }
 
 private void OnPhotoPreviewResumed(object sender, EventArgs e)
 {
 this.IsPhotoPreviewStarted = true;
 this.IsPhotoCaptured = false;
 
 if (this.PhotoSnapshotChanged != null)
 {
 this.PhotoSnapshotChanged(this, new ValueChangedEventArgs<bool>(true, false));
 }
 }
 
 private void OnCapturePhotoCommand()
 {
 model.MakeSnapshot();
 }
 
 private void OnSavePhotoCommand()
 {
 try
 {
 // The Personal special folder is the user's documents folder; it replaces the $MYDOCUMENTS
 // placeholder in the configured directory.
 string myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
 
 // Get photo destination dir.
 string photoPath = DeviceSettings.Instance.PhotoDirectory.Replace("$MYDOCUMENTS", myDocumentsPath);
 
 // Ensure the photo destination dir exists.
 if (!Directory.Exists(photoPath))
 {
 // CreateDirectory also creates any missing parent folders.
 Directory.CreateDirectory(photoPath);
 }
 
 // Get picture naming pattern.
 string photoNamingPattern = DeviceSettings.Instance.PhotoNamingPattern;
 if (string.IsNullOrEmpty(photoNamingPattern))
 {
 // The fallback is a custom DateTime format with year, month, day, hour, minute and second and no
 // separators.
 photoNamingPattern = "yyyyMMddHHmmss";
 }
 
 // Generated photo destination path.
 string photoFile = Path.Combine(photoPath, string.Format("{0}.jpg", DateTime.Now.ToString(photoNamingPattern)));
 
 // Writes the model's raw snapshot bytes unchanged to the file.
 File.WriteAllBytes(photoFile, model.PhotoSnapshotRawData);
 }
 catch (Exception ex)
 {
 // Any failure, from the settings, the directory or the write, is logged and shown as a warning.
 // The snapshot is closed afterwards in either case.
 Log.Write(ex);
 MessageBox.Show(I18n.DashboardWindow.CouldNotSavePhoto, I18n.DashboardWindow.Error, MessageBoxButton.OK, MessageBoxImage.Warning);
 }
 
// Close the current photo snapshot.
 model.CloseSnapshot();
 }
 
 private void OnRejectPhotoCommand()
 {
// Close the current photo snapshot.
 model.CloseSnapshot();
 }
 
 private void OnScreenSharingStarted(object sender, EventArgs e)
 {
 // A repeated start notification does nothing while a popup is already shown.
 if (this.isScreenSharing)
 {
 return;
 }
 
 if (this.ScreenSharingChanged != null)
 {
 this.ScreenSharingChanged(this, new ValueChangedEventArgs<bool>(false, true));
 }
 
 // Present screen sharing preview.
 OpenScreenSharePopup();
 
 // Set only after the event has been raised and the popup shown.
 this.isScreenSharing = true;
 }
 
 private void OnScreenSharingFinished(object sender, EventArgs e)
 {
 if (!this.isScreenSharing)
 {
 return;
 }
 
 if (this.ScreenSharingChanged != null)
 {
 this.ScreenSharingChanged(this, new ValueChangedEventArgs<bool>(true, false));
 }
 
 // The popup is closed before the flag is cleared, because CloseScreenSharePopup needs the popup
 // that exists while sharing is active.
 CloseScreenSharePopup();
 
 this.isScreenSharing = false;
 
 // Completes a pending view change that was waiting for screen sharing to end.
 this.OpenTargetView();
 }
 
 private void OpenScreenSharePopup()
 {
 if (this.screenSharePopup == null)
 {
 this.screenSharePopup = new ScreenSharePopup();
 }
 
 // The handler is attached on every open; CloseScreenSharePopup removes it before calling Close,
 // so only a close started from the popup itself triggers OnScreenShareClosing.
 this.screenSharePopup.Closing += new System.ComponentModel.CancelEventHandler(OnScreenShareClosing);
 
 // Install and initialize screen sharing UI.
 this.screenSharePopup.Owner = Application.Current.MainWindow;
 // The popup shows the conference image and is owned by the main window.
 this.screenSharePopup.PreviewImageSource = this.model.ConferenceImageSource;
 
 this.screenSharePopup.Show();
 }
 
 private void CloseScreenSharePopup()
 {
 // The image is released before closing, and the field is cleared so the next OpenScreenSharePopup
 // creates a new popup.
 this.screenSharePopup.PreviewImageSource = null;
 this.screenSharePopup.Closing -= new System.ComponentModel.CancelEventHandler(OnScreenShareClosing);
 this.screenSharePopup.Close();
 this.screenSharePopup = null;
 }
 
 private void OnScreenShareClosing(object sender, System.ComponentModel.CancelEventArgs e)
 {
 // Returns to the view that preceded screen sharing. That change ends screen sharing through
 // ClosePreviousView, and the restored view opens when OnScreenSharingFinished runs.
 this.OnChangeViewCommand(this.previousViewType);
 }
 
#endregion
 
#region Private Members
 
 /// <summary>
 /// Backing fields of the notifying properties; they change only through those setters, apart from
 /// viewType in the constructor.
 /// </summary>
 private bool isDualClient;
 private DisplayMode viewType;
 private bool enableToolbar;
 private BindingList<PlaylistItem> playlistItems;
 private PlaylistItem selectedItemToPlay;
 private bool isPhotoEnabled;
 private bool isPhotoPreviewStarted;
 private bool isPhotoCaptured;
 private bool isInformationVisible;
 /// <summary>
 /// Command fields start as null and are filled on first access to their properties.
 /// </summary>
 private RelayCommand changeViewCommand;
 private RelayCommand endConferenceCommand;
 private RelayCommand playFileCommand;
 private RelayCommand pauseMovieCommand;
 private RelayCommand resumeMovieCommand;
 private RelayCommand setMoviePositionCommand;
 private RelayCommand setMovieVolumeCommand;
 private RelayCommand capturePhotoCommand;
 private RelayCommand savePhotoCommand;
 private RelayCommand rejectPhotoCommand;
 
#endregion
 }
}
