/*
 * Code-behind for the main WPF window, which uses its MainWindowModel as DataContext and carries
 * out the model's requests to show, hide or close itself and to close its owned windows. Window
 * events go the other way: loading initializes the model, minimizing runs HideWindowCommand, and
 * closing becomes ShutdownCommand while the model is initialized. An incoming conference opens a
 * non-modal call window; accepting or declining closes that window and sends the answer through
 * RespondConferenceCommand.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace WellaTec
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow(MainWindowModel viewModel)
        {
            InitializeComponent();

            ViewModel = viewModel;

            viewModel.ShowEvent += new EventHandler(OnShowEvent);
            viewModel.HideEvent += new EventHandler(OnHideEvent);
            viewModel.CloseEvent += new EventHandler(OnCloseEvent);
            viewModel.CloseChildWindows += new EventHandler(OnCloseChildWindows);
            viewModel.IncomingConference += new EventHandler<ConfirmationNeededEventArgs>(OnIncomingConference);
            viewModel.StatusChanged += new EventHandler<Bribelia.Common.StatusChangedEventArgs>(OnStatusChanged);
        }

        private void OnStatusChanged(object sender, Bribelia.Common.StatusChangedEventArgs e)
        {
            // The status value is shown through its ToString text, with the reason in a separate
            // field.
            informationView.StatusText = e.Status.ToString();
            informationView.ReasonText = e.Reason;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.Initialize();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // While the model is initialized and able to shut down, the close is cancelled and
            // handed to ShutdownCommand; otherwise the model is disposed and the window closes.
            if(ViewModel.Initialized && ViewModel.ShutdownCommand.CanExecute(null))
            {
                ViewModel.ShutdownCommand.Execute(null);
                e.Cancel = true;
            }
            else
            {
                ViewModel.Dispose();
                base.OnClosing(e);
            }
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            // Minimizing is turned into a hide request to the model.
            if(WindowState == WindowState.Minimized)
            {
                if(ViewModel.HideWindowCommand.CanExecute(null))
                {
                    ViewModel.HideWindowCommand.Execute(null);
                }
            }
        }

        public MainWindowModel ViewModel
        {
            get { return (MainWindowModel)this.DataContext; }
            set { this.DataContext = value; }
        }

        private void OnShowEvent(object sender, EventArgs e)
        {
            Show();
            // Showing also restores a minimized or maximized window to its normal state.
            if(WindowState != WindowState.Normal)
            {
               WindowState = WindowState.Normal; 
            }
        }

        private void OnHideEvent(object sender, EventArgs e)
        {
            Hide();
        }

        private void OnCloseEvent(object sender, EventArgs e)
        {
            Close();
        }

        private void OnCloseChildWindows(object sender, EventArgs e)
        {
            // Closing an owned window removes it from OwnedWindows, so the loop keeps closing
            // index 0 until the collection is empty.
            while(OwnedWindows.Count > 0)
            {
                OwnedWindows[0].Close();
            }
        }

        private void OnIncomingConference(object sender, ConfirmationNeededEventArgs e)
        {
            // Dispatcher.Invoke creates and shows the call window synchronously on this window's
            // UI thread, whatever thread raised the event.
            this.Dispatcher.Invoke((Action)delegate()
            {
                var window = new CallWindow(e.Caption);
                window.Owner = this;
                window.Accept += new EventHandler(OnAcceptConference);
                window.Decline += new EventHandler(OnDeclineConference);

                window.Show();
            });
        }

        private void OnAcceptConference(object sender, EventArgs e)
        {
            // The call window is closed before the answer is sent; true accepts the conference and
            // false declines it.
            var window = (Window)sender;
            window.Close();
            if(ViewModel.RespondConferenceCommand.CanExecute(true))
            {
                ViewModel.RespondConferenceCommand.Execute(true);
            }
        }

        private void OnDeclineConference(object sender, EventArgs e)
        {
            var window = (Window)sender;
            window.Close();
            if(ViewModel.RespondConferenceCommand.CanExecute(false))
            {
                ViewModel.RespondConferenceCommand.Execute(false);
            }
        }
    }
}
