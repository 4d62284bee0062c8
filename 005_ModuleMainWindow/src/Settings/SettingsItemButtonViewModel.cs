using System;
using Prism.Commands;

namespace ModuleMainWindow.Settings
{
    /// <summary>
    /// A settings row with a button that runs Clicked.
    /// </summary>
    public class SettingsItemButtonViewModel : SettingsItemViewModel
    {
        public SettingsItemButtonViewModel()
        {
            ClickCommand = new DelegateCommand(() => Clicked?.Invoke(), () => IsEnabled);
        }

        public string Title { get; set; }

        public string Description { get; set; }

        public Action Clicked { get; set; }

        public DelegateCommand ClickCommand { get; }
    }
}
