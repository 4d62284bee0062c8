/*
 * Command that clears presence through the systray menu model. It can execute only while a model
 * is set, and Execute checks that again before calling ClearPresence. CanExecuteChanged is raised
 * only when the cached result flips.
 */
using System;
using System.Windows.Input;

using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui
{
	public class SystrayClearPresenceCommand : ICommand
	{
		private ISystrayMenuModel _systrayMenuModel;
		private bool _canExecuteButton;

		private ISystrayMenuModel SystrayMenuModel
		{
			set
			{
				if (_systrayMenuModel != value)
				{
					_systrayMenuModel = value;
					// Recomputes availability so that a change of model can raise
					// CanExecuteChanged. In the constructor no handler can be attached yet.
					CanExecuteButton = CanExecute(null);
				}
			}
		}

		private bool CanExecuteButton
		{
			set
			{
				if (_canExecuteButton != value)
				{
					_canExecuteButton = value;
					CanExecuteChanged?.Invoke(this, EventArgs.Empty);
				}
			}
		}

		public SystrayClearPresenceCommand(ISystrayMenuModel systrayMenuModel)
		{
			SystrayMenuModel = systrayMenuModel;
		}

		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter)
		{
			return _systrayMenuModel != null;
		}

		public void Execute(object parameter)
		{
			if (CanExecute(parameter))
			{
				_systrayMenuModel.ClearPresence();
			}
		}
	}
}
