using System.Collections.ObjectModel;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// One entry of a bound context menu: a glyph icon, a header and the command run with its
    /// parameter; entries without a command only open their sub menu.
    /// </summary>
    public class ContextMenuItemViewModel<T> : BaseViewModel
    {
        private string _header;
        private bool _isChecked;

        public ContextMenuItemViewModel(object icon, string header, DelegateCommand<T> command = null, object commandParameter = null, string inputGestureText = "", bool isCheckable = false)
        {
            Icon = icon;
            _header = header;
            Command = command;
            CommandParameter = commandParameter;
            InputGestureText = inputGestureText;
            IsCheckable = isCheckable;
        }

        public object Icon { get; }

        public string Header
        {
            get => _header;
            set => Set(ref _header, value);
        }

        public DelegateCommand<T> Command { get; }

        public object CommandParameter { get; }

        public string InputGestureText { get; }

        public bool IsCheckable { get; set; }

        public bool IsChecked
        {
            get => _isChecked;
            set => Set(ref _isChecked, value);
        }

        public ObservableCollection<ContextMenuItemViewModel<T>> SubmenuItems { get; } = new ObservableCollection<ContextMenuItemViewModel<T>>();

        public override string ToString() => Header;
    }
}
