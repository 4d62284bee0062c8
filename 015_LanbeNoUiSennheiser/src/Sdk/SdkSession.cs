using System;
using Welnolin;
using LanbeNo.Ui.Sennheiser.Configuration;
using LanbeNo.Ui.Sennheiser.Events;
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using LanbeNo.Ui.Sennheiser.Packages.Request;
using LanbeNo.Ui.Sennheiser.Packages.Response;

namespace LanbeNo.Ui.Sennheiser.Sdk
{
    /// <summary>
    /// The SDK installed in installDir: its program, started when it is not running yet, and the
    /// socket to it on the ports its configuration names.
    /// </summary>
    internal class SdkSession : ISdkSession
    {
        private readonly IConfigurationManager _configuration;
        private readonly ISdkProcess _process;
        private readonly ISdkChannel _channel;

        public event EventHandler<EventReceivedEventArgs> EventReceived;
        public event EventHandler<SdkProcessEventArgs> ProcessEvent;
        public event EventHandler<SdkSocketEventArgs> SocketEvent;

        public SdkSession(string installDir)
        {
            var log = Platform.Current.GetLogWriter("Sennheiser")["SDK: "];
            _configuration = new ConfigurationManager(installDir, log);
            _process = new SdkProcess(installDir, log);
            _channel = new SdkChannel(log);

            // Events are forwarded with this session as the sender.
            _process.ProcessEvent += (sender, e) => ProcessEvent?.Invoke(this, e);
            _channel.SocketEvent += (sender, e) => SocketEvent?.Invoke(this, e);
            _channel.EventReceived += (sender, e) => EventReceived?.Invoke(this, e);

            // The constructor only starts the program. The socket opens only when Connect is
            // called.
            Start();
        }

        public bool IsProcessRunning => _process.IsRunning;

        public bool IsConnectedToProcess => _channel.IsConnected;

        public bool Connect() => _channel.Connect(_configuration.Ports);

        public bool Start() => _process.Start();

        public bool Stop() => _process.Stop();

        public T Send<T>(ReqBase<T> req) where T : AckBase => _channel.Send(req);

        public T Send<T>(ReqSfBase<T> req) where T : AckBase => _channel.Send(req);

        public bool Send(RespBase resp) => _channel.Send(resp);

        public void Dispose()
        {
            // The channel is closed first, so the terminate request reaches the program before a
            // program started here is killed.
            _channel.Dispose();
            _process.Dispose();
            _configuration.Dispose();
        }
    }
}
