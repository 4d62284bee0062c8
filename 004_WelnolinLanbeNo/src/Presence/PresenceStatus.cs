using System.ComponentModel;

	namespace Welnolin.LanbeNo.Presence
	{
		/// <summary>
		/// Unknown and Null follow the real statuses; Offline is the numeric default.
		/// </summary>
		[System.ComponentModel.DefaultValue(PresenceStatus.Unknown)]
		public enum PresenceStatus
		{
			Offline,
			Online,
			Away,
			Busy,
			DoNotDisturb,
			BeRightBack,
			IdleBusy,
			IdleOnline,
			Unavailable,
			Unknown,
			Null,
			AvailableOnExtension,
			BusyOnExtension,
			AlwaysOnline,
			AlwaysAvailable,
			// Teams availabilities the client shows for a user's Teams status.
			Available,
			AvailableInCall,
			NotForeground,
			Custom4512,
			OffWork,
			None
		}
	}
