using System;

namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	/// Provides data about the added message.
	/// </summary>
	public class VoicemailAddedEventArgs : EventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="message"></param>
		[DebuggerStepThrough]
		public VoicemailAddedEventArgs(IVoicemail message)
		{
			// The message is stored as given and may be null; subscribers have to check for that
			// themselves.
			Message = message;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// <see cref="IVoicemail"/>
		/// </summary>
		public IVoicemail Message { get; }

		#endregion
	}
}
