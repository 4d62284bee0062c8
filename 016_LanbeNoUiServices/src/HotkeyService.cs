using System.Linq;
using System.Windows;
using System.Windows.Input;
using Welnolin.Runtime.Platform;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The hotkey service: the hotkeys of HotkeyRegistry, with the Window whose key presses
    /// trigger the hotkeys that are not global.
    /// </summary>
    public sealed class HotkeyService<TParent> : HotkeyRegistry, IHotkeyService
        where TParent : class
    {
        // Kept as object, so the WPF type is only loaded where a window is given.
        private object _window;

        /// <summary>
        /// Assigning the window it already holds is a no-op, so its key handlers are never attached
        /// twice and RegisterHotkeys does not run again.
        /// </summary>
        public Window Window
        {
            get => (Window) _window;
            set
            {
                if (ReferenceEquals(_window, value))
                    return;
                SetWindow(value);
            }
        }

        protected override bool HasWindow => _window != null;

        private void SetWindow(object value)
        {
            // The old window is unhooked first, so its key presses stop triggering hotkeys once
            // another window, or null, is set.
            if (_window is Window old)
            {
                old.PreviewKeyDown -= OnWindow_PreviewKeyDown;
                old.PreviewKeyUp -= OnWindow_PreviewKeyUp;
            }

            _window = value;
            if (value is Window window)
            {
                window.PreviewKeyDown += OnWindow_PreviewKeyDown;
                window.PreviewKeyUp += OnWindow_PreviewKeyUp;
                // Hotkeys are registered only when a window arrives; setting null just detaches.
                RegisterHotkeys();
            }
        }

        private static KeyModifier CurrentModifiers()
        {
            var modifiers = Keyboard.Modifiers;
            return ((modifiers & ModifierKeys.Alt) != 0 ? KeyModifier.Alt : KeyModifier.None)
                | ((modifiers & ModifierKeys.Control) != 0 ? KeyModifier.Control : KeyModifier.None)
                | ((modifiers & ModifierKeys.Shift) != 0 ? KeyModifier.Shift : KeyModifier.None)
                | ((modifiers & ModifierKeys.Windows) != 0 ? KeyModifier.Command : KeyModifier.None);
        }

        private void OnWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // With Alt held, WPF reports Key.System and puts the pressed key in SystemKey; without
            // this, Alt combinations would never match a hotkey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Marked handled only when Trigger reports at least one hotkey; with no Manager the
            // lifted comparison is false and the key passes on.
            if (Manager?.Trigger(null, CurrentModifiers(), (KeyChar) KeyInterop.VirtualKeyFromKey(key)) > 0)
                e.Handled = true;
        }

        /// <summary>
        /// Releasing the key of a window hotkey reports its action as Up.
        /// </summary>
        private void OnWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var virtualKey = (uint) KeyInterop.VirtualKeyFromKey(key);
            // Modifiers are not compared on release, so the first registered window hotkey on that
            // key gets Up, whatever modifiers are held.
            var hotkey = Hotkeys.Cast<Hotkey>().FirstOrDefault(h => !h.IsGlobal && h.IsRegistered && h.VirtualKey == virtualKey);
            if (hotkey != null)
                OnHotkeyDetected(hotkey, HotkeyState.Up);
        }

        public override void Dispose()
        {
            // The window is detached before base disposal, so no key press reaches a disposed
            // registry.
            if (_window != null)
                SetWindow(null);
            base.Dispose();
        }
    }
}
