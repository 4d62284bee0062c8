namespace LanbeNo.Ui.Infrastructure.Events {
	/// <summary>
	/// User instance has changed
	/// </summary>
	public class UserInstanceChangedEventArgs
	{
		#region Constructors and Destructors

		#region Constructors

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="newInstance"></param>
		/// <param name="oldInstance"></param>
		public UserInstanceChangedEventArgs(IUser newInstance, IUser oldInstance)
		{
			// Both users are kept so that subscribers can unhook from the old instance and attach
			// to the new one.
			NewInstance = newInstance;
			// Either instance may be null, for example when no user was set before or none is set
			// afterwards; nothing here checks for it.
			OldInstance = oldInstance;
		}

		#endregion

		#endregion

		#region Public Properties

		/// <summary>
		/// <see cref="IUser" />
		/// </summary>
		public IUser NewInstance { get; }

		/// <summary>
		/// <see cref="IUser" />
		/// </summary>
		public IUser OldInstance { get; }

		#endregion
	}
}
