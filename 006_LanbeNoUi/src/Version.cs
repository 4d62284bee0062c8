/*
 * Caches once whether the OS version is 6.2 or later.
 */
using System;

namespace LanbeNo.Ui
{
	public static class Version
	{
		public static bool IsWindows8OrLater { get; } = System.Environment.OSVersion.Version.CompareTo(new System.Version(6, 2)) >= 0;
	}
}
