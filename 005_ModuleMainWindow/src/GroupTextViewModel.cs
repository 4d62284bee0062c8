using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// A "title: value" row of a group's information list.
    /// </summary>
    public class GroupTextViewModel : BaseViewModel
    {
        private string _value;

        public GroupTextViewModel(string title)
        {
            Title = title;
        }

        public string Title { get; }

        public string Value
        {
            get => _value;
            set => Set(ref _value, value);
        }
    }

    /// <summary>
    /// A sub heading between the rows of an information list.
    /// </summary>
    public class GroupSubheaderViewModel : BaseViewModel
    {
        public GroupSubheaderViewModel(string title)
        {
            Title = title;
        }

        public string Title { get; }
    }
}
