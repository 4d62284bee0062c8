/*
 * Forwards complete System.Diagnostics trace lines as verbose entries to the Welnolin "ui" log.
 * Blank lines are skipped, as is everything when verbose logging is off.
 */
using System.Windows;

using Prism.Commands;

using Welnolin;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Prism.Events;
using LanbeNo.Ui.Services;

namespace LanbeNo.Ui
{
    public class DebugTraceListener : System.Diagnostics.TraceListener
    {
        private LogWriter _uiLog = null;

        #region TraceListener Overides

        /// <summary>
        /// Text written without a line ending is discarded; only WriteLine output reaches the log.
        /// </summary>
        public override void Write(string message)
        {

        }

        public override void WriteLine(string message)
        {
            // The writer is fetched on the first line, so the platform must be ready before
            // anything is traced.
            if (_uiLog == null)
                _uiLog = Welnolin.Platform.Current.GetLogWriter("ui")["DebugTraceListener"];

            if (_uiLog.IsVerboseEnabled && !string.IsNullOrWhiteSpace(message))
                _uiLog.Verbose(message);
        }

        #endregion
    }
}
