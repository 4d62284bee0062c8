/*
 * Registers one Win32 hot key for a label, a modifier set and a key. Hook creates a global atom
 * named from those three and uses the atom id as the RegisterHotKey identifier; the manager later
 * matches WM_HOTKEY messages to the key through AtomId. Unhook unregisters the key and deletes the
 * atom. Registering always unhooks first, so a key holds at most one registration at a time.
 */
using System.Threading;

using static Welnolin.Runtime.Platform.ClassicWindowsDesktop.Win32SDK;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
    internal sealed class _WindowsHotKey : _HotKey {

        /// <summary>
        /// Zero when no atom is held; HandleHotKey compares it with the wParam of each WM_HOTKEY
        /// message.
        /// </summary>
        private ushort m_atomId;
        /// <summary>
        /// Non-null while a registration is held; Unhook treats it as the flag that there is
        /// something to release.
        /// </summary>
        private string m_atomName;
        /// <summary>
        /// Passed as the window handle. When it is null, Windows posts WM_HOTKEY to the registering
        /// thread's message queue, which is where the manager's hook sees it.
        /// </summary>
        private unsafe HANDLE* m_hWnd;

        public ushort AtomId {
            get { return m_atomId; }
        }

        public _WindowsHotKey(RuntimeObjectArgs args, string label, HotKeyScope scope)
        : base(args, label, scope) {
        }

        /// <summary>
        /// Releases the Win32 registration whether or not disposing is true, so the finalizer path
        /// frees it as well.
        /// </summary>
        protected override void Dispose(bool disposing) {
            this.UnhookCritical();
        }

        /// <summary>
        /// The critical region tells the host that an interruption between unhooking and re-hooking
        /// could affect the whole application domain. The result is Hook's, and false leaves
        /// nothing registered.
        /// </summary>
        protected override bool RegisterInternal() {
            Thread.BeginCriticalRegion();
            try {
                this.Unhook();
                return this.Hook();
            }
            finally {
                Thread.EndCriticalRegion();
            }
        }
                
        protected override bool UnregisterInternal() {
            this.UnhookCritical();
            return true;
        }

        /// <summary>
        /// With no modifiers, the name is the label plus the key; otherwise the modifier text goes
        /// in between. For example, label Mute with Control gives Mute+Control+ followed by the
        /// key's text.
        /// </summary>
        private static string GetAtomName(string label, KeyModifier modifiers, KeyChar keyChar) {

            var result = label;

            if (modifiers != KeyModifier.None) {
                result += "+" + modifiers.ToString();
            }

            result += "+" + keyChar.ToString();

            return result;
        }

        private uint GetVirtualKeyCode() {
            return _Utility.GetKeyCode(this.p_keyChar);
        }

        private unsafe bool Hook() {

            this.m_atomName = GetAtomName(this.p_label, this.p_modifiers, this.p_keyChar);
            if (this.p_Log.IsVerboseEnabled) {
                this.p_Log.Verbose("m_atomName=" + this.m_atomName);
            }

            fixed (char* lpString = this.m_atomName) {
                this.m_atomId = Win32SDK.GlobalAddAtom(lpString);
            }
            if (this.p_Log.IsVerboseEnabled) {
                this.p_Log.Verbose(string.Format("m_atomId={0}", this.m_atomId));
            }

            // MOD_NOREPEAT is always set, so holding the keys down sends one notification rather
            // than a stream. Command maps to the Windows key, and Fn has no flag here.
            MODIFIERS mods = MODIFIERS.MOD_NOREPEAT;
            if ((this.p_modifiers & KeyModifier.Alt) != 0) {
                mods |= MODIFIERS.MOD_ALT;
            }
            if ((this.p_modifiers & KeyModifier.Control) != 0) {
                mods |= MODIFIERS.MOD_CONTROL;
            }
            if ((this.p_modifiers & KeyModifier.Shift) != 0) {
                mods |= MODIFIERS.MOD_SHIFT;
            }
            if ((this.p_modifiers & KeyModifier.Command) != 0) {
                mods |= MODIFIERS.MOD_WIN;
            }

            this.m_hWnd = null;
            uint VK = this.GetVirtualKeyCode();

            // On failure the last Win32 error is logged and Unhook deletes the atom, leaving the
            // key unregistered.
            if (Win32SDK.RegisterHotKey(this.m_hWnd, this.m_atomId, mods, VK)) {
                this.p_Log.Info("hot key registered in Win32");
                return true;
            }
            else {
                Win32SDK._LogLastError(this.p_Log, "RegisterHotKey", string.Format("failed to register hotkey with atom id {0}", this.m_atomId));
                this.Unhook();
                return false;
            }
        }

        private unsafe void Unhook() {

            // A key never hooked (a Desktop-scope key never is) holds nothing to release, so its
            // finalizer makes no system call.
            if (this.m_atomName == null) {
                return;
            }

            // The unregister result is only logged; the atom is deleted afterwards either way.
            bool unregistered = Win32SDK.UnregisterHotKey(this.m_hWnd, this.m_atomId);

            this.m_hWnd = null;
            if (this.p_Log.IsVerboseEnabled) {
                this.p_Log.Verbose(string.Format("UnregisterHotKey = {0}", unregistered));
            }

            // An id of zero means GlobalAddAtom returned nothing to delete.
            if (this.m_atomId != 0) {
                Win32SDK.GlobalDeleteAtom(this.m_atomId);
                this.m_atomId = 0;
            }

            this.m_atomName = null;
        }

        private void UnhookCritical() {
            Thread.BeginCriticalRegion();
            try {
                this.Unhook();
            }
            finally {
                Thread.EndCriticalRegion();
            }
        }
    }
}
