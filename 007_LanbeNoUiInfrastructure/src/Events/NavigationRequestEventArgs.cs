namespace LanbeNo.Ui.Infrastructure.Events {
    using System.Diagnostics;

	/// <summary>
	/// Lets the user navigate to a new region.
	/// </summary>
	public class NavigationRequestEventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="destination">
		/// <see cref="ShellViewVisibleRegion"/>
		/// </param>
		[DebuggerStepThrough]
		public NavigationRequestEventArgs(ShellViewVisibleRegion destination)
		{
			// The destination is fixed at construction, so every subscriber sees the same target
			// region for this request.
			Destination = destination;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// <see cref="ShellViewVisibleRegion"/>
		/// </summary>
		public ShellViewVisibleRegion Destination { get; }

		#endregion
	}
}
