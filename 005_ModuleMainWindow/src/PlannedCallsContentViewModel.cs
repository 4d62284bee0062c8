using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// The planned calls page: the list of planned calls, loaded each time the page is shown.
    /// </summary>
    public class PlannedCallsContentViewModel : ContentPageViewModel, IPlannedCallsContentViewModel
    {
        public PlannedCallsContentViewModel()
            : base(Platform.Current.GetLogWriter("Ui")["PlannedCallsContentVM"])
        {
            PlannedCallsList = new PlannedCallsContentListViewModel();
        }

        public PlannedCallsContentListViewModel PlannedCallsList { get; }

        protected override void OnActivated()
        {
            // Forwarding activation lets the list load each time the page is shown.
            PlannedCallsList.Activated();
        }

        protected override void OnDeactivated()
        {
            PlannedCallsList.Deactivated();
        }

        public override void SelectFirstItem()
        {
            // With no planned calls the selection becomes null.
            PlannedCallsList.SelectedItem = PlannedCallsList.PlannedCalls.FirstOrDefault();
        }

        protected override void Dispose(bool disposing)
        {
            // The list is owned by this page and is disposed with it.
            if (disposing)
                PlannedCallsList.Dispose();

            base.Dispose(disposing);
        }
    }
}
