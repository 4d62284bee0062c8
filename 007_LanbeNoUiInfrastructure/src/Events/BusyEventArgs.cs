using System;

namespace LanbeNo.Ui.Infrastructure.Events
{
	using System.Diagnostics;

	/// <summary>
	/// Used for event <see cref="GlobalEvents.BusyIndicationSubscriberContract"/>
	/// </summary>
	[DebuggerStepThrough]
	public class BusyEventArgs:EventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="numBusyOperations"></param>
		public BusyEventArgs(int numBusyOperations = 0)
		{
			// Zero is the default and means no operations are busy.
			NumBusyOperations = numBusyOperations;
		}
		
		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// This is the number of operations still in progress.
		/// </summary>
		public int NumBusyOperations { get; }

		#endregion
	}
}
