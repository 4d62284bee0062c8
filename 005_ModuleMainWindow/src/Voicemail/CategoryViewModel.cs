/*
 * View model for one category row in the recordings view. It holds the title, glyph, background
 * and subtitle for binding, and it links to one content view model, which the constructor sets up
 * to point back at this category through its Category property. The enabled state comes from an
 * optional delegate, and bindings pick up a change when Invalidate raises a change notification.
 * The context is held through a weak reference, so the category does not keep it alive.
 */
#region

using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

#endregion

namespace ModuleMainWindow.Voicemail
{
    public sealed class CategoryViewModel : BaseViewModel
    {
        private string _glyph;
        private string _title;
        private string _subtitle;

        private bool _isFocusable;
        private SolidColorBrush _imageBackground;
        private Func<bool> _isEnabledDelegate;

        private readonly WeakReference<IRecordingContentContext> _context;

        public CategoryViewModel(
            IRecordingContentContext context, 
            string title, 
            string glyph, 
            Color defaultImageBackground,
            RecordingContentBaseViewModel content, 
            Func<bool> isEnabledDelegate = null, 
            bool isFocusable = true, 
            bool isSelectable = true,
            bool isSelected = false)
        {
            _context = new WeakReference<IRecordingContentContext>(context);
            _isEnabledDelegate = isEnabledDelegate;
            SelectedCommand = new DelegateCommand(OnItemSelected, CanSelectItem);

            _glyph = glyph;
            _title = title;
            _isFocusable = isFocusable;
            IsSelectable = isSelectable;
            IsSelected = isSelected;

            _imageBackground = new SolidColorBrush(defaultImageBackground);

            // Content is required: a null throws before content.Category is set, and once set the
            // link runs both ways.
            Content = content ?? throw new ArgumentNullException(nameof(content));
            content.Category = this;
        }

        public string Glyph
        {
            get { return _glyph; }
            set
            {
                if (_glyph != value)
                {
                    _glyph = value;
                    OnPropertyChanged(nameof(Glyph));
                }
            }
        }

        public SolidColorBrush ImageBackground
        {
            get { return _imageBackground; }
            set
            {
                if (_imageBackground != value)
                {
                    _imageBackground = value;
                    OnPropertyChanged(nameof(ImageBackground));
                }
            }
        }

        public bool IsOngoing
        {
            get { return false; }
        }

        public string OngoingToolTip
        {
            get { return ""; }
        }

        public ICommand SelectedCommand { get; }

        public bool IsSelectable { get; }

        public bool IsFocusable
        {
            get { return _isFocusable; }
            set
            {
                if (_isFocusable != value)
                {
                    _isFocusable = value;
                    OnPropertyChanged(nameof(IsFocusable));
                }
            }
        }

        /// <summary>
        /// The setter ignores its value. Without a delegate the category is always enabled. The
        /// getter calls the delegate on every read, but bindings only re-read it after Invalidate.
        /// </summary>
        public override bool IsEnabled
        {
            get{ return _isEnabledDelegate?.Invoke() ?? true; }
            set {}
        }

        public string Title
        {
            get { return _title; }
            set
            {
                // Title and Subtitle compare case-insensitively, so a change in letter case alone
                // is neither stored nor announced.
                if (!string.Equals(_title, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }

        public string Subtitle
        {
            get { return _subtitle; }
            set
            {
                if (!string.Equals(_subtitle, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _subtitle = value;
                    OnPropertyChanged(nameof(Subtitle));
                    // HaveSubtitle is derived from the subtitle, so its change is announced here
                    // too.
                    OnPropertyChanged(nameof(HaveSubtitle));
                }
            }
        }

        public bool HaveSubtitle
        {
            get { return !string.IsNullOrWhiteSpace(_subtitle); }
        }

        public RecordingContentBaseViewModel Content { get; }

        public void Invalidate()
        {
            OnPropertyChanged(nameof(IsEnabled));
        }

        /// <summary>
        /// IsSelectable is set once in the constructor, so whether the command can run never
        /// changes for an instance.
        /// </summary>
        private bool CanSelectItem()
        {
            return IsSelectable;
        }

        /// <summary>
        /// Throws if the context has already been garbage collected.
        /// </summary>
        private void OnItemSelected()
        {
            if (_context.TryGetTarget(out var recordingContentContext) == false)
                throw new InvalidOperationException("Category is not connected to any DetailsContext");
        }
    }
}
