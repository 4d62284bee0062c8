using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// A choice of how an activity button sets the return time, with its display title.
    /// </summary>
    public class ReturnTimeTypeViewModel : BaseViewModel
    {
        public ReturnTimeTypeViewModel(ReturnTimeType returnTimeType, string title)
        {
            ReturnTimeType = returnTimeType;
            Title = title;
        }

        public ReturnTimeType ReturnTimeType { get; }

        public string Title { get; }

        public override string ToString() => Title;
    }
}
