using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Welnolin;
using Welnolin.Threading;
using LanbeNo.Ui.Sennheiser.Definitions;
using LanbeNo.Ui.Sennheiser.Events;
using LanbeNo.Ui.Sennheiser.Packages;
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using LanbeNo.Ui.Sennheiser.Packages.Events;
using LanbeNo.Ui.Sennheiser.Packages.Request;
using LanbeNo.Ui.Sennheiser.Packages.Response;

namespace LanbeNo.Ui.Sennheiser.Sdk
{
    /// <summary>
    /// The socket to the SDK program on this machine: NUL-terminated XML packets both ways. A
    /// request waits for the acknowledgement with its ReqID; events are raised in order on their
    /// own context, not on the reading thread, so a handler may send and wait in turn.
    /// </summary>
    internal class SdkChannel : ISdkChannel
    {
        /// <summary>
        /// Each request waits this many seconds for its acknowledgement before a Timeout result is
        /// made up.
        /// </summary>
        private const int AcknowledgeTimeoutSecs = 3;

        private readonly LogWriter _log;
        private readonly SynchronizationContext _events;
        private readonly object _lock = new object();
        private readonly Dictionary<int, AsyncState<AckBase>> _pending = new Dictionary<int, AsyncState<AckBase>>();
        private TcpClient _client;
        private NetworkStream _stream;
        private int _nextReqId;

        public event EventHandler<EventReceivedEventArgs> EventReceived;
        public event EventHandler<SdkSocketEventArgs> SocketEvent;

        public SdkChannel(LogWriter log)
        {
            _log = log;
            // The serialized context keeps events in arrival order and off the reader thread. The
            // reader can then keep delivering acknowledgements that a handler's own request is
            // waiting for.
            _events = Platform.Current.CreateSynchronizationContext(SynchronizationContextKind.Serialized, "Sennheiser SDK events");
        }

        public int SFID { get; private set; }

        public bool IsConnected => _stream != null;

        public bool Connect(IReadOnlyList<int> ports)
        {
            // When already connected this returns true without trying any port.
            if (IsConnected)
                return true;

            // Ports are tried in order and the first that accepts wins. If none accepts, the
            // result is false.
            foreach (var port in ports)
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                }
                catch (Exception e)
                {
                    client.Close();
                    if (_log.IsVerboseEnabled) _log.Verbose($"No SDK listening on port {port}: {e.Message}");
                    continue;
                }

                // Close compares against _client under the same lock, so a reader of an older
                // client cannot clear this connection.
                lock (_lock)
                {
                    _client = client;
                    _stream = client.GetStream();
                }
                // Each reader holds its own client, and its ending closes only that client.
                new Thread(() => Read(client)) { IsBackground = true, Name = "Sennheiser SDK reader" }.Start();
                _log.Info($"Connected to the SDK on port {port}");
                SocketEvent?.Invoke(this, new SdkSocketEventArgs(true));
                return true;
            }
            return false;
        }

        public T Send<T>(ReqBase<T> request) where T : AckBase
        {
            var ack = SendRequest<T>(request);
            // The connection's acknowledgement assigns the SFID that later requests carry.
            if (ack is AckEstablishConnection && ack.ReturnCode == ReturnCode.Success)
                SFID = ack.SfId;
            return ack;
        }

        public T Send<T>(ReqSfBase<T> request) where T : AckBase
        {
            request.SfId = SFID;
            return SendRequest<T>(request);
        }

        public bool Send(RespBase response)
        {
            return Write(response);
        }

        /// <summary>
        /// Null when the packet could not be sent; a request left unanswered comes back as an
        /// acknowledgement with ReturnCode.Timeout.
        /// </summary>
        private T SendRequest<T>(ReqBase request) where T : AckBase
        {
            var state = new AsyncState<AckBase>();
            // Interlocked gives concurrent senders distinct ids, starting at 1.
            request.ReqId = Interlocked.Increment(ref _nextReqId);
            // The request is registered before writing because its acknowledgement may arrive on
            // the reader thread before Write returns.
            lock (_lock)
                _pending[request.ReqId] = state;
            try
            {
                if (!Write(request))
                    return null;
                if (state.Wait(AcknowledgeTimeoutSecs))
                    return state.Result as T;

                _log.Warn($"No acknowledgement for {request.GetType().Name} (ReqID {request.ReqId})");
                // T needs a public parameterless constructor, or CreateInstance throws here.
                var timeout = Activator.CreateInstance<T>();
                timeout.ReqId = request.ReqId;
                timeout.SfId = SFID;
                timeout.ReturnCode = ReturnCode.Timeout;
                return timeout;
            }
            finally
            {
                // The entry is removed on every path, so an acknowledgement arriving later finds
                // no waiter and is ignored.
                lock (_lock)
                    _pending.Remove(request.ReqId);
            }
        }

        private bool Write(SchemaBase package)
        {
            // A local copy is taken because Close may set _stream to null meanwhile.
            var stream = _stream;
            if (stream == null)
                return false;

            try
            {
                var bytes = package.Serialize();
                // Locking the stream keeps packets sent from different threads from interleaving.
                lock (stream)
                    stream.Write(bytes.Array, bytes.Offset, bytes.Count);
                if (_log.IsVerboseEnabled) _log.Verbose("Sent " + package);
                return true;
            }
            catch (Exception e)
            {
                _log.Warn("Failed to send " + package.GetType().Name, e);
                return false;
            }
        }

        private void Read(TcpClient client)
        {
            var buffer = new byte[4096];
            var packet = new MemoryStream();
            try
            {
                var stream = client.GetStream();
                int count;
                // Read returns 0 when the SDK closes the socket; the loop ends and the finally
                // block closes the client.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (var i = 0; i < count; i++)
                    {
                        // A NUL ends a packet, and bytes are kept across reads. For example, reads
                        // of "AB\0C" and "D\0" give the packets "AB" and "CD". Consecutive NULs
                        // produce no empty packet.
                        if (buffer[i] != 0)
                        {
                            packet.WriteByte(buffer[i]);
                            continue;
                        }
                        if (packet.Length > 0)
                            Received(SchemaBase.Deserialize(new MemoryStream(packet.ToArray())));
                        packet.SetLength(0);
                    }
                }
            }
            catch (Exception e)
            {
                // Only a failure of the current connection is logged. A reader whose client was
                // already replaced or closed ends quietly.
                if (_client == client)
                    _log.Warn("Connection to the SDK failed", e);
            }
            finally
            {
                Close(client);
            }
        }

        private void Received(SchemaBase package)
        {
            if (_log.IsVerboseEnabled) _log.Verbose("Received " + package);

            switch (package)
            {
                case AckBase ack:
                    AsyncState<AckBase> state;
                    lock (_lock)
                        _pending.TryGetValue(ack.ReqId, out state);
                    state?.Complete(true, ack);
                    break;
                case EvtBase @event:
                    _events.Post(o => EventReceived?.Invoke(this, new EventReceivedEventArgs(@event)), null);
                    break;
            }
        }

        private void Close(TcpClient client)
        {
            lock (_lock)
            {
                // Only the current client is closed, so a second call for the same client returns
                // at once.
                if (_client != client)
                    return;
                _client = null;
                _stream = null;
            }
            client.Close();
            _log.Info("Disconnected from the SDK");
            SocketEvent?.Invoke(this, new SdkSocketEventArgs(false));
        }

        public void Dispose()
        {
            // This waits up to the acknowledgement timeout for the terminate reply before closing
            // the socket.
            if (IsConnected)
                Send(new ReqTerminateConnection());

            var client = _client;
            if (client != null)
                Close(client);
            EventReceived = null;
            SocketEvent = null;
        }
    }
}
