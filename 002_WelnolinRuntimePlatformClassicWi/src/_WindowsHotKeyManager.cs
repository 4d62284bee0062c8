/*
 * Catches WM_HOTKEY messages for the _WindowsHotKey instances it creates. The constructor installs
 * a WH_GETMESSAGE hook on the current thread, and each message that thread takes off its queue
 * passes through WndProc. A hot-key message goes on to HandleHotKey, which triggers the key whose
 * AtomId matches. RegisterHotKey with a null window posts to the registering thread, so hot keys
 * reach this hook only when they are registered on the thread that built the manager.
 */
using System;
using System.Diagnostics;

using static Welnolin.Runtime.Platform.ClassicWindowsDesktop.Win32SDK;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {

    internal sealed class _WindowsHotKeyManager : _HotKeyManager<_WindowsHotKey> {

        /// <summary>
        /// Kept in a field so the delegate stays reachable for as long as native code holds the
        /// hook procedure pointer.
        /// </summary>
        private readonly HOOKPROC m_WndProc;
        private unsafe HANDLE* m_Hhk;

        /// <summary>
        /// Failures are logged, not thrown. A null hook leaves the manager handling no hot keys,
        /// and Dispose then skips the unhook.
        /// </summary>
        public unsafe _WindowsHotKeyManager(RuntimeObjectArgs args)
        :base(args) {
            
            try {
                this.m_WndProc = this.WndProc;
                int dwThreadId = Win32SDK.GetCurrentThreadId();
                this.m_Hhk = Win32SDK.SetWindowsHookEx((int)HOOK.WH_GETMESSAGE, this.m_WndProc, null, dwThreadId);
                if (this.m_Hhk == null) {
                    int errorCode = Win32SDK.GetLastError();
                    this.p_Log.Warn("SetWindowsHookEx: [" + errorCode + "]: " + Win32SDK.FormatMessage(errorCode));
                }
            }
            catch (Exception exception) {
                this.p_Log.Error("failed to initialize hotkey manager", exception);
            }
        }
        
        /// <summary>
        /// System, Application and Media are accepted; any other scope is refused.
        /// </summary>
        public override bool Supports(HotKeyScope scope) {

            if (this.p_Log.IsVerboseEnabled) {
                this.p_Log.Verbose(string.Format("Supports(HotKeyScope.{0})", scope));
            }

            switch (scope) {
                case HotKeyScope.System:
                case HotKeyScope.Application:
                case HotKeyScope.Media:
                    return true;
                default:
                    return false;
            }
        }

        public override bool Supports(KeyChar kc) {

            if (this.p_Log.IsVerboseEnabled) {
                this.p_Log.Verbose(string.Format("Supports(KeyChar.{0})", kc));
            }

            return true;
        }
        
        /// <summary>
        /// Any modifier set containing Fn is refused, since _WindowsHotKey.Hook maps only Alt,
        /// Control, Shift and Command to Win32 flags.
        /// </summary>
        public override bool Supports(KeyModifier modifiers) {

            if (this.p_Log.IsVerboseEnabled) {
                this.p_Log.Verbose(string.Format("Supports(KeyModifier.{0})", modifiers));
            }

            return (modifiers & KeyModifier.Fn) == 0;
        }

        protected override _WindowsHotKey CreateHotKeyInternal(string label, HotKeyScope scope) {
            return new _WindowsHotKey(base.Args, label, scope);
        }

        /// <summary>
        /// The hook is removed even on the finalizer path, while the owned hot keys are disposed
        /// only on an explicit Dispose.
        /// </summary>
        protected override unsafe void Dispose(bool disposing) {
            base.Dispose(disposing);

            if (this.m_Hhk != null) {
                Win32SDK.UnhookWindowsHookEx(this.m_Hhk);
                this.m_Hhk = null;
            }

            if (disposing) {
                _WindowsHotKey[] hotKeys = this.p_Array;
                for (int i = 0, n = hotKeys.Length; i < n; i++) {
                    hotKeys[i].Dispose();
                }
            }
        }

        private unsafe void HandleHotKey(MSG* msg) {

            this.p_Log.Verbose("HandleHotKey");

            // For WM_HOTKEY the atom id passed to RegisterHotKey arrives in the message's wParam;
            // lParam holds the modifiers and the key.
            int atomId = (int)msg->wParam;

            _WindowsHotKey[] hotKeys = this.p_Array;

            // Only the first key with a matching atom id fires; a message with no match is logged
            // at Info and dropped.
            for (int i = 0, n = hotKeys.Length; i < n; i++) {
                
                _WindowsHotKey hotKey = hotKeys[i];

                if (hotKey.AtomId == atomId) {

                    if (this.p_Log.IsDebugEnabled) {
                        this.p_Log.Debug(string.Format("triggering hot key #{0} (atom id {1})", hotKey.Id, atomId));
                    }

                    hotKey.Trigger(null);
                    return;
                }
            }

            this.p_Log.Info(string.Format("hotkey event unhandled; atom id: {0}", atomId));
        }

        /// <summary>
        /// Acts only on HC_ACTION with PM_REMOVE, so a message is handled when it is taken off the
        /// queue and not again when it is merely peeked. A handled WM_HOTKEY returns zero without
        /// calling the next hook, and everything else is passed down the chain.
        /// </summary>
        [DebuggerStepThrough]
        private unsafe int* WndProc(uint code, uint wParam, void* lParam) {
            if ((code == (int)HotKeyCode.HC_ACTION) && (wParam == (int)HotKeyWParam.PM_REMOVE)) {
                MSG* msg = (MSG*)lParam;
                if (msg->message == (int)WindowMessage.WM_HOTKEY) {
                    this.HandleHotKey(msg);
                    return null;
                }
            }
            return Win32SDK.CallNextHookEx(this.m_Hhk, code, wParam, lParam);
        }

    }
}
