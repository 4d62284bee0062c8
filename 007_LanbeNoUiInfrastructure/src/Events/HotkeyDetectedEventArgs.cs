using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// Event arguments for the <see cref="GlobalEvents.HotkeyDetectedEvent" /> event.
	/// </summary>
	[DebuggerStepThrough]
	public class HotkeyDetectedEventArgs : EventArgs, IHotkeyDetectedEventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="action"></param>
		/// <param name="hotkey"></param>
		/// <param name="state"></param>
		/// <param name="data"></param>
		public HotkeyDetectedEventArgs(HotkeyAction action, IHotkey hotkey, HotkeyState state, object data = null) {
			// Data is optional, and HaveData is true only when it is not null.
			Action = action;
			State = state;
			Hotkey = hotkey;
			Data = data;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// <see cref="HotkeyAction" />
		/// </summary>
		public HotkeyAction Action { get;}

		/// <summary>
		/// <see cref="IHotkey" />
		/// </summary>
		public IHotkey Hotkey { get;}

		/// <summary>
		/// <see cref="HotkeyState" />
		/// </summary>
		public HotkeyState State { get;}

		/// <summary>
		/// Context data that was given when the hotkey was created.
		/// </summary>
		public object Data { get;}

		/// <summary>
		/// True if there is actual data in the Data property.
		/// </summary>
		public bool HaveData {
			// A boxed value such as 0 or false still counts as data here.
			get {
				return Data != null;
			}
		}

		#endregion
	}
}
