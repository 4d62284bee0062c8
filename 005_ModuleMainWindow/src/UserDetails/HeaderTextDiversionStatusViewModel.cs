/*
 * Holds the title of a diversion status header line. A new title is stored and announced only when
 * it differs from the current one under a case-insensitive comparison.
 */
using ModuleMainWindow.CommonViews;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    public class HeaderTextDiversionStatusViewModel : BaseViewModel
    {
        private string _title;

        public HeaderTextDiversionStatusViewModel(string title)
        {
            this.Title = title;
        }
        public string Title
        {
            get => _title;
            set
            {
                bool changed = false;

                // For example, changing "On" to "on" is ignored and the displayed casing stays
                // "On".
                if (!string.Equals(this._title, value, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    changed = true;
                    this._title = value;
                }

                if (changed)
                    OnPropertyChanged(nameof(Title));
            }
        }

    }
}
