using System.Collections.ObjectModel;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// A glyph button with title and tooltip that runs its command with itself as parameter; it may
    /// carry a context menu, a parameter for the command and a count-down (auto answer).
    /// </summary>
    public class ActionButtonViewModel : BaseViewModel
    {
        private string _glyph;
        private string _title;
        private string _toolTip;
        private DelegateCommand<object> _actionButtonCommand;
        private double _countTotal;
        private double _countRemaining;
        private bool _isCountVisible;

        public ActionButtonViewModel(string glyph, string title, string toolTip, DelegateCommand<object> command = null, bool isToggleButton = false, bool isSelected = false, bool hideWhenDisabled = false)
        {
            _glyph = glyph;
            _title = title;
            _toolTip = toolTip;
            _actionButtonCommand = command;
            IsToggleButton = isToggleButton;
            IsSelected = isSelected;
            HideWhenDisabled = hideWhenDisabled;
        }

        public string Glyph
        {
            get => _glyph;
            set => Set(ref _glyph, value);
        }

        public string Title
        {
            get => _title;
            set => Set(ref _title, value);
        }

        public string ToolTip
        {
            get => _toolTip;
            set => Set(ref _toolTip, value);
        }

        public DelegateCommand<object> ActionButtonCommand
        {
            get => _actionButtonCommand;
            set => Set(ref _actionButtonCommand, value);
        }

        /// <summary>
        /// Value the command works on when the button itself is the command parameter.
        /// </summary>
        public object ActionParam { get; set; }

        /// <summary>
        /// A toggle button shows IsSelected as its pressed state.
        /// </summary>
        public bool IsToggleButton { get; }

        /// <summary>
        /// A disabled button with this flag is hidden rather than greyed.
        /// </summary>
        public bool HideWhenDisabled { get; set; }

        public override bool IsEnabled
        {
            get => base.IsEnabled;
            set
            {
                base.IsEnabled = value;
                OnPropertyChanged(nameof(IsVisible));
            }
        }

        public override bool IsVisible
        {
            get => base.IsVisible && !(HideWhenDisabled && !IsEnabled);
            set => base.IsVisible = value;
        }

        public double CountTotal
        {
            get => _countTotal;
            set => Set(ref _countTotal, value);
        }

        public double CountRemaining
        {
            get => _countRemaining;
            set => Set(ref _countRemaining, value);
        }

        public bool IsCountVisible
        {
            get => _isCountVisible;
            set => Set(ref _isCountVisible, value);
        }

        public ObservableCollection<ContextMenuItemViewModel<object>> ContextMenuItems { get; } = new ObservableCollection<ContextMenuItemViewModel<object>>();

        public bool HaveContextMenu => ContextMenuItems.Count > 0;

        /// <summary>
        /// Re-reads the command state and the context menu after they were changed from outside.
        /// </summary>
        public void Invalidate()
        {
            ActionButtonCommand?.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(HaveContextMenu));
        }
    }
}
