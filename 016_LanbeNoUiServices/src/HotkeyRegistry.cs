using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Welnolin;
using Welnolin.Runtime.Platform;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The hotkeys of the settings section "Hotkeys", registered with the platform's hot key
    /// manager: global ones with the system, the others once a window hands its key presses over
    /// (see HotkeyService). A triggered hotkey is reported through HotkeyDetected. Holds no WPF
    /// type, so it also runs where WPF is absent.
    /// </summary>
    public class HotkeyRegistry
    {
        private const string SettingsKey = "Hotkeys";

        private readonly List<Hotkey> _hotkeys = new List<Hotkey>();
        // By the hotkey's Atom: a Hotkey's hash changes with its keys.
        private readonly Dictionary<ushort, HotKey> _registrations = new Dictionary<ushort, HotKey>();
        private readonly HotKeyManager _manager;
        private readonly LogWriter _log;
        private bool _disposed;

        public event EventHandler<HotkeyDetectedEventArgs> HotkeyDetected;

        public HotkeyRegistry()
        {
            _log = Platform.Current.GetLogWriter(LanbeNoPlatformSettings.Logs.Ui)["HotkeyService"];
            Validator = new HotkeyActionValidator();
            HotkeyDetectionEnabled = true;

            try
            {
                // Without a manager, nothing is registered with the system, but ActivateHotkey and
                // DeActivateHotkey still report actions.
                _manager = Platform.Current.OperatingSystem.HotKeyManager;
            }
            catch (PlatformNotSupportedException)
            {
                _log.Warn("The platform has no hot keys; hotkeys are only activated by the application");
            }

            // Stored hotkeys pass through AddHotkey, so invalid or duplicate ones are dropped
            // before anything is registered.
            LoadHotkeys();
            RegisterHotkeys();
        }

        public IEnumerable<IHotkey> Hotkeys
        {
            get
            {
                lock (_hotkeys)
                    return _hotkeys.ToArray();
            }
        }

        public bool HotkeyDetectionEnabled { get; set; }

        public IHotkeyActionValidator Validator { get; }

        public bool AddHotkey(bool isGlobal, bool shiftKey, bool ctrlKey, bool altKey, bool winKey, uint virtualKeyCode, HotkeyAction action, string actionParameters)
        {
            return AddHotkey(new Hotkey(isGlobal, shiftKey, ctrlKey, altKey, winKey, virtualKeyCode, action, actionParameters));
        }

        /// <summary>
        /// False when the hotkey misses what its action requires (see Validator), or when its key
        /// combination is already bound.
        /// </summary>
        public bool AddHotkey(IHotkey hotkey)
        {
            // A virtual key code of 0 is not a key.
            if (hotkey == null || hotkey.VirtualKey == 0)
                return false;

            var requirement = Validator.GetRequirements(hotkey.Action);
            // An action without requirements accepts any combination.
            if (requirement != null)
            {
                if (requirement.GlobalOnly && !hotkey.IsGlobal)
                    return false;

                var modifiers = (hotkey.AltKey ? ModifierKeys.Alt : ModifierKeys.None)
                    | (hotkey.CtrlKey ? ModifierKeys.Control : ModifierKeys.None)
                    | (hotkey.ShiftKey ? ModifierKeys.Shift : ModifierKeys.None)
                    | (hotkey.WinKey ? ModifierKeys.Windows : ModifierKeys.None);
                // All required modifiers must be held, and extra ones are allowed: a requirement
                // of Ctrl+Shift accepts Ctrl+Alt+Shift but rejects Ctrl alone.
                if ((modifiers & requirement.RequiredModifiers) != requirement.RequiredModifiers)
                    return false;
            }

            // Foreign implementations are copied, so the list holds only Hotkey instances, which
            // the Cast<Hotkey> calls rely on.
            var item = hotkey as Hotkey ?? new Hotkey(hotkey.IsGlobal, hotkey.ShiftKey, hotkey.CtrlKey, hotkey.AltKey, hotkey.WinKey, hotkey.VirtualKey, hotkey.Action, hotkey.ActionParameters);
            lock (_hotkeys)
            {
                // Equality ignores the action, so an already bound key combination is refused
                // whatever its action.
                if (_hotkeys.Any(h => h.Equals(item)))
                    return false;
                _hotkeys.Add(item);
            }

            if (_log.IsVerboseEnabled)
                _log.Verbose($"AddHotkey({item} => {item.Action} '{item.ActionParameters}')");
            // The new hotkey is not registered yet; that happens in SaveHotkeys.
            return true;
        }

        public bool RemoveHotkey(IHotkey hotkey)
        {
            Hotkey item;
            lock (_hotkeys)
            {
                // Both keys and action must match, since Equals compares the keys only.
                item = _hotkeys.FirstOrDefault(h => h.Equals(hotkey) && h.Action == hotkey.Action);
                if (item == null)
                    return false;
                _hotkeys.Remove(item);
            }

            Unregister(item);
            return true;
        }

        /// <summary>
        /// Stores the hotkeys and registers them again, on their keys as they are now.
        /// </summary>
        public void SaveHotkeys()
        {
            var hotkeys = Hotkeys.Cast<Hotkey>().ToArray();

            // The whole section is deleted first, so entries beyond the new count do not linger.
            // LoadHotkeys reads Hotkey0 to Hotkey{Count-1}.
            LanbeNoSettings.DeleteSetting(SettingsKey);
            LanbeNoSettings.SaveSetting(SettingsKey, "Count", hotkeys.Length);
            for (var i = 0; i < hotkeys.Length; i++)
                LanbeNoSettings.SaveSetting(SettingsKey, "Hotkey" + i, hotkeys[i].ToSetting());

            // Platform hot keys were set to the keys as they were at registration, so all are
            // dropped and created again.
            foreach (var hotkey in hotkeys)
                Unregister(hotkey);
            RegisterHotkeys();
        }

        public bool ActivateHotkey(HotkeyAction action, object parameter = null)
        {
            return Dispatch(action, parameter, HotkeyState.Down);
        }

        public bool DeActivateHotkey(HotkeyAction action, object parameter = null)
        {
            return Dispatch(action, parameter, HotkeyState.Up);
        }

        /// <summary>
        /// Reports the action as detected, with the hotkey bound to it (the one whose parameters
        /// match a given parameter) when there is one.
        /// </summary>
        private bool Dispatch(HotkeyAction action, object parameter, HotkeyState state)
        {
            if (!HotkeyDetectionEnabled || _disposed)
                return false;

            var text = parameter?.ToString();
            // Without a parameter, the first hotkey bound to the action is used. Dispatch returns
            // true even when none is bound, and the event then carries no hotkey.
            var hotkey = Hotkeys.FirstOrDefault(h => h.Action == action && (text == null || h.ActionParameters == text));
            // Without a given parameter, the hotkey's own parameters are passed on.
            HotkeyDetected?.Invoke(this, new HotkeyDetectedEventArgs(action, hotkey, state, parameter ?? hotkey?.ActionParameters));
            return true;
        }

        private void LoadHotkeys()
        {
            var count = LanbeNoSettings.GetSetting(SettingsKey, "Count", 0);
            for (var i = 0; i < count; i++)
            {
                var setting = LanbeNoSettings.GetSetting<string>(SettingsKey, "Hotkey" + i);
                try
                {
                    if (!AddHotkey(Hotkey.FromSetting(setting)))
                        _log.Warn($"Stored hotkey '{setting}' is not valid");
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
                {
                    _log.Warn($"Failed to read stored hotkey {i}", ex);
                }
            }
        }

        /// <summary>
        /// Registers with the platform every hotkey not registered yet: the global ones always,
        /// the others once a window hands its key presses over.
        /// </summary>
        protected void RegisterHotkeys()
        {
            if (_manager == null)
                return;

            foreach (var hotkey in Hotkeys.Cast<Hotkey>())
            {
                // Registered hotkeys are skipped, so RegisterHotkeys can run repeatedly.
                // Non-global ones wait for a window.
                if (hotkey.IsRegistered || (!hotkey.IsGlobal && !HasWindow))
                    continue;

                try
                {
                    var platformHotkey = _manager.CreateHotKey(hotkey.Action.ToString(), hotkey.IsGlobal ? HotKeyScope.Global : HotKeyScope.Desktop);
                    platformHotkey.Update(hotkey.Modifiers, (KeyChar) hotkey.VirtualKey);
                    // The handler captures this Hotkey, so a trigger reports its action and
                    // parameters.
                    platformHotkey.Triggered += (sender, e) => OnHotkeyTriggered(hotkey);
                    // Recorded before Register, so a hot key whose registration failed is still
                    // tracked and removed by Unregister.
                    hotkey.Atom = (ushort) platformHotkey.Id;
                    lock (_registrations)
                        _registrations[hotkey.Atom] = platformHotkey;
                    hotkey.IsRegistered = platformHotkey.Register();
                    if (!hotkey.IsRegistered)
                        _log.Warn($"Failed to register hotkey {hotkey} for {hotkey.Action}");
                }
                catch (Exception ex)
                {
                    _log.Error($"Failed to register hotkey {hotkey} for {hotkey.Action}", ex);
                }
            }
        }

        private void Unregister(Hotkey hotkey)
        {
            HotKey platformHotkey;
            lock (_registrations)
            {
                // A hotkey never registered has nothing to remove.
                if (!_registrations.TryGetValue(hotkey.Atom, out platformHotkey))
                    return;
                _registrations.Remove(hotkey.Atom);
            }

            try
            {
                _manager.Remove(platformHotkey.Id);
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to unregister hotkey {hotkey}", ex);
            }
            // Reset even when removal failed, so the next RegisterHotkeys creates a new
            // registration.
            hotkey.IsRegistered = false;
        }

        private void OnHotkeyTriggered(Hotkey hotkey)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"Hotkey {hotkey} triggered {hotkey.Action}");
            OnHotkeyDetected(hotkey, HotkeyState.Down);
        }

        protected void OnHotkeyDetected(Hotkey hotkey, HotkeyState state)
        {
            // Triggers while detection is disabled are dropped, not queued.
            if (HotkeyDetectionEnabled)
                HotkeyDetected?.Invoke(this, new HotkeyDetectedEventArgs(hotkey.Action, hotkey, state, hotkey.ActionParameters));
        }

        /// <summary>
        /// Whether a window hands its key presses to the hot key manager.
        /// </summary>
        protected virtual bool HasWindow => false;

        protected HotKeyManager Manager => _manager;

        public virtual void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;

            // Only the platform registrations go; the hotkey list itself is kept.
            foreach (var hotkey in Hotkeys.Cast<Hotkey>())
                Unregister(hotkey);
            HotkeyDetected = null;
        }
    }
}
