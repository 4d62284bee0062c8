using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    /// <summary>
    /// The presence tiles of the details header: the fixed device's presence and line state, and
    /// the Teams status (hidden until the user has one).
    /// </summary>
    public class DetailsPresenceViewModel : BaseViewModel
    {
        public DetailsPresenceItemViewModel FixedDevicePresence { get; } = new DetailsPresenceItemViewModel();

        public DetailsPresenceItemViewModel FixedDeviceLinestate { get; } = new DetailsPresenceItemViewModel();

        public DetailsPresenceItemViewModel TeamsStatus { get; } = new DetailsPresenceItemViewModel { IsVisible = false };
    }

    /// <summary>
    /// One presence tile: glyph on a coloured background, with a title and an optional subtitle.
    /// </summary>
    public class DetailsPresenceItemViewModel : BaseViewModel
    {
        private string _glyph;
        private Brush _background;
        private string _title;
        private string _subtitle;

        public string Glyph
        {
            get => _glyph;
            set => Set(ref _glyph, value);
        }

        public Brush Background
        {
            get => _background;
            set => Set(ref _background, value);
        }

        public string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        public string Subtitle
        {
            get => _subtitle;
            set
            {
                if (Set(ref _subtitle, value))
                    OnPropertyChanged(nameof(HaveSubtitle));
            }
        }

        public bool HaveSubtitle => !string.IsNullOrWhiteSpace(_subtitle);
    }
}
