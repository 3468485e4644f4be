using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using Bribelia.Common;

namespace WellaTec
{
    // View model of the main window: status, the assistant, availability and incoming calls.
    public class MainWindowModel : MainBaseWindowModel
    {
        private MainModel model;
        private DashboardWindowModel dashboardModel;
        private string selectedAssistant;
        private RelayCommand hideWindowCommand;
        private RelayCommand showWindowCommand;
        private RelayCommand<bool> respondConferenceCommand;

        public event EventHandler ShowEvent;
        public event EventHandler HideEvent;
        public event EventHandler CloseEvent;
        public event EventHandler CloseChildWindows;
        public event EventHandler<ConfirmationNeededEventArgs> IncomingConference;

        public MainWindowModel(MainModel model) : base(model)
        {
            this.model = model;
            this.model.ConferenceStarted += OnConferenceStarted;
            this.model.ConferenceEnded += OnConferenceEnded;
            Assistants = LoadAssistants();
            SelectedAssistant = Assistants.FirstOrDefault();
        }

        // Full names of the assistants listed in WellaTec.exe.config.
        public List<string> Assistants { get; private set; }

        public string SelectedAssistant
        {
            get { return selectedAssistant; }
            set
            {
                selectedAssistant = value;
                model.AssistantName = value ?? string.Empty;
                OnPropertyChanges();
            }
        }

        // The assistant's availability for calls.
        public bool IsConferenceEnabled
        {
            get { return model.Status == Status.TransmissionStarted && model.IsConferenceEnabled; }
            set
            {
                model.SetConferenceEnabled(value);
                OnPropertyChanges();
            }
        }

        public ICommand HideWindowCommand
        {
            get { return hideWindowCommand ?? (hideWindowCommand = new RelayCommand(param => HideEvent?.Invoke(this, EventArgs.Empty))); }
        }

        public ICommand ShowWindowCommand
        {
            get { return showWindowCommand ?? (showWindowCommand = new RelayCommand(param => ShowEvent?.Invoke(this, EventArgs.Empty))); }
        }

        public ICommand RespondConferenceCommand
        {
            get { return respondConferenceCommand ?? (respondConferenceCommand = new RelayCommand<bool>(OnRespondConference)); }
        }

        public override void Initialize()
        {
            base.Initialize();
            model.Startup();
        }

        protected override void OnStatusChanged(object sender, StatusChangedEventArgs e)
        {
            base.OnStatusChanged(sender, e);
            OnPropertyChanges(nameof(SerialNumber));
            OnPropertyChanges(nameof(IsConferenceEnabled));

            if (e.Status == Status.ShutdownCompleted)
                CloseEvent?.Invoke(this, EventArgs.Empty);
        }

        private void OnRespondConference(bool accept)
        {
            if (accept)
            {
                model.AcceptConference();
                dashboardModel = new DashboardWindowModel(DisplayMode.Conversation, model);
                var window = new DashboardWindow(dashboardModel);
                window.Owner = Application.Current.MainWindow;
                window.Show();
            }
            else
            {
                model.DeclineConference();
            }
            OnPropertyChanges(nameof(IsConferenceEnabled));
        }

        private void OnConferenceStarted(object sender, ConferenceStartedEventArgs e)
        {
            IncomingConference?.Invoke(this, new ConfirmationNeededEventArgs { Caption = e.InitiatorName });
        }

        private void OnConferenceEnded(object sender, EventArgs e)
        {
            if (dashboardModel != null)
                dashboardModel.IsConferenceEnding = true;
            CloseChildWindows?.Invoke(this, EventArgs.Empty);
            if (dashboardModel != null)
            {
                dashboardModel.Dispose();
                dashboardModel = null;
            }
        }

        private static List<string> LoadAssistants()
        {
            var assistants = new List<string>();
            var doc = new XmlDocument();
            doc.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            foreach (XmlElement element in doc.SelectNodes("/configuration/assistantConfiguration/assistants/assistant"))
                assistants.Add(string.Format("{0} {1}", element.GetAttribute("name"), element.GetAttribute("lastname")));
            return assistants;
        }
    }
}
