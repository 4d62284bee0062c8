/*
 * Holds the display state of one group category entry: its title, subtitle, glyph, background
 * brush and ongoing flag. Each setter raises change notifications only when its value actually
 * changes. The constructor ties the entry to a required GroupBaseViewModel and sets that page's
 * Category back to this entry, so each page can reach the category that shows it.
 */
using System;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;
using Prism.Commands;

namespace ModuleMainWindow.Groups
{
    public class GroupCategoryViewModel : BaseViewModel
    {
        private string _title;
        private string _subtitle;
        private string _glyph;
        private Brush _imageBackground;
        private bool _isOngoing;
        private string _isOngoingToolTip = "";

        public GroupCategoryViewModel(string title, GroupBaseViewModel content, string glyph, Color defaultImageBackground, bool isSelectable = true, bool isSelected = false)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));

            // The brush is created once from the given color; later changes go through
            // ImageBackground.
            _imageBackground = new SolidColorBrush(defaultImageBackground);
            _glyph = glyph;
            _title = title;
            IsSelectable = isSelectable;
            IsSelected = isSelected;

            // Links the page to this entry; passing the same page to another category overwrites
            // the link.
            content.Category = this;
        }

        public string Glyph
        {

            get => _glyph;
            set
            {
                if (_glyph != value)
                {
                    _glyph = value;
                    OnPropertyChanged(nameof(Glyph));
                }
            }
        }

        public bool IsOngoing
        {
            get => _isOngoing;
            set
            {
                if (_isOngoing != value)
                {
                    _isOngoing = value;
                    OnPropertyChanged(nameof(IsOngoing));
                }
            }
        }
        public string OngoingToolTip
        {
            get => _isOngoingToolTip;
            set
            {
                if (_isOngoingToolTip != value)
                {
                    _isOngoingToolTip = value;
                    OnPropertyChanged(nameof(OngoingToolTip));
                }
            }
        }

        public Brush ImageBackground
        {
            get => _imageBackground;
            set
            {
                // Compared by reference: a new brush with the same color still counts as a change.
                if (!ReferenceEquals(_imageBackground, value))
                {
                    _imageBackground = value;
                    OnPropertyChanged(nameof(ImageBackground));
                }
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                // Case-insensitive comparison: changing "Lobby" to "LOBBY" keeps the old text and
                // raises nothing.
                if (!string.Equals(_title, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public string Subtitle
        {
            get => _subtitle;
            set
            {
                if (!string.Equals(_subtitle, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _subtitle = value;
                    OnPropertyChanged(nameof(Subtitle));
                    // HaveSubtitle is derived from _subtitle, so it is announced alongside it.
                    OnPropertyChanged(nameof(HaveSubtitle));
                }
            }
        }

        /// <summary>
        /// False for null, empty or whitespace-only subtitles.
        /// </summary>
        public bool HaveSubtitle => !string.IsNullOrWhiteSpace(_subtitle);

        public bool IsSelectable { get; }

        public GroupBaseViewModel Content { get; }
    }
}
