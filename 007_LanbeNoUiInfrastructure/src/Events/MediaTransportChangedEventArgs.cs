/*
 * Immutable payload naming the media transport, stored once in the constructor and exposed
 * read-only.
 */
using System;

namespace LanbeNo.Ui.Infrastructure.Events
{
	using System.Diagnostics;

	[DebuggerStepThrough]
	public class MediaTransportChangedEventArgs : EventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		public MediaTransportChangedEventArgs(string transportName)
		{
			TransportName = transportName;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Holds the string exactly as passed; it may be null.
		/// </summary>
		public string TransportName { get; }

		#endregion
	}
}
