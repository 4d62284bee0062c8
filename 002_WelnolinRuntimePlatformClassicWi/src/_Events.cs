/*
 * Counts enabled media devices across threads. It raises the process priority to High when the
 * count goes from zero to one, and returns it to Normal when the count falls back to zero. Both
 * entry points do nothing until Welnolin.Platform has been initialized, so calls made earlier
 * never touch the count.
 */
using System.Diagnostics;
using System.Threading;

using Welnolin.Media;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
    internal static class _Events {

        /// <summary>
        /// Interlocked updates keep concurrent enable and disable calls from losing counts. Only
        /// the zero-to-one and one-to-zero steps change priority, so a second device being enabled
        /// changes nothing.
        /// </summary>
        private static int ms_devicesEnabled;

        private static bool HasBeenInitialized {
            get { return Welnolin.Platform.HasBeenInitialized; }
        }

        private static LogWriter LogWriter {
            get { return Welnolin.Platform.Current.PlatformLogWriter; }
        }

        public static void MediaDeviceDisabled(MediaDevice device) {
            if (!HasBeenInitialized) {
                return;
            }

            if (Interlocked.Decrement(ref ms_devicesEnabled) == 0) {
                LogWriter log = LogWriter;
                if (log.IsVerboseEnabled) {
                    log.Verbose("setting process priority to Normal due to all devices disabled");
                }
                _OperatingSystem.SetProcessPriority(ProcessPriorityClass.Normal);
            }
        }

        public static void MediaDeviceEnabled(MediaDevice device) {
            if (!HasBeenInitialized) {
                return;
            }

            if (Interlocked.Increment(ref ms_devicesEnabled) == 1) {
                LogWriter log = LogWriter;
                if (log.IsVerboseEnabled) {
                    log.Verbose("setting process priority to High due to enabled device");
                }
                _OperatingSystem.SetProcessPriority(ProcessPriorityClass.High);
            }
        }

        [Conditional("DEBUG")]
        private static void InternalAudit(string caller, params object[] args) {
        }
    }
}
