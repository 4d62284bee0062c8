/*
 * Attaches sockets to Windows QoS flows that are tagged as voice traffic. One process-wide
 * instance, created by Initialize, opens a single QoS handle. If opening fails, the handle stays
 * default and Setup returns null. Setup converts the remote endpoint into a native IPv4 or IPv6
 * socket address, adds the socket to a flow and returns a Flow whose Dispose removes the socket
 * from that flow through the shared handle. Flows need to be disposed before the handler, because
 * closing the handler closes the handle they use.
 */
using System;
using System.Net;
using System.Net.Sockets;
using static Welnolin.Runtime.Platform.ClassicWindowsDesktop.Win32SDK;
using Exports = Welnolin.Runtime.Platform.ClassicWindowsDesktop.Win32SDK;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Net
{
    internal sealed class _QoSHandler : IDisposable
    {
        private readonly unsafe HANDLE* m_handle;
        /// <summary>
        /// Stays null until Initialize runs, so Instance returns null before that.
        /// </summary>
        private static _QoSHandler ms_Instance;
        private readonly LogWriter m_Log;

        public static _QoSHandler Instance => ms_Instance;

        private unsafe _QoSHandler(LogWriter log) {
            m_Log = log;
            HANDLE* handle = default;

            try {
                // The version is passed by address, so the value logged after a successful call is
                // the one left by QOSCreateHandle.
                UInt32 version = 1;
                if (Exports.QOSCreateHandle(&version, &handle)) {
                    if (m_Log.IsVerboseEnabled) m_Log.Verbose("QoS version: " + version);
                    m_handle = handle;
                } else m_Log.Info("failed to initialize QoS");
            } catch (Exception e) { log.Warn("unable to load create handle for QoS: " + e.Message); }
        }

        public unsafe void Dispose() {
            m_Log.Verbose("Dispose()");
            if (m_handle != default) Exports.QOSCloseHandle(m_handle);
        }

        public static void Initialize(LogWriter log) {
            // Later calls keep the first instance and ignore the log they pass.
            if(ms_Instance == null) ms_Instance = new _QoSHandler(log);
        }

        public unsafe IDisposable Setup(Socket socket, IPEndPoint remoteEP) {
            socket.NotNull(nameof(socket));
            remoteEP.NotNull(nameof(remoteEP));

            if (m_Log.IsVerboseEnabled) m_Log.Verbose($"Setup({socket}, {remoteEP})");

            if (m_handle == default) return null;

            void* _remoteEP;
            UInt32 flowId, socketId;

            if (remoteEP.AddressFamily == AddressFamily.InterNetwork) {
                SOCKADDR_4 remote = SOCKADDR_4.Create(remoteEP);
                _remoteEP = &remote;
            } else if (remoteEP.AddressFamily == AddressFamily.InterNetworkV6) {
                SOCKADDR_6 remote = SOCKADDR_6.Create(remoteEP);
                _remoteEP = &remote;
            } else {
                m_Log.Warn($"unsupported address family: {remoteEP.AddressFamily}");
                return null;
            }

            flowId = default;
            // The native socket handle is narrowed to the 32-bit value that QOSAddSocketToFlow
            // takes.
            socketId = (UInt32)socket.Handle.ToInt64();
            // flowId starts at zero, which asks for a new flow; on success the call writes the new
            // flow's id into it.
            if (Exports.QOSAddSocketToFlow(m_handle, socketId, _remoteEP, (UInt32)QOS_TRAFFIC_TYPE.QOSTrafficTypeVoice,  (UInt32)QOS_NON_ADAPTIVE_FLOW.QOSNonAdaptiveFlow /* Controllable; use bitrate and DSCP values */, &flowId)) {
                m_Log.Info($"QoS setup for socket {socketId} to endpoint {remoteEP}");
                // The returned Flow logs under a child log named after the flow id.
                return new Flow(m_Log[flowId.ToString()], this, flowId, socketId);
            }

            m_Log.Info($"unable to setup QoS for socket {socketId} to endpoint {remoteEP}");
            return null;
        }

        private sealed class Flow : IDisposable
        {
            private readonly _QoSHandler m_Handler;
            private readonly UInt32 m_id;
            private readonly LogWriter m_Log;
            private readonly UInt32 m_socket;

            public Flow(LogWriter log, _QoSHandler handler, UInt32 id, UInt32 socket) {
                m_Log = log;
                m_Handler = handler;
                m_id = id;
                m_socket = socket;
            }

            public unsafe void Dispose() {
                m_Log.Verbose("Dispose()");
                // Uses the handler's shared handle and passes zero as the last argument; a failure
                // is only logged.
                if (Exports.QOSRemoveSocketFromFlow(m_Handler.m_handle, m_socket, m_id, 0)) m_Log.Debug("QoS removed from socket");
                else m_Log.Info("failed to remove QoS from socket");
            }
        }
    }
}
