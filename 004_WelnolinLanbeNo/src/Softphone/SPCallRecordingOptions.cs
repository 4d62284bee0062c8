namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// The call recording options used when starting a call recording.
	/// 
	/// <para>
	/// This is an opaque type (not a wire-level data type).
	/// </para>
	/// </summary>
	public struct SPCallRecordingOptions
	{
		/// <summary>
		/// The default options to use when starting a call recording.
		/// </summary>
		public static readonly SPCallRecordingOptions Default;
	}

}
