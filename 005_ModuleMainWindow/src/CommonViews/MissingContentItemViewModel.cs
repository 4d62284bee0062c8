using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CommonViews
{
    /// <summary>
    /// The placeholder row a list shows while it has no items, with the text that says so.
    /// </summary>
    public class MissingContentItemViewModel : BaseViewModel
    {
        private string _title;

        public MissingContentItemViewModel(string title)
        {
            _title = title;
        }

        public string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }
    }
}
