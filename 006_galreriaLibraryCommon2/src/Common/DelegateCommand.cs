/*
 * Adapts a pair of delegates to WPF's ICommand; the execute action is required and the predicate
 * optional.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace Zenlelio.DortaRa.InvoluteNX.Common
{
  public class DelegateCommand : ICommand
  {
    private readonly Action<object> _ExecuteMethod;
    private readonly Predicate<object> _CanExecuteMethod;

    public DelegateCommand(Action<object> AExecuteMethod, Predicate<object> ACanExecuteMethod = null)
    {
      _ExecuteMethod = AExecuteMethod ?? throw new ArgumentNullException(nameof(AExecuteMethod));
      _CanExecuteMethod = ACanExecuteMethod; // may be null
    }

    [DebuggerStepThrough]
    public bool CanExecute(object parameter)
    {
      // Without a predicate the command is always enabled.
      return _CanExecuteMethod == null || _CanExecuteMethod(parameter);
    }

    /// <summary>
    /// Handlers are attached to CommandManager.RequerySuggested, so WPF decides when CanExecute is
    /// re-queried and nothing here raises the event directly.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
      add { CommandManager.RequerySuggested += value; }
      remove { CommandManager.RequerySuggested -= value; }
    }

    public void Execute(object parameter)
    {
      // Runs the action without consulting CanExecute.
      _ExecuteMethod(parameter);
    }
  }
}
