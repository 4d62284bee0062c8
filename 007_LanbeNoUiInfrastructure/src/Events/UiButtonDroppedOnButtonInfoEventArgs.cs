using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	/// Eventargs the event 'ButtonDroppedOnButtonInfoAvailable' which is send when a button has been dropped onto a listview item
	/// </summary>
	[DebuggerStepThrough]
	public class UiButtonDroppedOnButtonInfoEventArgs : EventArgs,IUiButtonDroppedOnButtonInfoEventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="buttonInfo"></param>
		public UiButtonDroppedOnButtonInfoEventArgs(UiButtonDroppedOnButtonInfo buttonInfo) {
			// The info is stored as given and is not checked for null.
			DroppedOnButtonInfo = buttonInfo;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// <see cref="UiButtonDroppedOnButtonInfo" />
		/// </summary>
		public UiButtonDroppedOnButtonInfo DroppedOnButtonInfo { get; }

		#endregion
	}
}
