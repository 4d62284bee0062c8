/*
 * Represents one party in a call as a bindable, disposable entity that also carries the shared
 * call-control operations. It exposes read-only call state with the prior state and disconnect
 * cause, direction, root and active member names and addresses with presence flags, timing,
 * capabilities, recording state and an EIDIdentity, plus a CallStateChanged event.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Welnolin.LanbeNo.Security;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure.Events;

// ReSharper disable once CheckNamespace
namespace LanbeNo.Ui.Infrastructure
{
    public interface ICallPartyMember : ILanbeNoObject, IEntity, INotifyPropertyChanged, ICallMethods, IDisposable
    {
        event EventHandler<CallStateChangedEventArgs> CallStateChanged;

        ICall Call { get; }
        BitmapImage Image { get; }
        SPCallDirection Direction { get; }
        SPCallState CallState { get; }

        /// <summary>
        /// Keeping the previous state next to CallState lets consumers tell which transition
        /// happened.
        /// </summary>
        SPCallState OldCallState { get; }
        SPCallDisconnectCause DisconnectCause { get; }

        string CallStateDescription { get; }

        string RootMemberName { get; }
        bool HasRootMemberName { get; }
        string RootMemberAddress { get; }
        bool HasRootMemberAddress { get; }

        bool IsConnected { get; }
        bool IsRinging { get; }
        bool IsForwarded { get; }

        CallCapabilities Capabilities { get; }

        string ActiveMemberAddress { get; }
        bool HasActiveMemberAddress { get; }
        string ActiveMemberName { get; }
        bool HasActiveMemberName { get; }

        bool IsInboundCall { get; }
        bool IsOutboundCall { get; }

        DateTime ConnectedAt { get; }
        TimeSpan Duration { get; }

        CallMemberType MemberType { get; }

        bool IsLocalPart { get; }
        bool IsRemotePart { get; }

        bool HaveAudioCodec { get; }

        SPCallRecordingState RecordingState { get; }
        EIDIdentity EIDIdentity { get; }

        /// <summary>
        /// Takes an ssn string and returns a string result asynchronously.
        /// </summary>
        Task<string> VerifyIdentityAsync(string ssn);
    }
}
