using System;

namespace LanbeNo.Ui.Infrastructure.Events
{
	using System.Diagnostics;

	/// <summary>
	/// Health events come in two forms: a clear request for a domain or item, or a report that sets
	/// a state.
	/// </summary>
	[DebuggerStepThrough]
	public class HealthChangedEventArgs : EventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// A constructor that can be used for clearing items/domains
		/// </summary>
		/// <param name="clear"></param>
		/// <param name="domainId"></param>
		/// <param name="itemId"></param>
		/// <param name="displayNotification"></param>
		public HealthChangedEventArgs(bool clear, string domainId, string itemId = null, bool displayNotification = false)
		{
			// With clear set to false, this constructor gives an event that carries neither a
			// report nor a clear request.
			Clear = clear;
			DomainId = domainId;
			// A null item id with clear set to true means the whole domain is to be cleared.
			ItemId = itemId;
			// With no report, Description is "" and ItemState is Unknown.
			Report = null;
			DisplayNotification = displayNotification;
		}

		/// <summary>
		/// A constructor that can be used for setting a state/report
		/// </summary>
		/// <param name="domainId"></param>
		/// <param name="domainTitle"></param>
		/// <param name="report"></param>
		/// <param name="displayNotification"></param>
		public HealthChangedEventArgs(string domainId, string domainTitle, IHealthReport report, bool displayNotification = false)
		{
			// A report event never asks for a clear.
			Clear = false;
			DomainId = domainId;
			DomainTitle = domainTitle;
			DisplayNotification = displayNotification;
			// A null report is rejected only after the other fields have been assigned; the
			// partially built object is discarded when the exception is thrown.
			if (report == null)
				throw new ArgumentNullException("report", "Is not allowed to be NullOrWhiteSpace");

			// The item id always comes from the report, so one report updates exactly one item.
			ItemId = report.ObjectId;
			Report = report;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// Indicates whether this event is simply saying "clear domain or item"
		/// </summary>
		public bool Clear { get;}

		/// <summary>
		/// The domain identifier for the item(s) that where changed
		/// </summary>
		public string DomainId { get;}

		/// <summary>
		/// The title of the domain which should be shown on the UI
		/// </summary>
		public string DomainTitle { get;}

		/// <summary>
		/// The item identifier that where changed
		/// </summary>
		public string ItemId  { get;}

		/// <summary>
		/// Health Report
		/// </summary>
		public IHealthReport Report { get;}

		/// <summary>
		/// The title of the health report, or an empty string
		/// </summary>
		public string Description { get { return Report?.Title ?? ""; } }

		/// <summary>
		/// This controls whether a user-facing notification accompanies the change.
		/// </summary>
		public bool DisplayNotification { get;}

		/// <summary>
		/// Unknown is used when there is no report, as for clear events.
		/// </summary>
		public HealthStatus ItemState{ get { return Report?.State ?? HealthStatus.Unknown; } }

		#endregion
	}
}
