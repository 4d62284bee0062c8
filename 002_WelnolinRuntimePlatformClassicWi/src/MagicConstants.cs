namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
	/// <summary>
	/// Limits from the Windows SDK headers.
	/// </summary>
	internal static class MagicConstants {
		/// <summary>
		/// limits.h UINT_MAX; as a WinINet cache filter it selects every entry type.
		/// </summary>
		public const uint UINT_MAX = 0xffffffff;
	}
}
