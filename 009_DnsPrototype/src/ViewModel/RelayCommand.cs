/*
 * Wraps a pair of delegates as a WPF ICommand whose availability is re-evaluated whenever
 * CommandManager suggests a requery.
 */
using System.Windows.Input;
namespace DnsPrototype.ViewModel
{
    internal class RelayCommand : ICommand
    {
        private Predicate<object> _canExecute;

		private Action<object> _execute;

		/// <summary>
		/// Handlers go to CommandManager.RequerySuggested rather than being stored here, so WPF
		/// asks CanExecute again after input events or after OnCanExecuteChanged.
		/// </summary>
		public event EventHandler? CanExecuteChanged
		{
			add { CommandManager.RequerySuggested += value; }
			remove { CommandManager.RequerySuggested -= value; }
		}

		public RelayCommand(Predicate<object> canExecute, Action<object> execute)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public bool CanExecute(object param)
        {
            return _canExecute(param);
        }

        public void Execute(object param)
        {
            _execute(param);
        }

        public void OnCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
