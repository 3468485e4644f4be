/*
 * Code-behind for a WPF dashboard window that reacts to events from its DashboardWindowModel,
 * which is also its DataContext, by swapping image sources, visibility and parent grids of named
 * XAML elements as the display mode moves between Conversation, Presentation, RemoteControl, Photo
 * and ScreenShare. On a mode change the model raises ClosingPreview and OpeningPreview, each
 * carrying the old and new mode; together the two handlers clear what the old mode showed and
 * attach what the new one needs. Selecting a playlist item shows it either as an image through an
 * async loader or as a movie through a media controller, and the controller's user actions are
 * sent back to the model as commands. Closing is turned into the model's end-conference command
 * until the model reports the conference is ending, and only then are all sources released.
 */
using Bribelia.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using Talnotro.Common;

namespace WellaTec
{
    /// <summary>
    /// Interaction logic for DashboardWindow.xaml
    /// </summary>
    public partial class DashboardWindow : Window
    {
        /// <summary>
        /// Holds the end-conference dialog while it is open; a second request arriving during that
        /// time focuses the open dialog instead of creating another.
        /// </summary>
        ConfirmWindow confirmWindow;
        /// <summary>
        /// One loader shared by every image shown in presentationImage; HideImage cancels whatever
        /// load it still has pending.
        /// </summary>
        AsyncImageLoader imageLoader;
        /// <summary>
        /// True while presentationImage and presentationMedia sit in sideScreensGrid at reduced
        /// height, false while they sit in presentationMainGrid; it makes
        /// MinimizePresentationElements and MaximizePresentationElements return early when the
        /// layout is already the one requested.
        /// </summary>
        bool isMiniPresentation;

        /// <summary>
        /// All model handlers are attached here, before OnWindowLoaded calls ViewModel.Initialize.
        /// </summary>
        public DashboardWindow(DashboardWindowModel viewModel)
        {
            InitializeComponent();
            
            ViewModel = viewModel;

            viewModel.OpeningPreview += OnOpeningPreview;
            viewModel.ClosingPreview += OnClosingPreview;
            viewModel.ConferenceTransmissionChanged += OnConferenceTransmissionChanged;
            viewModel.ConfirmEndConference += OnConfirmEndConference;
            viewModel.DesktopTransmissionChanged += OnDesktopTransmissionChanged;
            viewModel.InputTransmissionChanged += OnInputTransmissionChanged;
            viewModel.PhotoPreviewChanged += OnPhotoPreviewChanged;
            viewModel.PhotoSnapshotChanged += OnPhotoSnapshotChanged;
            viewModel.ScreenSharingChanged += OnScreenSharingChanged;
            viewModel.InformationChanged += OnInformationChanged;

            imageLoader = new AsyncImageLoader();
        }

        /// <summary>
        /// Keeping the model in DataContext lets XAML bindings use the same instance; the getter
        /// yields null if DataContext holds any other type.
        /// </summary>
        public DashboardWindowModel ViewModel
        {
            get 
            { 
                return this.DataContext as DashboardWindowModel; 
            }
            set 
            { 
                this.DataContext = value; 
            }
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Initialize runs first because InitializeWindow then reads PreviewImageSource and
            // PreviewVerticallyFlipped from the model.
            ViewModel.Initialize();
            InitializeWindow();
        }
    
        /// <summary>
        /// The first close request is cancelled and turned into EndConferenceCommand; the window
        /// only releases its sources and really closes once the model reports IsConferenceEnding.
        /// The close is still cancelled if the command cannot execute.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if(!ViewModel.IsConferenceEnding)
            {
                e.Cancel = true;
                if(ViewModel.EndConferenceCommand.CanExecute(null))
                {
                    ViewModel.EndConferenceCommand.Execute(null);
                }
            }
            else
            {
                CloseWindow();
                base.OnClosing(e);
            }
        }

        /// <summary>
        /// Shows the local camera preview, flipped upside down with ScaleY -1 when the model
        /// reports a vertically flipped preview, and creates transforms on both presentation
        /// elements through TransitionHelper.
        /// </summary>
        private void InitializeWindow()
        {
            myCameraImage.Source = ViewModel.PreviewImageSource;
            myCameraImageTransform.ScaleY = ViewModel.PreviewVerticallyFlipped ? -1.0 : 1.0;
            TransitionHelper.CreateTransform(presentationImage);
            TransitionHelper.CreateTransform(presentationMedia);
        }

        /// <summary>
        /// Attaches what the new mode shows: once a conference has started, the conference feed
        /// goes to the large shopCameraMainImage in Conversation and to the small
        /// shopCameraMiniImage in the other three modes.
        /// </summary>
        private void OnOpeningPreview(object sender, ValueChangedEventArgs<DisplayMode> e)
        {
            switch(e.NewValue)
            {
                case DisplayMode.Conversation:
                    if(ViewModel.IsConferenceStarted)
                    {
                        shopCameraMainImage.Source = ViewModel.ConferenceImageSource;
                    }
                    // On a dual client, Conversation and Presentation always bring the
                    // presentation elements back to full size in presentationMainGrid.
                    if(ViewModel.IsDualClient)
                    {
                        MaximizePresentationElements();
                    }
                    myCameraImage.Visibility = Visibility.Visible;
                    break;

                case DisplayMode.Presentation:
                    if(ViewModel.IsConferenceStarted)
                    {
                        shopCameraMiniImage.Source = ViewModel.ConferenceImageSource;
                    }
                    if(ViewModel.IsDualClient)
                    {
                        MaximizePresentationElements();
                    }
                    break;

                case DisplayMode.RemoteControl:
                    if(ViewModel.IsConferenceStarted)
                    {
                        shopCameraMiniImage.Source = ViewModel.ConferenceImageSource;
                    }
                    if(ViewModel.IsDualClient)
                    {
                        // Example: on a dual client, going from Presentation with an item selected
                        // to RemoteControl moves the item's elements into sideScreensGrid at a 270
                        // maximum height; coming from any other mode only shows the local camera
                        // again.
                        if(e.OldValue == DisplayMode.Presentation && ViewModel.SelectedItemToPlay != null)
                        {
                            MinimizePresentationElements();
                        }
                        else
                        {
                            myCameraImage.Visibility = Visibility.Visible;
                        }
                    }
                    break;

                case DisplayMode.Photo:
                    if(ViewModel.IsConferenceStarted)
                    {
                        shopCameraMiniImage.Source = ViewModel.ConferenceImageSource;
                    }
                    if(ViewModel.IsDualClient)
                    {
                        if(e.OldValue == DisplayMode.Presentation && ViewModel.SelectedItemToPlay != null)
                        {
                            MinimizePresentationElements();
                        }
                        else
                        {
                            myCameraImage.Visibility = Visibility.Visible;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Clears what the old mode showed, depending on the new mode. On a dual client,
        /// presentation content survives a switch from Presentation to RemoteControl or Photo. On a
        /// single client it is hidden when leaving Presentation for those modes, and when returning
        /// from them to Presentation.
        /// </summary>
        private void OnClosingPreview(object sender, ValueChangedEventArgs<DisplayMode> e)
        {
            switch(e.OldValue)
            {
                case DisplayMode.Conversation:
                    shopCameraMainImage.Source = null;
                    // The local camera is hidden when entering Presentation, and on a single
                    // client also when entering Photo or RemoteControl; on a dual client it stays
                    // visible in those two.
                    if(e.NewValue == DisplayMode.Presentation || (!ViewModel.IsDualClient && (e.NewValue == DisplayMode.Photo || e.NewValue == DisplayMode.RemoteControl)))
                    {
                        myCameraImage.Visibility = Visibility.Hidden;
                    }

                    if(e.NewValue == DisplayMode.Presentation)
                    {
                        HideImage();
                        HideMovie();
                    }
                    break;

                case DisplayMode.Presentation:
                    if(e.NewValue == DisplayMode.Conversation || (!ViewModel.IsDualClient && (e.NewValue == DisplayMode.Photo || e.NewValue == DisplayMode.RemoteControl)))
                    {
                        shopCameraMiniImage.Source = null;
                        HideImage();
                        HideMovie();
                    }
                    break;

                case DisplayMode.RemoteControl:
                    // The mini conference feed is cleared only when the new mode does not use it;
                    // moving between Photo, RemoteControl and Presentation keeps it attached.
                    if(e.NewValue == DisplayMode.Conversation || e.NewValue == DisplayMode.ScreenShare)
                    {
                        shopCameraMiniImage.Source = null;
                    }
                    if((ViewModel.IsDualClient && e.NewValue == DisplayMode.Conversation) || (!ViewModel.IsDualClient && e.NewValue == DisplayMode.Presentation))
                    {
                        HideImage();
                        HideMovie();
                    }
                    break;

                case DisplayMode.Photo:
                    if(e.NewValue == DisplayMode.Conversation || e.NewValue == DisplayMode.ScreenShare)
                    {
                        shopCameraMiniImage.Source = null;
                    }
                    if((ViewModel.IsDualClient && e.NewValue == DisplayMode.Conversation) || (!ViewModel.IsDualClient && e.NewValue == DisplayMode.Presentation))
                    {
                        HideImage();
                        HideMovie();
                    }
                    break;
            }
        }

        /// <summary>
        /// Drops every image, media and input reference the window holds; OnClosing calls it just
        /// before the base close.
        /// </summary>
        private void CloseWindow()
        {
            myCameraImage.Source = null;
            shopCameraMainImage.Source = null;
            shopCameraMiniImage.Source = null;
            HideImage();
            HideMovie();
            desktopClientControl.ImageSource = null;
            desktopClientControl.InputGrabber = null;
            photoPreviewMainImage.Source = null;
        }

        /// <summary>
        /// While transmission is on, the feed goes to the main or mini image according to the
        /// current ViewType, and ScreenShare attaches neither; when it stops, both are cleared.
        /// </summary>
        private void OnConferenceTransmissionChanged(object sender, ValueChangedEventArgs<bool> e)
        {
            if(e.NewValue)
            {
                switch(ViewModel.ViewType)
                {
                    case DisplayMode.Conversation:
                        shopCameraMainImage.Source = ViewModel.ConferenceImageSource;
                        break;
                    case DisplayMode.Photo:
                    case DisplayMode.RemoteControl:
                    case DisplayMode.Presentation:
                        shopCameraMiniImage.Source = ViewModel.ConferenceImageSource;
                        break;
                }
            }
            else
            {
                shopCameraMainImage.Source = null;
                shopCameraMiniImage.Source = null;
            }
        }

        /// <summary>
        /// Shows a modal confirmation owned by this window and reports the answer through the event
        /// args. A null dialog result counts as refused, and so does a request that only focuses an
        /// already open dialog.
        /// </summary>
        private void OnConfirmEndConference(object sender, ConfirmationNeededEventArgs e)
        {
            bool? isAccepted = null;
            if(confirmWindow == null)
            {
                confirmWindow = new ConfirmWindow();
                confirmWindow.Owner = this;
                confirmWindow.Caption = e.Caption;
                confirmWindow.Text = e.Text;
                confirmWindow.ConfirmText = e.ConfirmtText;
                confirmWindow.DenyText = e.DenyText;
                isAccepted = confirmWindow.ShowDialog();
                confirmWindow = null;
            }
            else
            {
                confirmWindow.Focus();
            }

            e.IsAccepted = isAccepted.HasValue && isAccepted.Value;
        }

        private void OnInformationChanged(object sender, InformationChangedEventArgs e)
        {
            // Each change replaces the whole information box with the HTML text from the event.
            var formatter = new FlowDocumentFormatter(informationTextBox.Document);
            formatter.Clear();
            formatter.AppendHtml(e.Information);
        }

        /// <summary>
        /// Opens the link target with the shell only for absolute http, https or mailto URIs;
        /// relative links and any other scheme are ignored.
        /// </summary>
        private void OnHyperlinkMouseLeftButtonDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            var hyperlink = (System.Windows.Documents.Hyperlink)sender;
            var uri = hyperlink.NavigateUri;
            if(uri == null || !uri.IsAbsoluteUri)
            {
                return;
            }
            if(uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)
            {
                return;
            }
            System.Diagnostics.Process.Start(uri.AbsoluteUri);
        }

        private void OnThumbnailSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Nothing happens while the model has playlist selection suspended.
            if(ViewModel.SuspendPlaylistItemSelection)
            {
                return;
            }

            if(e.AddedItems.Count > 0)
            {
                // Only the first added item is used. If the play command refuses it, the current
                // presentation stays as it is.
                var selectedItem = (PlaylistItem)e.AddedItems[0];
                if(ViewModel.PlayFileCommand.CanExecute(new object[]{selectedItem}))
                {
                    if(selectedItem.Path != null)
                    {
                        // Images keep volume 0; for movies it is filled in by the media controller
                        // while the movie opens, and both are passed to PlayFileCommand.
                        double volume = 0;
                        if(selectedItem.Type == FileType.Image)
                        {
                            ShowImage(selectedItem);
                        }
                        else if(selectedItem.Type == FileType.Movie)
                        {
                            ShowMovie(selectedItem, out volume);
                        }

                        ViewModel.PlayFileCommand.Execute(new object[]{selectedItem, volume});
                    }
                    else
                    {
                        HideImage();
                        HideMovie();
                    }
                }
            }
            else
            {
                HideImage();
                HideMovie();
            }
        }

        /// <summary>
        /// The movie is hidden first, so only one presentation element is visible at a time; the
        /// picture then loads asynchronously into presentationImage.
        /// </summary>
        private void ShowImage(PlaylistItem item)
        {
            HideMovie();

            presentationImage.Visibility = Visibility.Visible;

            imageLoader.LoadImage(presentationImage, item.Path);
        }

        /// <summary>
        /// Works like ShowImage but for movies: it hides any image, enables the controller and
        /// returns the volume the controller reports when opening the file.
        /// </summary>
        private void ShowMovie(PlaylistItem item, out double volume)
        {
            HideImage();

            presentationMedia.Visibility = Visibility.Visible;
            mediaController.IsEnabled = true;
            mediaController.OpenMedia(item.Path, out volume);
        }

        /// <summary>
        /// Clears and hides the picture and cancels any load still pending in imageLoader.
        /// </summary>
        private void HideImage()
        {
            presentationImage.Source = null;
            presentationImage.Visibility = Visibility.Hidden;
            imageLoader.Cancel();
        }

        /// <summary>
        /// Hides the movie element, closes the media and leaves the controller disabled until
        /// ShowMovie enables it again.
        /// </summary>
        private void HideMovie()
        {
            presentationMedia.Visibility = Visibility.Hidden;
            mediaController.CloseMedia();
            mediaController.IsEnabled = false;
        }

        /// <summary>
        /// Each media controller handler forwards the user's action to the matching model command
        /// after checking CanExecute. Pause, position and volume pass the event's NewValue.
        /// </summary>
        private void MediaController_Play(object sender, RoutedEventArgs e)
        {
            if(ViewModel.ResumeMovieCommand.CanExecute(null))
            {
                ViewModel.ResumeMovieCommand.Execute(null);
            }
        }

        private void MediaController_Pause(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(ViewModel.PauseMoviceCommand.CanExecute(e.NewValue))
            {
                ViewModel.PauseMoviceCommand.Execute(e.NewValue);
            }
        }

        private void MediaController_PositionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(ViewModel.SetMoviePositionCommand.CanExecute(e.NewValue))
            {
                ViewModel.SetMoviePositionCommand.Execute(e.NewValue);
            }
        }

        private void MediaController_VolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if(ViewModel.SetMovieVolumeCommand.CanExecute(e.NewValue))
            {
                ViewModel.SetMovieVolumeCommand.Execute(e.NewValue);
            }
        }

        /// <summary>
        /// Removing each element from presentationMainGrid before adding it to sideScreensGrid is
        /// required, because a WPF element can have only one parent panel. The 270 maximum height
        /// fits them into the side area.
        /// </summary>
        private void MinimizePresentationElements()
        {
            if(isMiniPresentation)
            {
                return;
            }
            presentationMainGrid.Children.Remove(presentationImage);
            presentationMainGrid.Children.Remove(presentationMedia);
            sideScreensGrid.Children.Add(presentationImage);
            sideScreensGrid.Children.Add(presentationMedia);

            presentationImage.MaxHeight = 270;
            presentationMedia.MaxHeight = 270;

            isMiniPresentation = true;
        }

        /// <summary>
        /// Reverses MinimizePresentationElements and removes the height limit by setting it to
        /// positive infinity.
        /// </summary>
        private void MaximizePresentationElements()
        {
            if(!isMiniPresentation)
            {
                return;
            }
            sideScreensGrid.Children.Remove(presentationImage);
            sideScreensGrid.Children.Remove(presentationMedia);
            presentationMainGrid.Children.Add(presentationImage);
            presentationMainGrid.Children.Add(presentationMedia);

            presentationImage.MaxHeight = Double.PositiveInfinity;
            presentationMedia.MaxHeight = Double.PositiveInfinity;
            
            isMiniPresentation = false;
        }

        /// <summary>
        /// The desktop feed is attached only while desktop transmission is on.
        /// </summary>
        private void OnDesktopTransmissionChanged(object sender, ValueChangedEventArgs<bool> e)
        {
            if(e.NewValue)
            {
                desktopClientControl.ImageSource = ViewModel.DesktopImageSource;
            }
            else
            {
                desktopClientControl.ImageSource = null;
            }
        }

        private void OnInputTransmissionChanged(object sender, ValueChangedEventArgs<bool> e)
        {
            if(e.NewValue)
            {
                // The input grabber is handed to the desktop control only while input transmission
                // is on, and removed when it stops.
                desktopClientControl.InputGrabber = ViewModel.InputGrabber;
            }
            else
            {
                 desktopClientControl.InputGrabber = null;
            }
        }

        private void OnPhotoPreviewChanged(object sender, ValueChangedEventArgs<bool> e)
        {
            if(e.NewValue)
            {
                photoPreviewMainImage.Source = ViewModel.PhotoPreviewImageSource;
            }
            else
            {
                photoPreviewMainImage.Source = null;
            }
        }

        /// <summary>
        /// When a snapshot ends, the image falls back to the live photo preview instead of being
        /// cleared.
        /// </summary>
        private void OnPhotoSnapshotChanged(object sender, ValueChangedEventArgs<bool> e)
        {
            if(e.NewValue)
            {
                photoPreviewMainImage.Source = ViewModel.PhotoSnapshotImageSource;
            }
            else
            {
                photoPreviewMainImage.Source = ViewModel.PhotoPreviewImageSource;
            }
        }

        /// <summary>
        /// The dashboard hides itself while screen sharing is on and shows itself again when it
        /// stops.
        /// </summary>
        private void OnScreenSharingChanged(object sender, ValueChangedEventArgs<bool> e)
        {
            if(e.NewValue)
            {
                Hide();
            }
            else
            {
                Show();
            }
        }
    }
}
