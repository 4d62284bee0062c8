using System.Windows.Input;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Hotkeys
{
    public interface IHotkeyItemViewModel : IViewModel
    {
        HotkeyAction Action { get; }
        string Title { get; }
        HotkeyConfigurationErrorCode Error { get; }
    }

    /// <summary>
    /// One hotkey being edited, titled by its action: its key with modifiers and scope, copied
    /// from the hotkey and written back by Apply.
    /// </summary>
    public class HotkeyItemViewModel : BaseViewModel, IHotkeyItemViewModel
    {
        private bool _ctrlKey;
        private bool _altKey;
        private bool _shiftKey;
        private bool _winKey;
        private uint _virtualKey;
        private char _key;
        private AccessibilityScope _scope;
        private HotkeyConfigurationErrorCode _error;

        /// <summary>
        /// With no action and no Hotkey, Apply does nothing.
        /// </summary>
        public HotkeyItemViewModel()
        {
        }

        /// <summary>
        /// An empty row for an action with no hotkey.
        /// </summary>
        internal HotkeyItemViewModel(HotkeyAction action)
        {
            // The title is the enum member's name.
            Title = action.ToString();
            Action = action;
        }

        /// <summary>
        /// The values are copied, so edits reach the hotkey only through Apply.
        /// </summary>
        internal HotkeyItemViewModel(IHotkey hotkey)
            : this(hotkey.Action)
        {
            Hotkey = hotkey;
            _ctrlKey = hotkey.CtrlKey;
            _altKey = hotkey.AltKey;
            _shiftKey = hotkey.ShiftKey;
            _winKey = hotkey.WinKey;
            _virtualKey = hotkey.VirtualKey;
            _key = hotkey.Key;
            _scope = hotkey.IsGlobal ? AccessibilityScope.Global : AccessibilityScope.Local;
        }

        public IHotkey Hotkey { get; }

        public HotkeyAction Action { get; }

        public string Title { get; }

        public bool CtrlKey { get => _ctrlKey; set => Set(ref _ctrlKey, value); }

        public bool AltKey { get => _altKey; set => Set(ref _altKey, value); }

        public bool ShiftKey { get => _shiftKey; set => Set(ref _shiftKey, value); }

        public bool WinKey { get => _winKey; set => Set(ref _winKey, value); }

        public uint VirtualKey { get => _virtualKey; set => Set(ref _virtualKey, value); }

        public char Key { get => _key; set => Set(ref _key, value); }

        public AccessibilityScope Scope { get => _scope; set => Set(ref _scope, value); }

        public HotkeyConfigurationErrorCode Error { get => _error; set => Set(ref _error, value); }

        /// <summary>
        /// No key chosen: the hotkey is off and conflicts with nothing.
        /// </summary>
        public bool IsEmpty => _virtualKey == 0;

        /// <summary>
        /// For example, Ctrl and Shift checked give Control | Shift.
        /// </summary>
        public ModifierKeys Modifiers =>
            (_ctrlKey ? ModifierKeys.Control : ModifierKeys.None) |
            (_altKey ? ModifierKeys.Alt : ModifierKeys.None) |
            (_shiftKey ? ModifierKeys.Shift : ModifierKeys.None) |
            (_winKey ? ModifierKeys.Windows : ModifierKeys.None);

        /// <summary>
        /// An empty row never matches. Scope and the Key char are not compared, so a Local and a
        /// Global hotkey with the same keys count as the same combination.
        /// </summary>
        public bool HasSameCombination(HotkeyItemViewModel other)
            => !IsEmpty && other.VirtualKey == VirtualKey && other.Modifiers == Modifiers;

        /// <summary>
        /// Writes the edited values to the hotkey.
        /// </summary>
        public void Apply()
        {
            var hotkey = Hotkey;
            // Rows made from an action alone have no hotkey, and nothing is written.
            if (hotkey == null)
                return;
            hotkey.CtrlKey = _ctrlKey;
            hotkey.AltKey = _altKey;
            hotkey.ShiftKey = _shiftKey;
            hotkey.WinKey = _winKey;
            hotkey.VirtualKey = _virtualKey;
            hotkey.Key = _key;
            hotkey.IsGlobal = _scope == AccessibilityScope.Global;
        }
    }
}
