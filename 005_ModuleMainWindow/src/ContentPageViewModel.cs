using System;
using Prism.Commands;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Base of the pages shown in the content region: follows activation by the content view model
    /// and logs through the page's writer.
    /// </summary>
    public abstract class ContentPageViewModel : BaseViewModel, IContentPageViewModel
    {
        protected ContentPageViewModel(LogWriter log)
        {
            Log = log ?? throw new ArgumentNullException(nameof(log));
            SelectFirstItemCommand = new DelegateCommand<object>(o => SelectFirstItem());
        }

        protected LogWriter Log { get; }

        /// <summary>
        /// Pages with a list select their first entry; others have nothing to select.
        /// </summary>
        public virtual void SelectFirstItem()
        {
        }

        public DelegateCommand<object> SelectFirstItemCommand { get; }
    }
}
