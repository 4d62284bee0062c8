namespace LanbeNo.Ui.Infrastructure.Events { 
    using System.Diagnostics;

	/// <summary>
	/// Arguments of the <see cref="NotificationClickedEventArgs" />
	/// </summary>
	[DebuggerStepThrough]
	public class NotificationClickedEventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Holds no data, since the click itself is the whole notification.
		/// </summary>
		public NotificationClickedEventArgs() { }

		#endregion

		#endregion
	}
}
