/*
 * Provides the finish command of the settings header, which closes the owning settings window view
 * model if it is still alive.
 */
using System;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Settings
{
    public class SettingsViewHeaderViewModel : BaseViewModel
    {
        /// <summary>
        /// Held weakly so the header does not keep the window view model alive. Once that view
        /// model is collected, finishing does nothing.
        /// </summary>
        private WeakReference<SettingsWindowViewModel> _weakWindowViewModel;

        public SettingsViewHeaderViewModel(SettingsWindowViewModel windowViewModel)
        {
            _weakWindowViewModel = new WeakReference<SettingsWindowViewModel>(windowViewModel);

            // instantiate commands
            FinishSettingsCommand = new DelegateCommand(OnFinishSettings, CanExecuteFinishSettings);
        }

        public DelegateCommand FinishSettingsCommand { get; }

        #region Commands

        private void OnFinishSettings()
        {
            if (_weakWindowViewModel.TryGetTarget(out SettingsWindowViewModel settingsWindowViewModel))
            {
                settingsWindowViewModel.Close();
            }
        }

        private bool CanExecuteFinishSettings()
        {
            return true;
        }

        #endregion Commands
    }
}
