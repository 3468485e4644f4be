using System;
using System.Windows.Input;

namespace Bribelia.Common
{
 // Command with a configurable parameter type.
 public class RelayCommand<T> : ICommand
 {
  readonly Action<T> execute;
  readonly Predicate<T> canExecute;

  public RelayCommand(Action<T> execute)
   : this(execute, null)
  {
  }

  public RelayCommand(Action<T> execute, Predicate<T> canExecute)
  {
   // execute is required; canExecute may be null.
   if (execute == null)
    throw new ArgumentNullException("execute");

   this.execute = execute;
   this.canExecute = canExecute;
  }

  public bool CanExecute(T parameter)
  {
   // A null predicate means the command can always run.
   return canExecute == null || canExecute(parameter);
  }

  public void Execute(T parameter)
  {
   execute(parameter);
  }

  #region ICommand Members

  bool ICommand.CanExecute(object parameter)
  {
   // The cast throws for a parameter of another type, and for null when T is a non-nullable value
   // type.
   return CanExecute((T)parameter);
  }

  event EventHandler ICommand.CanExecuteChanged
  {
   // Listeners are attached to WPF's RequerySuggested, so re-evaluation follows WPF's own requery
   // triggers.
   add { System.Windows.Input.CommandManager.RequerySuggested += value; }
   remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
  }

  void ICommand.Execute(object parameter)
  {
   Execute((T)parameter);
  }

  #endregion
 }

 // An untyped command whose sole purpose is to relay its functionality
 // to other objects by invoking delegates. The default return value
 // for the CanExecute method is "true".
 public class RelayCommand : RelayCommand<object>
 {
  public RelayCommand(Action<object> execute)
   : base(execute)
  {
  }

  public RelayCommand(Action<object> execute, Predicate<object> canExecute)
   : base(execute, canExecute)
  {
  }
 }
}
