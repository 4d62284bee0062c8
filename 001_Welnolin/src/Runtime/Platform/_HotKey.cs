/*
 * A hotkey base class that keeps a label, scope, modifiers and key, and tracks whether it is
 * registered, leaving the platform register and unregister calls to subclasses. Register and
 * Unregister call RegisterInternal and UnregisterInternal only for non-Desktop scopes; Desktop
 * hotkeys merely flip the flag. Update changes the binding by unregistering, changing the fields
 * and registering again. IsMatch and Trigger both require the internal registered flag, and
 * Trigger raises Triggered to listeners. Dispose unregisters and drops all listeners.
 */
using System;
using System.Threading;

namespace Welnolin.Runtime.Platform {
	internal abstract class _HotKey
		: HotKey
		, IDisposable
	{

		#region Constructors/Destructors

		protected _HotKey(RuntimeObjectArgs args, string label, HotKeyScope scope) {
			// Interlocked.Increment on the shared static counter gives each instance a distinct id
			// starting at 1, even when hotkeys are built on several threads.
			p_id = Interlocked.Increment(ref ms_idCounter);
			// The log is a child keyed by label and id, so two hotkeys with the same label still
			// log apart.
			p_Log = args.Log[label + "#" + p_id];

			p_label = label;
			p_scope = scope;
		}

		/// <summary>
		/// The finalizer runs only the virtual cleanup with false; it does not unregister or clear
		/// listeners.
		/// </summary>
		~_HotKey() {
			this.Dispose(false);
		}

		#endregion


		#region IDispose

		public void Dispose() {
			p_Log.Verbose(nameof(Dispose) + "()");

			// For Desktop scope IsRegistered reflects whether Triggered has listeners, so it is
			// checked before Triggered is cleared.
			if (this.IsRegistered)
				this.Unregister();

			this.Triggered = null;
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing) {}

		#endregion


		#region Updates / Performed by Event Loop

		public void Update(
			KeyModifier modifiers,
			KeyChar keyChar
		) {
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("{0}({1}, {2})", nameof(Update), modifiers, keyChar));

			//////////
			// Unregister
			/////
			bool wasRegistered = false;
			// The old binding must be released before the fields change, since the platform
			// unregister works from the current modifiers and key.
			if (this.IsRegistered) {
				wasRegistered = this.Unregister();
			}
			

			//////////
			// Update
			/////
			p_modifiers = modifiers;
			p_keyChar = keyChar;


			//////////
			// Re-Register
			/////
			if (wasRegistered) {
				// Re-registration happens only if the unregister succeeded, so a hotkey that was
				// not registered stays unregistered after Update.
				this.Register();
			}
		}

		/// <summary>
		/// Modifiers match when every requested flag is set on this hotkey, extra flags allowed: a
		/// Ctrl|Shift hotkey matches a query for Ctrl, but a Ctrl hotkey does not match Ctrl|Shift.
		/// A null or empty label matches any label.
		/// </summary>
		public bool IsMatch(
			string label,
			KeyModifier modifiers,
			KeyChar keyChar
		) {
			//////////
			// Fail if not registered
			/////
			if (!m_isRegistered)
				return false;

			//////////
			// Check Label
			/////
			if (!string.IsNullOrEmpty(label) && label != p_label)
				return false;

			//////////
			// Check Modifiers
			/////
			if ((p_modifiers & modifiers) != modifiers)
				return false;

			//////////
			// Compare Key
			/////
			return p_keyChar == keyChar;
		}

		/// <summary>
		/// With KeyChar.Null (no key) nothing is registered and false is returned.
		/// </summary>
		public bool Register() {
			// Calling Register on a hotkey that is already registered returns true without a
			// second platform call.
			p_Log.Verbose(nameof(Register) + "()");

			//skip if this shortcut cant be registered
			if (p_keyChar == default(KeyChar))
				return false;

			//////////
			// Check Event Loop Mode
			/////
			if (p_scope == HotKeyScope.Desktop || m_isRegistered) {
				//will be performed by event loop
				//fake true result
				m_isRegistered = true;
				return true;
			}

			//////////
			// Perform Register
			/////
			//platform
			if (this.RegisterInternal()) {
				m_isRegistered = true;
				return true;
			}
			return false;
		}

		public bool Trigger(HotKeyUserToken state) {
			if (p_Log.IsVerboseEnabled)
				p_Log.Verbose(string.Format("{0}({1})", nameof(Trigger), state));

			// This checks the internal flag, not IsRegistered, so a Desktop hotkey fires only
			// after Register, whatever its listeners.
			if (!m_isRegistered)
				return false;

			//check we actually have any listeners
			var triggered = this.Triggered;
			if (triggered == null) {
				p_Log.Info("no event listener for " + nameof(this.Triggered) + " event");
				return false;
			}

			//fire evt
			try {
				// Listener exceptions are logged and rethrown to the caller.
				triggered(this, new HotKeyEventArgs(state));
				//success, even if no one handles the event
				return true;
			}
			catch (Exception ex) {
				p_Log.Error("unhandled exception when attempting to trigger event", ex);
				throw;
			}
		}

		public bool Unregister() {
			p_Log.Verbose(nameof(Unregister) + "()");

			//////////
			// Check Event Loop Mode
			/////
			if (p_scope == HotKeyScope.Desktop || !m_isRegistered) {
				//will be performed by event loop
				//fake true result
				m_isRegistered = false;
				return true;
			}

			//////////
			// Perform Unregister
			/////
			//platform
			if (this.UnregisterInternal()) {
				m_isRegistered = false;
				return true;
			}
			return false;
		}

		protected abstract bool RegisterInternal();
		protected abstract bool UnregisterInternal();

		#endregion


		#region Properties

		public int Id {
			get { return p_id; }
		} protected readonly int p_id;
		private static int ms_idCounter;

		/// <summary>
		/// Desktop-scoped hotkeys report registration by listener presence, since their matching is
		/// left to the event loop.
		/// </summary>
		public bool IsRegistered {
			get {
				if (p_scope != HotKeyScope.Desktop) {
					return m_isRegistered;
				}
				else {
					return this.Triggered != null;
				}
			}
		}
		private bool m_isRegistered;

		public KeyChar KeyChar {
			get { return p_keyChar; }
		} protected KeyChar p_keyChar;

		public string Label {
			get { return p_label; }
		} protected readonly string p_label;

		protected readonly LogWriter p_Log;

		public KeyModifier Modifiers {
			get { return p_modifiers; }
		} protected KeyModifier p_modifiers;


		public HotKeyScope Scope {
			get { return p_scope; }
		} protected readonly HotKeyScope p_scope;

		public HotKeyUserToken UserToken { get; set; }

		#endregion


		#region Events

		public event EventHandler<HotKeyEventArgs> Triggered;

		#endregion
	}

}
