using System;

namespace LanbeNo.Ui.Infrastructure.Events {

	/// <summary>
	/// <see cref="EventArgs" /> for the event <see cref="GlobalEvents.ActivityTemplatesLoaded" />
	/// </summary>
	public class ActivityTemplatesLoadedEventArgs : EventArgs {
		/// <summary>
		/// The setter is public, so the value can be changed after publishing.
		/// </summary>
		public int NumberOfActivityTemplatesLoaded { get; set; }
	}
}
