/*
 * Keeps one running instance per application name and forwards a later launch's arguments to that
 * instance. The constructor tries to own a named session mutex. DetectMode then does one of two
 * things. The owner binds a UDP socket on a free port and stores that port in the internal
 * configuration. Any other instance reads the stored port and sends its tab-joined arguments to
 * loopback. Received datagrams are split back into arguments for the application. Dispose clears
 * the stored port and releases the mutex if this instance owns it.
 */
using Welnolin.Net;
using System;
using System.Text;
using System.Threading;

using static System.FormattableString;

namespace Welnolin
{
    sealed class SingleInstanceBroker : UdpSocketDataHandler, IDisposable
    {
        const string HOST = "127.0.0.1";

        readonly bool m_doRelease;
        readonly bool m_isMaster;
        readonly LogWriter m_Log;
        readonly Mutex m_Mutex;
        readonly UdpSocket m_Socket;

        public SingleInstanceBroker(LogWriter log, Platform platform)
        {
            Constraints.NotNull(log, nameof(log));
            Constraints.NotNull(platform, nameof(platform));

            m_Log = log;
            m_Socket = platform.Networking.CreateUdpSocket(AF.IPv4, this);
            m_Socket.UsePortMapper = false;

            try
            {
                var name = @"Local\Welnolin" + platform.Settings.ApplicationName;

                // The mutex is requested with initial ownership and the wait lasts up to one
                // second. A process that creates the mutex, or takes it during that second,
                // becomes master; if another process keeps holding it, the wait times out.
                m_Mutex = new Mutex(true, name);
                m_isMaster = m_Mutex.WaitOne(1000);
                if (m_isMaster)
                    m_doRelease = true;
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex, left by a process that exited without releasing it, is still
                // acquired by the wait. This instance therefore becomes master and must release it
                // on Dispose.
                m_doRelease = true;
                m_isMaster = true;
            }

            if (log.IsVerboseEnabled)
                log.Verbose($"Mutex: managed thread id: {Environment.CurrentManagedThreadId}");
        }

        public Mode DetectMode(string[] args)
        {
            if (m_isMaster)
            {
                if (ArgsContains(args, "dontstart"))
                {
                    m_Log.Info($"received 'dontstart' argument");
                    return Mode.Slave;
                }
                // Binding port 0 lets the system pick a free port; a failed bind reports Error.
                if (!m_Socket.Bind(0))
                    return Mode.Error;

                var localPort = m_Socket.BoundPort;
                SetConfigurationLocalPort(localPort);

                return Mode.Master;
            }

            // With no arguments there is nothing to forward, so a second launch just reports
            // Slave.
            if (args.Length == 0) 
                return Mode.Slave;

            var masterPort = GetConfigurationLocalPort();
            // A stored port of 0 means no master has saved a port, or the master cleared it on
            // exit, so there is nobody to send to.
            if (masterPort <= 0)
                return Mode.Error;

            m_Socket.SetRemoteEndPoint(HOST, masterPort);
            var text = string.Join("\t", args);
            var tx = Encoding.UTF8.GetBytes(text, 0, text.Length, m_Socket.SendBuffer, 0);
            m_Socket.Send(tx);

            return Mode.Slave;
        }

        public void Dispose()
        {
            using (m_Mutex)
            using (m_Socket)
            {
                if (m_isMaster)
                {
                    // Resetting the stored port to 0 makes later launches report Error instead of
                    // sending to a closed socket.
                    SetConfigurationLocalPort(0);
                    if (m_doRelease)
                    {
                        if (m_Log.IsVerboseEnabled)
                            m_Log.Verbose($"ReleaseMutex: managed thread id: {Environment.CurrentManagedThreadId}");
                        try
                        {
                            m_Mutex.ReleaseMutex();
                        }
                        catch (Exception e)
                        {
                            m_Log.Info($"failed to release mutex: {e.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches the name after a single '-' or '/' or after "--", ignoring case. For example,
        /// "--DontStart" has length 9+2 and starts with "--", so it matches; "xdontstart" has
        /// length 9+1 and starts with 'x', so it does not.
        /// </summary>
        bool ArgsContains(string[] args, string name)
        {
            for (int i = 0, n = args.Length; i < n; i++)
            {
                var arg = args[i];
                if (arg.EndsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    if (arg.Length == name.Length + 1)
                    {
                        if (arg[0] == '-' || arg[0] == '/')
                            return true;
                    }
                    else if (arg.Length == name.Length + 2)
                    {
                        if (arg[0] == '-' && arg[1] == '-')
                            return true;
                    }
                }
            }

            return false;
        }

        int GetConfigurationLocalPort()
        {
            return Platform.Current.InternalConfiguration.GetValue("SingleInstanceBroker.LocalPort", 0);
        }

        void SetConfigurationLocalPort(int localPort)
        {
            Platform.Current.InternalConfiguration.Set("SingleInstanceBroker.LocalPort", localPort);

            if (Platform.Current.Configuration.HasBeenModified)
                ((IO.ConfigurationStorage)Platform.Current.Configuration).WriteAsync().Forget();
        }

        void UdpSocketDataHandler.DataReceived(UdpSocket socket, int rx, TransportAddress remoteAddress)
        {
            if (remoteAddress.Host != HOST || rx <= 0)
                return;

            var text = Encoding.UTF8.GetString(socket.ReceiveBuffer, 0, rx);
            if (m_Log.IsVerboseEnabled)
                m_Log.Verbose($"received text: {text}");

            // Splitting on tabs reverses the join done by the sending instance in DetectMode.
            var args = text.Split('\t');
            var application = Platform.Current.Settings.Application;
            if (application == null)
                return;

            // Exceptions from the application are logged and not rethrown, so they never escape
            // the socket's receive handler.
            try
            {
                application.ArgumentsReceived(args);
            }
            catch (Exception e)
            {
                m_Log.Error($"unhandled exception when processing arguments: {text}", e);
            }
        }

        public enum Mode
        {
            Error, 
            Slave, 
            Master
        }
    }
}
