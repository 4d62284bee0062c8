using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using _Resources = ModuleMainWindow.Properties.Resources;

namespace ModuleMainWindow.Hotkeys
{
    public interface IHotkeyConfigurationViewModel : IViewModel
    {
        DelegateCommand SaveCommand { get; }
        IHotkeyConfigurationErrorViewModel ErrorViewModel { get; }
    }

    /// <summary>
    /// Edits the hotkeys of the hotkey service, with an empty row for each action that has none.
    /// Saving is refused, with an error to confirm, while two hotkeys share a key combination or
    /// one lacks the modifiers its scope or action needs.
    /// </summary>
    public class HotkeyConfigurationViewModel : BaseViewModel, IHotkeyConfigurationViewModel
    {
        private readonly Func<IEnumerable<IHotkey>> _hotkeys;
        private readonly IHotkeyActionValidator _validator;
        private readonly Action _saveHotkeys;
        private readonly Func<bool, bool, bool, bool, bool, uint, HotkeyAction, string, bool> _addHotkey;
        private IHotkeyConfigurationErrorViewModel _errorViewModel;

        public HotkeyConfigurationViewModel(IClientService clientService)
            : this(() => clientService.HotkeyService.Hotkeys, clientService.HotkeyService.Validator, clientService.HotkeyService.SaveHotkeys, clientService.HotkeyService.AddHotkey)
        {
        }

        internal HotkeyConfigurationViewModel(Func<IEnumerable<IHotkey>> hotkeys, IHotkeyActionValidator validator, Action saveHotkeys,
            Func<bool, bool, bool, bool, bool, uint, HotkeyAction, string, bool> addHotkey)
        {
            _hotkeys = hotkeys;
            _validator = validator;
            _saveHotkeys = saveHotkeys;
            _addHotkey = addHotkey;
            LoadItems();
            SaveCommand = new DelegateCommand(() => Save());
        }

        /// <summary>
        /// The rows in the order of the actions: the hotkeys of each action, or an empty row.
        /// </summary>
        private void LoadItems()
        {
            var hotkeys = _hotkeys().ToArray();
            Items.Clear();
            foreach (HotkeyAction action in Enum.GetValues(typeof(HotkeyAction)))
                Items.AddRange(hotkeys.Where(h => h.Action == action).Select(h => new HotkeyItemViewModel(h)).DefaultIfEmpty(new HotkeyItemViewModel(action)));
        }

        public ObservableCollection<HotkeyItemViewModel> Items { get; } = new ObservableCollection<HotkeyItemViewModel>();

        public DelegateCommand SaveCommand { get; }

        /// <summary>
        /// The reason the last save was refused, until it is confirmed.
        /// </summary>
        public IHotkeyConfigurationErrorViewModel ErrorViewModel
        {
            get => _errorViewModel;
            private set => Set(ref _errorViewModel, value);
        }

        /// <summary>
        /// Marks every item with its error and gives the first one found.
        /// </summary>
        public HotkeyConfigurationErrorCode Validate()
        {
            var result = HotkeyConfigurationErrorCode.None;
            foreach (var item in Items)
            {
                item.Error = GetError(item);
                if (result == HotkeyConfigurationErrorCode.None)
                    result = item.Error;
            }
            return result;
        }

        private HotkeyConfigurationErrorCode GetError(HotkeyItemViewModel item)
        {
            if (item.IsEmpty)
                return HotkeyConfigurationErrorCode.None;

            if (Items.Any(other => other != item && other.HasSameCombination(item)))
                return HotkeyConfigurationErrorCode.KeyCombinationAlreadyUsed;

            // A global hotkey takes the key from every program, so it needs a modifier other than
            // Shift; an action may ask for more.
            var required = _validator?.GetRequirements(item.Action)?.RequiredModifiers ?? ModifierKeys.None;
            var modifiers = item.Modifiers;
            if ((modifiers & required) != required
                || item.Scope == AccessibilityScope.Global && (modifiers & ~ModifierKeys.Shift) == ModifierKeys.None)
                return HotkeyConfigurationErrorCode.NotEnoughModifiersForScope;

            return HotkeyConfigurationErrorCode.None;
        }

        /// <summary>
        /// Writes the hotkeys, adds those given keys in an empty row, and saves them; false, with
        /// ErrorViewModel set, when refused.
        /// </summary>
        public bool Save()
        {
            var error = Validate();
            if (error != HotkeyConfigurationErrorCode.None)
            {
                ErrorViewModel = new HotkeyConfigurationErrorViewModel(
                    error == HotkeyConfigurationErrorCode.KeyCombinationAlreadyUsed
                        ? _Resources.HotkeyErrorKeyCombinationAlreadyUsed
                        : _Resources.HotkeyErrorNotEnoughModifiers,
                    () => ErrorViewModel = null);
                return false;
            }

            foreach (var item in Items)
            {
                if (item.Hotkey != null)
                    item.Apply();
                else if (!item.IsEmpty)
                    _addHotkey(item.Scope == AccessibilityScope.Global, item.ShiftKey, item.CtrlKey, item.AltKey, item.WinKey, item.VirtualKey, item.Action, null);
            }
            _saveHotkeys?.Invoke();
            LoadItems();
            return true;
        }
    }

    public sealed class HotkeyConfigurationErrorViewModel : IHotkeyConfigurationErrorViewModel
    {
        public HotkeyConfigurationErrorViewModel(string errorMessage, Action confirmed)
        {
            ErrorMessage = errorMessage;
            OkCommand = new DelegateCommand(confirmed);
        }

        public DelegateCommand OkCommand { get; }

        public string ErrorMessage { get; }
    }
}
