/*
 * Wraps two delegates as a WPF command, and CanExecute and Execute pass the parameter to them
 * unchanged. CanExecuteChanged subscribers are attached to CommandManager.RequerySuggested, so
 * enabled states are rechecked whenever WPF requeries or OnCanExecuteChanged invalidates all
 * commands at once.
 */
using System.Windows.Input;

namespace Torvabex.DNS.Service.TestClient.VM
{
    public class RelayCommand : ICommand
    {
        #region Private Members

        private Predicate<object> _canExecute;
        private Action<object> _execute;

        #endregion

        #region Constructor

        public RelayCommand(Predicate<object> canExecute, Action<object> execute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        #endregion

        #region ICommand Members

        public void OnCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object param)
        {
            return _canExecute(param);
        }

        public void Execute(object param)
        {
            _execute(param);
        }

        #endregion
    }
}
