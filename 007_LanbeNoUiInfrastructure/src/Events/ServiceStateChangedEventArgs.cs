namespace LanbeNo.Ui.Infrastructure.Events {
	using System.Diagnostics;

	/// <summary>
	/// <see cref="GlobalEvents.ServiceStateChangedEvent"/>
	/// </summary>
	[DebuggerStepThrough]
	public class ServiceStateChangedEventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="service"></param>
		public ServiceStateChangedEventArgs(ILanbeNoService service)
		{
			// The service reference is stored as given, so subscribers read its current state from
			// the service itself rather than from a snapshot.
			Service = service;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// The service on which this event is raised.
		/// </summary>
		public ILanbeNoService Service { get;}

		#endregion
	}
}
