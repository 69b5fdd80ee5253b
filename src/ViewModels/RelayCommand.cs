using System;
using System.Windows.Input;

namespace Cyvanix.Client.Win.ViewModels
{
	/// <summary>
	/// A command that runs an action; it is always executable.
	/// </summary>
	public class RelayCommand : RelayCommand<object>
	{
		public RelayCommand(Action action)
			: base(parameter => action())
		{
			action.NotNull("action");
		}
	}

	/// <summary>
	/// A command that runs an action with the command parameter; it is always executable.
	/// </summary>
	public class RelayCommand<T> : ICommand
	{
		private readonly Action<T> _action;

		public RelayCommand(Action<T> action)
		{
			_action = action.NotNull("action");
		}

		public event EventHandler CanExecuteChanged
		{
			add { }
			remove { }
		}

		public bool CanExecute(object parameter)
		{
			return true;
		}

		public void Execute(object parameter)
		{
			_action((T)parameter);
		}
	}
}
