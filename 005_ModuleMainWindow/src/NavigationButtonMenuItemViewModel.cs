using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// An entry of a navigation button's drop-down menu; picking it runs ClickCommand with the
    /// entry as parameter.
    /// </summary>
    public class NavigationButtonMenuItemViewModel : BaseViewModel
    {
        private string _title;

        public string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        public DelegateCommand<object> ClickCommand { get; set; }

        public override string ToString() => Title;
    }
}
