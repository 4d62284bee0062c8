using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	/// Event arguments data for <see cref="ILanbeNoEvents.BeingAddressed"/> and <see cref="GlobalEvents.BeingClsoed"/>
	/// </summary>
	[DebuggerStepThrough]
	public class CallEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="call"></param>
		/// <param name="modifiedCallPartyMember"></param>
		public CallEventArgs(ICall call, ICallPartyMember modifiedCallPartyMember) {
			// The call and the party member are stored independently of each other. The member may
			// be null when a change concerns the call as a whole.
			Call = call;
			// Nothing checks that this member belongs to the call given above.
			ModifiedCallPartyMember = modifiedCallPartyMember;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets the <see cref="ICall" />
		/// </summary>
		public ICall Call { get;}

		/// <summary>
		/// Gets the <see cref="ICallPartyMember" />
		/// </summary>
		public ICallPartyMember ModifiedCallPartyMember { get;}

		#endregion
	}
}
