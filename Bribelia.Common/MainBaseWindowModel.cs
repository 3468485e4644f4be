using System;
using System.Windows.Input;

namespace Bribelia.Common
{
 // Provides an abstraction over the base class for main windows
 // inside the client application and node software.
 public class MainBaseWindowModel : BaseViewModel
 {
  // Main model component of this instance.
  protected MainBaseModel mainModel;

  // Serial number of the device.
  public string SerialNumber
  {
   get { return mainModel.SerialNumber; }
  }

  // Create a new instance of this class using the specified main model.
  public MainBaseWindowModel(MainBaseModel model)
  {
   mainModel = model;

   // Model status changes are re-raised with this window model as the sender.
   mainModel.StatusChanged += OnStatusChanged;
  }

  // Occurs when this instance transitions to a new status.
  public event EventHandler<StatusChangedEventArgs> StatusChanged;

  // Occurs when the status of this instance is changed.
  protected virtual void OnStatusChanged(
   object sender, StatusChangedEventArgs e)
  {
   // Notify subscribers.
   if (StatusChanged != null)
    StatusChanged(this, e);
  }

  // Bound to the startup button.
  RelayCommand startupCommand;
  public ICommand StartupCommand
  {
   get
   {
    // The command is created on first access and cached, so every binding gets the same instance.
    return startupCommand ?? (startupCommand = new RelayCommand(
     param => OnStartupCommand(param),
     param => CanStartupCommand(param)));
   }
  }

  // Bound to the shutdown button.
  RelayCommand shutdownCommand;
  public ICommand ShutdownCommand
  {
   get
   {
    return shutdownCommand ?? (shutdownCommand = new RelayCommand(
     param => OnShutdownCommand(param),
     param => CanShutdownCommand(param)));
   }
  }

  // Called when the startup command is invoked.
  protected virtual void OnStartupCommand(object param)
  {
   mainModel.Startup();
  }

  // Called to validate the startup command.
  protected virtual bool CanStartupCommand(object param)
  {
   // Startup is always enabled.
   return true;
  }

  // Called when the shutdown command is invoked.
  protected virtual void OnShutdownCommand(object param)
  {
   // Repeated invocations are ignored by the model once shutdown has begun.
   mainModel.Shutdown();
  }

  // Called to validate the shutdown command.
  protected virtual bool CanShutdownCommand(object param)
  {
   // Allow shutting down from any active state.
   return mainModel.Status != Status.ShutdownCompleted;
  }
 }
}
