/*
 * Holds the title of an availability header line. A change notification is raised only when the
 * new title differs from the stored one other than in letter case.
 */
using ModuleMainWindow.CommonViews;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    public class HeaderTextAvailabilityViewModel : BaseViewModel
    {
        private string _title;

        public HeaderTextAvailabilityViewModel(string title)
        {
            this.Title = title;
        }
        public string Title
        {
            get => _title;
            set
            {
                bool changed = false;

                // Comparing "Away" with "AWAY" counts as equal, so the stored text keeps its old
                // casing.
                if ( !string.Equals( this._title, value, System.StringComparison.InvariantCultureIgnoreCase ) )
                {
                    changed = true;
                    this._title = value;
                }

                if ( changed )
                    OnPropertyChanged( nameof( Title ) );
            }
        }

    }
}
