/*
 * Builds the one platform that every platform-dependent test in the run uses. Start checks a field
 * under a lock and, on the first call only, creates the log folder, initializes the platform with
 * the settings below and configures it. It then keeps Platform.Current and hooks its disposal to
 * the unload of the domain. Later calls return the kept instance, so tests that run in parallel
 * share one platform.
 */
using System;
using System.IO;
using Welnolin;
using Welnolin.Log;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop;

namespace LanbeNo.Tests.Platform
{
    /// <summary>
    /// Starts the program's own platform (CWDPlatform, which configures under Mono) once for the
    /// whole test run, with its logs in a fresh folder under the temp path.
    /// </summary>
    internal static class ProgramPlatform
    {
        /// <summary>
        /// A new GUID per run gives each run its own folder, which ProgramEntry also builds on.
        /// </summary>
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "LanbeNo.Tests-" + Guid.NewGuid().ToString("N"));
        private static readonly object ms_lock = new object();
        private static global::Welnolin.Platform ms_Platform;

        public static global::Welnolin.Platform Start()
        {
            // The lock stops two tests that start at once from initializing the platform twice.
            lock (ms_lock)
            {
                if (ms_Platform == null)
                {
                    Directory.CreateDirectory(Folder);
                    // Initialize must come first: Configure is called on Platform.Current, which
                    // only then holds the new platform.
                    CWDPlatform.Initialize(new Settings());
                    global::Welnolin.Platform.Current.Configure();
                    ms_Platform = global::Welnolin.Platform.Current;
                    // Close the platform (its logs and devices) with the test domain, before finalizers run.
                    AppDomain.CurrentDomain.DomainUnload += (s, e) => ms_Platform.Dispose();
                }
            }
            return ms_Platform;
        }

        private sealed class Settings : PlatformSettings
        {
            /// <summary>
            /// No application object and no application stream are given. The platform starts with
            /// the remaining settings only.
            /// </summary>
            public PlatformApplication Application => null;
            public string ApplicationId => "LanbeNo.Tests";
            public string ApplicationName => "Tests";
            public string ApplicationOwner => "LanbeNo.Tests";
            public Stream ApplicationStream => null;
            public Version ApplicationVersion => new Version(1, 0);
            public string ApplicationVersionSuffix => null;
            /// <summary>
            /// Logs go to the run's folder, created just before Initialize.
            /// </summary>
            public string CustomLogPath => Folder;
            public bool LogCurrentWorkingDirectory => true;
            public LogLevel LogLevel => LogLevel.Verbose;
            /// <summary>
            /// Each of these names is a log source. The SDK tests write under "Tests".
            /// </summary>
            public string[] LogSourceNames => new[] { "Tests", "Plantronics", "Sennheiser", "Outlook", "Health", "ContentService", "LanbeNo", "UI", "Headset", "Jabra", "BusyLight", "Yealink", "MediaPlayerRemote", "Update", "User", "Groups", "Monitor", "Audio", "Settings", "Images", "Calls", "NameResolution", "Search", "Contacts", "Main", "Lib", "Discovery", "Connection" };
        }
    }
}
