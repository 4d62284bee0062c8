/*
 * Disposable contract whose members mirror ISdkProcess (Start, Stop, a running flag and
 * ProcessEvent) and ISdkChannel (the packet and socket events, a connection flag and the three
 * Send overloads). It differs from ISdkChannel in that Connect takes no port list.
 */
using System;
using LanbeNo.Ui.Sennheiser.Events;
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using LanbeNo.Ui.Sennheiser.Packages.Request;
using LanbeNo.Ui.Sennheiser.Packages.Response;

namespace LanbeNo.Ui.Sennheiser.Sdk
{
    internal interface ISdkSession : IDisposable
    {
        event EventHandler<EventReceivedEventArgs> EventReceived;
        event EventHandler<SdkProcessEventArgs> ProcessEvent;
        event EventHandler<SdkSocketEventArgs> SocketEvent;
        bool IsProcessRunning { get; }
        bool IsConnectedToProcess { get; }
        bool Connect();
        bool Start();
        bool Stop();
        T Send<T>(ReqBase<T> req) where T : AckBase;
        T Send<T>(ReqSfBase<T> req) where T : AckBase;
        bool Send(RespBase resp);
    }
}
