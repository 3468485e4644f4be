using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace WellaTec
{
    /// <summary>
    /// Interaction logic for MediaController.xaml
    /// </summary>
    public partial class MediaController : UserControl
    {
        // flag to track whether the user is dragging the slider
        private bool isSeeking = false;
        // flag to track whether video is currently playing
        private bool isPlaying = false;
        // timer to update the position of the slider
        private DispatcherTimer mediaTimer;

        #region Events

        /// <summary>
        /// Fires when the Play button is clicked.
        /// </summary>
        public static readonly RoutedEvent PlayEvent = EventManager.RegisterRoutedEvent(
            "Play", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MediaController));

        /// <summary>
        /// Fires when the Pause button is clicked.
        /// </summary>
        public static readonly RoutedEvent PauseEvent = EventManager.RegisterRoutedEvent(
            "Pause", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(MediaController));

        /// <summary>
        /// Fires when the position of the slider has changed.
        /// </summary>
        public static readonly RoutedEvent PositionChangedEvent = EventManager.RegisterRoutedEvent(
            "PositionChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(MediaController));

        /// <summary>
        /// Occurs when the volume control settings change.
        /// </summary>
        public static readonly RoutedEvent VolumeChangedEvent = EventManager.RegisterRoutedEvent(
            "VolumeChanged", RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double>), typeof(MediaController));

        public event RoutedEventHandler Play
        {
            add { AddHandler(PlayEvent, value); }
            remove { RemoveHandler(PlayEvent, value); }
        }

        /// <summary>
        /// The handler type carries a double. Pause sends OldValue 0 and NewValue as the position
        /// in seconds at the moment of pausing.
        /// </summary>
        public event RoutedPropertyChangedEventHandler<double> Pause
        {
            add { AddHandler(PauseEvent, value); }
            remove { RemoveHandler(PauseEvent, value); }
        }

        public event RoutedPropertyChangedEventHandler<double> PositionChanged
        {
            add { AddHandler(PositionChangedEvent, value); }
            remove { RemoveHandler(PositionChangedEvent, value); }
        }

        public event RoutedPropertyChangedEventHandler<double> VolumeChanged
        {
            add { AddHandler(VolumeChangedEvent, value); }
            remove { RemoveHandler(VolumeChangedEvent, value); }
        }

        #endregion


        #region Dependency Properties

        public static readonly DependencyProperty MediaElementProperty = DependencyProperty.Register(
            "MediaElement", typeof(MediaElement), typeof(MediaController),
            new UIPropertyMetadata(null, OnMediaElementChanged));

        public MediaElement MediaElement
        {
            get { return (MediaElement)GetValue(MediaElementProperty); }
            set { SetValue(MediaElementProperty, value); }
        }

        #endregion
        public MediaController()
        {
            InitializeComponent();

            // initialize timer and attach a handler which fires every 100ms
            mediaTimer = new DispatcherTimer();
            // The timer starts stopped. Only OpenMedia and the Play button start it.
            mediaTimer.Interval = TimeSpan.FromMilliseconds(100);
            mediaTimer.Tick += new EventHandler(mediaTimer_Tick);
        }

        #region Properties

        public bool IsPlaying
        {
            get { return isPlaying; }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// volume is 0 when there is no MediaElement or when the mute button is checked. Otherwise
        /// it is the volume slider's value.
        /// </summary>
        public void OpenMedia(string path, out double volume)
        {
            volume = 0;
            if (MediaElement == null)
            {
                return;
            }
            MediaElement.Source = new Uri(path);
            MediaElement.Play();
            isPlaying = true;
            // Resetting the slider keeps the previous media's position from showing until the
            // first tick.
            seekSlider.Value = 0;
            mediaTimer.Start();
            playbutton.IsChecked = isPlaying;
            pauseButton.IsChecked = !isPlaying;
            volume = muteButton.IsChecked.Value ? 0 : volumeSlider.Value;
        }

        public void CloseMedia()
        {
            if (MediaElement == null)
            {
                return;
            }

            MediaElement.Stop();
            MediaElement.Source = null;
            isPlaying = false;
            mediaTimer.Stop();
            seekSlider.Value = 0;
            // This placeholder stays until UpdatePosition runs for media with a known duration.
            seekTextBlock.Text = "-:-- / -:--";
        }

        #endregion

        #region Dependency Property Callbacks

        /// <summary>
        /// Every assignment, null included, re-runs InitializeMediaElement, which enables or
        /// disables the whole control.
        /// </summary>
        private static void OnMediaElementChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            MediaController ucMediaController = (MediaController)obj;
            ucMediaController.InitializeMediaElement();
        }

        #endregion

        #region Private Methods

        // Ties the MediaElement events sent by the MediaController to the MediaElement control on the view
        private void InitializeMediaElement()
        {
            if (MediaElement == null)
            {
                this.IsEnabled = false;
            }
            else
            {
                this.IsEnabled = true;
                MediaElement.MediaOpened += new RoutedEventHandler(OnMediaOpened);
                MediaElement.MediaEnded += new RoutedEventHandler(OnMediaEnded);
            }
        }

        // Initializes the seek slider and volume controls. Called when the media opens.
        private void OnMediaOpened(object sender, RoutedEventArgs e)
        {
            MediaElement mediaElement = (MediaElement)sender;
            mediaElement.IsMuted = muteButton.IsChecked.Value;
            mediaElement.Volume = volumeSlider.Value;
            // Media without a known duration gets a maximum of 0, so the slider cannot select any
            // later position.
            seekSlider.Maximum = mediaElement.NaturalDuration.HasTimeSpan ? mediaElement.NaturalDuration.TimeSpan.TotalSeconds : 0;
            // Mute is only usable when the media has audio.
            muteButton.IsEnabled = mediaElement.HasAudio;
        }

        // Stops the MediaElement when the media ends and resets the slider control
        private void OnMediaEnded(object sender, RoutedEventArgs e)
        {
            MediaElement mediaElement = (MediaElement)sender;
            mediaElement.Stop();
            isPlaying = false;
            playbutton.IsChecked = false;
            // Both buttons end up unchecked, so neither playing nor paused is shown after the end.
            pauseButton.IsChecked = false;
            mediaTimer.Stop();

            // the timer stops updating the position so update it manually
            if (!isSeeking)
            {
                UpdatePosition(0);
            }
        }

        #endregion

        #region Event Handlers

        // invoked when the Play button is clicked by the user.
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            if (MediaElement == null)
            {
                return;
            }
            if (!isPlaying)
            {
                // Play at or past the end restarts from zero.
                if (MediaElement.NaturalDuration.HasTimeSpan && MediaElement.Position >= MediaElement.NaturalDuration.TimeSpan)
                {
                    MediaElement.Position = TimeSpan.Zero;
                }

                MediaElement.Play();
                isPlaying = true;
                mediaTimer.Start();
                RaiseEvent(new RoutedEventArgs(PlayEvent, this)); // notify the consumer of the UserControl
            }

            // These are set even when already playing, so a repeated click leaves the toggle
            // checked.
            playbutton.IsChecked = true;
            pauseButton.IsChecked = false;
        }

        // Invoked when the Pause button is clicked by the user
        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (MediaElement == null)
            {
                return;
            }
            // Pause while not playing rewinds to zero and reports PositionChanged with 0 instead
            // of Pause.
            if (isPlaying)
            {
                MediaElement.Pause();
                isPlaying = false;
                mediaTimer.Stop();
                RaiseEvent(new RoutedPropertyChangedEventArgs<double>(0.0, MediaElement.Position.TotalSeconds, PauseEvent));
            }
            else
            {
                MediaElement.Position = TimeSpan.Zero;
                UpdatePosition(0);
                RaiseEvent(new RoutedPropertyChangedEventArgs<double>(0.0, 0, PositionChangedEvent));
            }

            playbutton.IsChecked = false;
            pauseButton.IsChecked = true;
        }

        // invoked when the seek slider's value property changes
        private void seekSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // UpdatePosition itself writes seekSlider.Value. This guard keeps those writes from
            // re-entering it.
            if (isSeeking)
            {
                UpdatePosition(e.NewValue);
            }
        }

        // invoked when the user starts dragging the seek bar
        private void seekSlider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            isSeeking = true;
        }

        // invoked when the user releases the seek bar
        private void seekSlider_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The value comes from where the mouse is released on the track, so a plain click also
            // jumps there. For example, X = 150 on a 300-pixel track with range 0–120 gives 60
            // seconds. The Slider coerces results outside the range to Minimum or Maximum.
            seekSlider.Value = PixelsToValue(e.GetPosition(seekSlider.TrackControl).X, seekSlider.TrackControl.ActualWidth, seekSlider.Minimum, seekSlider.Maximum);
            // Cleared after the value is written, so the ValueChanged handler still refreshes the
            // label for the release position.
            isSeeking = false;
            if (MediaElement == null)
            {
                return;
            }
            MediaElement.Position = TimeSpan.FromSeconds(seekSlider.Value);
            RaiseEvent(new RoutedPropertyChangedEventArgs<double>(0.0, seekSlider.Value, PositionChangedEvent));
        }

        /// <summary>
        /// Linear mapping that needs a positive width. pixels = width / 4 with range 10–50 gives
        /// 20.
        /// </summary>
        private double PixelsToValue(double pixels, double width, double minValue, double maxValue)
        {
            var range = maxValue - minValue;
            return minValue + range * (pixels / width);
        }

        // fires when the timer interval has been reached. used to update the position of the slider as the media plays
        void mediaTimer_Tick(object sender, EventArgs e)
        {
            if (MediaElement == null)
            {
                return;
            }
            // Ticks during a drag are ignored so the timer does not pull the thumb back.
            if (isPlaying && !isSeeking)
            {
                UpdatePosition(MediaElement.Position.TotalSeconds);
            }
        }

        private void UpdatePosition(double position)
        {
            seekSlider.Value = position;

            // Without a known duration only the slider moves, and the label keeps its previous
            // text.
            if (MediaElement != null && MediaElement.NaturalDuration.HasTimeSpan)
            {
                // The seconds are truncated, and minutes do not roll over into hours. Position
                // 125.7 with total 3661 shows "2:05 / 61:01".
                int totalSeconds = (int)MediaElement.NaturalDuration.TimeSpan.TotalSeconds;
                seekTextBlock.Text = String.Format("{0}:{1:00} / {2}:{3:00}",
                    (int)position / 60, (int)position % 60, totalSeconds / 60, totalSeconds % 60);
            }
        }

        // invoked when the user clicks the Mute button
        private void MuteButton_Click(object sender, RoutedEventArgs e)
        {
            if (MediaElement == null)
            {
                return;
            }

            bool mute = muteButton.IsChecked.Value;
            MediaElement.IsMuted = mute;
            // Muting reports a volume of 0, and unmuting reports the slider value. OldValue is
            // always 0.
            RaiseEvent(new RoutedPropertyChangedEventArgs<double>(0.0, mute ? 0.0 : volumeSlider.Value, VolumeChangedEvent));
        }


        // invoked when the user changes the volume slider
        private void volumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (MediaElement == null)
            {
                return;
            }

            // This runs even while muted: Volume changes and the event reports the slider value
            // while the audio stays muted.
            MediaElement.Volume = e.NewValue;
            RaiseEvent(new RoutedPropertyChangedEventArgs<double>(e.OldValue, e.NewValue, VolumeChangedEvent));
        }

        #endregion
    }
}
