/*
 * Logs details from a headset COM session: the session's plugin name and id, incoming call
 * requests with the contact's name and id, and call state changes. Each message is written only
 * when verbose logging is enabled, so the string building is skipped otherwise.
 */
using Welnolin;
using Interop.Plantronics;
using System;

namespace LanbeNo.Ui.Plantronics
{
    internal partial class SessionEventsListener : IDisposable
    {
        LogWriter _log;
        private readonly COMSession _session;
        private ICOMCallEvents_Event _callEvents;
        private bool _disposed;

        private void PrintSessionInfo()
        {
            // A null session produces no output instead of failing on the property reads below.
            if (_session == null)
                return;

            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("********************* Session Information ******************** ");
                _log.Verbose("Plugin Name:    " + _session.PluginName);
                _log.Verbose("Session Id:     " + _session.SessionId);
                _log.Verbose("************************************************************* ");
            }
        }

        private void OnCallRequested(COMCallRequestEventArgs callRequestedEventArgs)
        {
            // The null-conditional check skips both a null argument and a request without a
            // contact, so either case logs nothing.
            if (callRequestedEventArgs?.contact != null && _log.IsVerboseEnabled)
            {
                _log.Verbose("Received call request from: " + callRequestedEventArgs.contact.Name + " id: " + callRequestedEventArgs.contact.Id);
            }
        }

        private void OnCallStateChanged(COMCallEventArgs callEventArgs)
        {
            if ((callEventArgs != null) && _log.IsVerboseEnabled)
            {
                _log.Verbose("Call state changed: " + callEventArgs.CallState);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Finalization is suppressed because cleanup has already been done explicitly.
            GC.SuppressFinalize(this);
        }
    }
}
