/*
 * Wraps two delegates as a WPF command: CanExecute and Execute pass the parameter straight to
 * them. WPF re-checks whether the command is enabled on CommandManager's global requery, which
 * OnCanExecuteChanged can force.
 */
using System;
using System.Windows.Input;

namespace Elsavex.NativeHost.InstallUtility;

public class RelayCommand : ICommand
{
    private Predicate<object> _canExecute;

    private Action<object> _execute;

    /// <summary>
    /// Handlers join the global RequerySuggested event rather than a list kept by this command.
    /// </summary>
    public event EventHandler CanExecuteChanged
    {
        add { CommandManager.RequerySuggested += value; }
        remove { CommandManager.RequerySuggested -= value; }
    }

    public RelayCommand(
        Predicate<object> canExecute, Action<object> execute)
    {
        _canExecute = canExecute;
        _execute = execute;
    }

    public void OnCanExecuteChanged()
    {
        CommandManager.InvalidateRequerySuggested();
    }

    public bool CanExecute(object param)
    {
        return _canExecute(param);
    }

    public void Execute(object param)
    {
        _execute(param);
    }
}
