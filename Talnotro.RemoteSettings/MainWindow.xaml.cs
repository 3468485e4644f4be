using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Bribelia.Common;

namespace Talnotro.RemoteSettings
{
  public partial class MainWindow : Window
  {
    public MainWindow(MainWindowModel viewModel)
    {
      InitializeComponent();

      // event binding
      viewModel.CloseEvent += new EventHandler(this.OnCloseEvent);
      viewModel.LoadSettingsFailed += new EventHandler(this.OnLoadSettingsFailed);
      viewModel.SaveSettingsSucceed += new EventHandler(this.OnSaveSettingsSucceed);
      viewModel.SaveSettingsFailed += new EventHandler(this.OnSaveSettingsFailed);

      this.ViewModel = viewModel;
    }

    public MainWindowModel ViewModel
    {
      get { return DataContext as MainWindowModel; }
      set { DataContext = value; }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      this.ViewModel.Initialize();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
      this.ViewModel.Dispose();
      base.OnClosing(e);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    private void OnCloseEvent(object sender, EventArgs e)
    {
      this.Close();
    }

    private void OnLoadSettingsFailed(object sender, EventArgs e)
    {
      MessageBox.Show(this, I18n.MainWindow.LoadingSettingsFailed, I18n.MainWindow.LoadingFailed, MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private void OnSaveSettingsSucceed(object sender, EventArgs e)
    {
      MessageBox.Show(this, I18n.MainWindow.SavingSettingsSucceed, I18n.MainWindow.SavingSucceed, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void OnSaveSettingsFailed(object sender, EventArgs e)
    {
      MessageBox.Show(this, I18n.MainWindow.SavingSettingsFailed, I18n.MainWindow.SavingFailed, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
  }

  public class MainWindowModel : BaseViewModel
  {
    #region events

    public EventHandler CloseEvent;
    public EventHandler LoadSettingsFailed;
    public EventHandler SaveSettingsFailed;
    public EventHandler SaveSettingsSucceed;

    #endregion events

    #region private data

    private MainModel model;

    private RemoteSettings settings;

    private List<String> connectedCameras;

    private String assistantName;

    private String assistantLastname;

    private BindingList<Assistant> assistants;

    private Assistant selectedAssistant;

    private Boolean isEditAssistant;

    #endregion private data

    public MainWindowModel(MainModel model)
    {
      this.model = model;
    }

    public override void Initialize()
    {
      base.Initialize();

      this.ConnectedCameras = this.model.GetConnectedCameras();

      RemoteSettings settings = this.model.LoadSettings();
      if (settings != null)
      {
        this.Settings = settings;
        this.Assistants = new BindingList<Assistant>(settings.Assistants);
      }
      else
      {
        if (this.LoadSettingsFailed != null)
        {
          this.LoadSettingsFailed(this, EventArgs.Empty);
        }

        // cannot continue with invalid configuration
        if (this.CloseEvent != null)
        {
          this.CloseEvent(this, EventArgs.Empty);
        }
      }
    }

    #region properties

    public RemoteSettings Settings
    {
      get { return this.settings; }
      set { this.settings = value; this.OnPropertyChanges(); }
    }

    public List<String> ConnectedCameras
    {
      get { return this.connectedCameras; }
      set { this.connectedCameras = value; this.OnPropertyChanges(); }
    }

    public String AssistantName
    {
      get { return this.assistantName; }
      set { this.assistantName = value; this.OnPropertyChanges(); }
    }

    public String AssistantLastname
    {
      get { return this.assistantLastname; }
      set { this.assistantLastname = value; this.OnPropertyChanges(); }
    }

    public BindingList<Assistant> Assistants
    {
      get { return this.assistants; }
      set { this.assistants = value; this.OnPropertyChanges(); }
    }

    public Assistant SelectedAssistant
    {
      get { return this.selectedAssistant; }
      set { this.selectedAssistant = value; this.OnPropertyChanges(); }
    }

    public Boolean IsEditAssistant
    {
      get { return this.isEditAssistant; }
      set { this.isEditAssistant = value; this.OnPropertyChanges(); }
    }
    #endregion properties

    #region commands

    private RelayCommand saveCommand;
    public System.Windows.Input.ICommand SaveCommand
    {
      get
      {
        if (this.saveCommand == null)
        {
          this.saveCommand = new RelayCommand((param) =>
          {
            this.OnSaveCommand();
          }, (param) =>
          {
            return true;
          });
        }
        return this.saveCommand;
      }
    }

    private RelayCommand addEditAssistantCommand;
    public System.Windows.Input.ICommand AddEditAssistantCommand
    {
      get
      {
        if (this.addEditAssistantCommand == null)
        {
          this.addEditAssistantCommand = new RelayCommand((param) =>
          {
            this.OnAddEditAssistantCommand();
          }, (param) =>
          {
            return true;
          });
        }
        return this.addEditAssistantCommand;
      }
    }
 
    private RelayCommand startEditAssistantCommand;
    public System.Windows.Input.ICommand StartEditAssistantCommand
    {
      get
      {
        if (this.startEditAssistantCommand == null)
        {
          this.startEditAssistantCommand = new RelayCommand((param) =>
          {
            this.AssistantName = this.SelectedAssistant.Name;
            this.AssistantLastname = this.SelectedAssistant.Lastname;
            this.IsEditAssistant = true;
          }, (param) =>
          {
            return !this.isEditAssistant && this.selectedAssistant != null;
          });
        }
        return this.startEditAssistantCommand;
      }
    }

    private RelayCommand cancelEditAssistantCommand;
    public System.Windows.Input.ICommand CancelEditAssistantCommand
    {
      get
      {
        if (this.cancelEditAssistantCommand == null)
        {
          this.cancelEditAssistantCommand = new RelayCommand((param) =>
          {
            this.AssistantName = String.Empty;
            this.AssistantLastname = String.Empty;
            this.IsEditAssistant = false;
          }, (param) =>
          {
            // can cancel edit even empty fields
            return true;
          });
        }
        return this.cancelEditAssistantCommand;
      }
    }

    private RelayCommand deleteAssistantCommand;
    public System.Windows.Input.ICommand DeleteAssistantCommand
    {
      get
      {
        if (this.deleteAssistantCommand == null)
        {
          this.deleteAssistantCommand = new RelayCommand((param) =>
          {
            this.OnDeleteAssistantCommand();
          }, (param) =>
          {
            return this.selectedAssistant != null;
          });
        }
        return this.deleteAssistantCommand;
      }
    }
 
    #endregion commands

    #region command handlers

    private void OnSaveCommand()
    {
      this.Settings.Assistants = this.assistants.ToList();

      if (this.model.SaveSettings(this.settings))
      {
        if (this.SaveSettingsSucceed != null)
        {
          this.SaveSettingsSucceed(this, EventArgs.Empty);
        }
      }
      else
      {
        if (this.SaveSettingsFailed != null)
        {
          this.SaveSettingsFailed(this, EventArgs.Empty);
        }
      }

      if (this.CloseEvent != null)
      {
        this.CloseEvent(this, EventArgs.Empty);
      }
    }

    private void OnAddEditAssistantCommand()
    {
      if (String.IsNullOrWhiteSpace(this.assistantName) || String.IsNullOrWhiteSpace(this.assistantLastname))
      {
        return;
      }

      if (this.isEditAssistant)
      {
        Int32 index = this.assistants.IndexOf(this.selectedAssistant);
        if (index >= 0)
        {
          this.Assistants[index].Name = this.assistantName;
          this.Assistants[index].Lastname = this.assistantLastname;
          this.Assistants.ResetItem(index);
          this.SelectedAssistant = null;
        }
      }
      else
      {
        Assistant assistant = new Assistant();
        assistant.Id = this.assistants.Count + 1;
        assistant.Name = this.assistantName;
        assistant.Lastname = this.assistantLastname;
        this.Assistants.Add(assistant);
      }

      this.AssistantName = String.Empty;
      this.AssistantLastname = String.Empty;
      this.IsEditAssistant = false;
    }

    private void OnDeleteAssistantCommand()
    {
      this.Assistants.Remove(this.selectedAssistant);

      // repair ids
      for (Int32 i = 0; i < this.assistants.Count; i++)
      {
        this.Assistants[i].Id = i + 1;
      }

      if (this.isEditAssistant)
      {
        this.AssistantName = String.Empty;
        this.AssistantLastname = String.Empty;
        this.IsEditAssistant = false;
      }
    }

    #endregion command handlers
  }
}
