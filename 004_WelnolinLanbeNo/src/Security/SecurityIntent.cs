namespace Welnolin.LanbeNo.Security
{
	/// <summary>
	/// The security setting the intent.
	/// </summary>
	public enum SecurityIntent
	{
		/// <summary>
		/// The current user password.
		/// </summary>
		UserPassword = 1,

		/// <summary>
		/// The current user's PIN.
		/// </summary>
		UserPIN = 2
	}

}
