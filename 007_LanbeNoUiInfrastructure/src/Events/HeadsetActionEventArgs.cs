using System;

namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// The arguments for the <see cref="GlobalEvents.HeadsetActionEvent"/>
	/// </summary>
	[DebuggerStepThrough]
	public sealed class HeadsetActionEventArgs : EventArgs {
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="action"></param>
		/// <param name="parameter"></param>
		public HeadsetActionEventArgs(HeadsetAction action, string parameter = "") {
			// An empty string, not null, marks that there is no call, so HaveCallId gives false.
			CallId = string.Empty;
			Action = action;
			// The parameter defaults to an empty string, so it is never null unless a caller
			// passes null explicitly.
			Parameter = parameter;
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="callId"></param>
		/// <param name="action"></param>
		/// <param name="parameter"></param>
		public HeadsetActionEventArgs(string callId, HeadsetAction action, string parameter = "") {
			// This is stored as given; a whitespace-only id still makes HaveCallId return false.
			CallId = callId;
			Action = action;
			Parameter = parameter;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Get the callId
		/// </summary>
		public string CallId { get; }

		/// <summary>
		/// gets the <see cref="HeadsetAction"> HeadsetButton-state</see>
		/// </summary>
		public HeadsetAction Action { get; }

		/// <summary>
		/// Optional extra data for the action; an empty string when it is not supplied.
		/// </summary>
		public string Parameter { get; }

		/// <summary>
		/// Indiciates the presence of CallID
		/// </summary>
		public bool HaveCallId
		{
			get {
				// Whitespace-only ids count as absent. Example: " " gives false.
				return (string.IsNullOrWhiteSpace(CallId) == false);
			}
		}

		#endregion
	}
}
