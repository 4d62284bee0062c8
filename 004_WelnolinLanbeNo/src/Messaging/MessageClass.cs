namespace Welnolin.LanbeNo.Messaging {
	/// <summary>
	/// <para>Typed string constants for known roles.</para>
	/// </summary>
	public sealed class MessageClass {
		/// <summary>
		/// <para>Fax message class.</para>
		/// </summary>
		public const string Fax = "Fax";

		/// <summary>
		/// <para>Voice message class.</para>
		/// </summary>
		public const string Voice = "Voice";
	}
}
