using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Bribelia.Common
{
 // Main base model running the periodic communication with the server.
 public class MainBaseModel
 {
  // Update period of the background task.
  public static TimeSpan UpdatePeriod
  {
   get { return Properties.Settings.Default.UpdatePeriod; }
  }

  // Cancellation token used for cancelling the background task.
  protected CancellationTokenSource cancellation =
   new CancellationTokenSource();

  // List of background tasks started.
  protected List<Task> tasks = new List<Task>();

  // Status of this instance.
  protected Status status;

  // Reveals the status of this instance.
  public virtual Status Status
  {
   get { return status; }
  }

  // Command manager controlling all the communication with the server.
  protected CommandManager commandManager;

  // Reveals the serial number of the device.
  public virtual string SerialNumber
  {
   get { return commandManager.SerialNumber; }
  }

  // Initialize this instance.
  public void Startup()
  {
   // The status is set before OnStartup, so subscribers see StartingUp before the background task
   // reports anything.
   ChangeStatus(Status.StartingUp);
   OnStartup();
  }

  // Terminate this instance.
  public void Shutdown()
  {
   // Calls after shutdown has begun are ignored, so cancellation and the wait run only once.
   if (status != Status.ShuttingDown &&
    status != Status.ShutdownCompleted)
   {
    ChangeStatus(Status.ShuttingDown);
    OnShutdown();
   }
  }

  // Start executing this instance.
  protected virtual void OnStartup()
  {
   // When not configured, no task is started and shutdown completes as soon as WhenAll over the
   // empty list finishes.
   if (CommandManager.IsConfigured)
   {
    commandManager = new CommandManager();

    StartBackgroundTask(BackgroundTask);
   }
  }

  // Interrupt execution of this instance.
  protected virtual void OnShutdown()
  {
   cancellation.Cancel();

   // Waits at most 10 seconds for the tasks; ShutdownCompleted is raised either way.
   Task timeout = Task.Delay(TimeSpan.FromSeconds(10));

   // FromCurrentSynchronizationContext needs a current context, so the continuation and its status
   // event run on the calling thread's context.
   Task.WhenAny(Task.WhenAll(tasks), timeout)
    .ContinueWith(t =>
    {
     if (t.Result == timeout)
     {
      Log.Write(Severity.Warning, "Shutdown timed out.");
     }
     else if (t.Result.IsFaulted)
     {
      foreach (Exception ex in t.Result.Exception.InnerExceptions)
      {
       Log.Write(Severity.Warning, "Shutdown error: {0}", ex);
      }
     }

     ChangeStatus(Status.ShutdownCompleted);
    },
    TaskScheduler.FromCurrentSynchronizationContext());
  }

  // Start a background task defined by the specified function.
  protected void StartBackgroundTask(
   Func<CancellationToken, Task> function)
  {
   // The function starts at once; its task is kept so OnShutdown can wait for it.
   tasks.Add(function(cancellation.Token));
  }

  // Background task that does periodic operations.
  protected async Task BackgroundTask(CancellationToken cancellationToken)
  {
   // Start things with a small delay.
   await Task.Delay(TimeSpan.FromMilliseconds(100));

   // Each pass registers if needed, authenticates if needed, runs the periodic update, then waits
   // UpdatePeriod.
   do
   {
    bool shouldRetry = false;

    try
    {
     // Register the device if it is not known to the server yet.
     if (!commandManager.IsRegistered)
     {
      await commandManager.RegisterDeviceAsync(cancellationToken);
      Log.Write(Severity.Information, "Device registered: {0}.",
       commandManager.SerialNumber);

      // Update state to be able to display an appropriate status
      // message.
      ChangeStatus(Status.UnauthorizedAccess,
       "Device is not added to the system.");

      // A newly registered device is not yet added, so its files are cleaned up and the loop waits
      // before trying to authenticate.
      await FileManager.CleanUpAllFilesAsync(cancellationToken);

      // Suspend execution until a constant retry period elapses.
      await Task.Delay(UpdatePeriod, cancellationToken);
     }

     // Authenticate the device if there is no active session.
     if (!commandManager.IsAuthenticated)
     {
      await commandManager.AuthenticateDeviceAsync(cancellationToken);
      Log.Write(Severity.Information, "Device authenticated: {0}.",
       commandManager.SerialNumber);
     }

     await OnPeriodicUpdateAsync(cancellationToken);

     // Update status on success.
     ChangeStatus(Status.Connected);
    }
    catch (OperationCanceledException)
    {
     // On cancellation the loop exits without the trailing delay.
     break;
    }
    catch (SessionExpiredException)
    {
     Log.Write(Severity.Warning, "Session expired.");

     OnSessionExpired();
     // continue skips the delay, so authentication is tried again at once.
     continue;
    }
    catch (LoginErrorException ex)
    {
     Log.Write(Severity.Warning, "Unauthorized access: {0}", ex.Message);

     ChangeStatus(Status.UnauthorizedAccess, ex.Message);

     if (ex.UnknownDevice)
      shouldRetry = true;
    }
    catch (HttpRequestException ex)
    {
     Log.Write(ex);

     ChangeStatus(Status.ConnectionFailed, ex.Message);
    }
    catch (UnexpectedErrorException ex)
    {
     Log.Write(ex);

     ChangeStatus(Status.UnexpectedError, ex.Message);
     // Only this exception ends the loop for good; the other failures retry after the delay.
     break;
    }
    catch (Exception ex)
    {
     Log.Write(ex);

     ChangeStatus(Status.UnexpectedError,
      string.Format("An unhandled {0} has occurred.",
      ex.GetType().Name));
    }

    try
    {
     if (shouldRetry)
     {
      // Clean up files before the next attempt.
      await FileManager.CleanUpAllFilesAsync(cancellationToken);
     }

     // Suspend execution until a constant retry period elapses.
     await Task.Delay(UpdatePeriod, cancellationToken);
    }
    catch (OperationCanceledException)
    {
     break;
    }
   }
   while (true);

   // The loop usually ends because the token was cancelled, so logout gets CancellationToken.None
   // to let it finish.
   if (commandManager.IsAuthenticated)
   {
    await commandManager.LogoutAsync(CancellationToken.None);
    Log.Write(Severity.Information, "Session closed.");
   }
  }

  /// <summary>
  /// Per-pass hook for derived models; the base only checks the session.
  /// </summary>
  protected virtual Task OnPeriodicUpdateAsync(
   CancellationToken cancellationToken)
  {
   return commandManager.CheckSessionAsync(cancellationToken);
  }

  // Occurs when this instance transitions to a new status.
  public event EventHandler<StatusChangedEventArgs> StatusChanged;

  // Change the status of this instance and fire an event.
  protected virtual void ChangeStatus(
   Status status,
   string reason = null)
  {
   this.status = status;
   OnStatusChanged(status, reason);
  }

  // Change the status of this instance and fire an event.
  protected virtual void OnStatusChanged(Status status, string reason)
  {
   if (StatusChanged != null)
    StatusChanged(this, new StatusChangedEventArgs(status, reason));
  }

  /// <summary>
  /// The next pass authenticates again only if IsAuthenticated is false after this call.
  /// </summary>
  protected virtual void OnSessionExpired()
  {
   commandManager.ResetSession();
  }
 }
}
