/*
 * Disposable contract for the link to the SDK. Connect takes a list of ports. The Send overloads
 * return a typed acknowledgement for requests, or a success flag for responses. Two events report
 * incoming packets and socket state.
 */
using System;
using System.Collections.Generic;
using LanbeNo.Ui.Sennheiser.Events;
using LanbeNo.Ui.Sennheiser.Packages.Acknowledge;
using LanbeNo.Ui.Sennheiser.Packages.Request;
using LanbeNo.Ui.Sennheiser.Packages.Response;

namespace LanbeNo.Ui.Sennheiser.Sdk
{
    internal interface ISdkChannel : IDisposable
    {
        event EventHandler<EventReceivedEventArgs> EventReceived;
        event EventHandler<SdkSocketEventArgs> SocketEvent;
        int SFID { get; }
        bool IsConnected { get; }
        bool Connect(IReadOnlyList<int> ports);
        /// <summary>
        /// The request's generic argument fixes which AckBase subtype comes back, so callers get
        /// the matching acknowledgement without a cast.
        /// </summary>
        T Send<T>(ReqBase<T> request) where T : AckBase;
        T Send<T>(ReqSfBase<T> request) where T : AckBase;
        bool Send(RespBase response);
    }
}
