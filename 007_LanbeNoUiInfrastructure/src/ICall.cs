using System;
using System.Collections.Generic;
using System.ComponentModel;

using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Describes a call handled by the softphone
    /// </summary>
    public interface ICall : ICallMethods, ILanbeNoObject, IEntity, INotifyPropertyChanged, IDisposable
    {
        // Events

        /// <summary>
        /// Raised when the state of the call changes.
        /// </summary>
        event EventHandler<CallStateChangedEventArgs> CallStateChanged;

        /// <summary>
        /// Raised when the active call party changes.
        /// </summary>
        event EventHandler<ActiveCallPartyChangedEventArgs> ActiveCallPartyChanged;

        /// <summary>
        /// Raised when the members of the call change.
        /// </summary>
        event EventHandler<CollectionChangedEventArgs<ICallPartyMember>> MemberCollectionChanged;

        // Properties

        /// <summary>
        /// Gets the identifier of the call
        /// </summary>
        string CallId { get; }

        /// <summary>
        /// Gets the direction the call was initiated in
        /// </summary>
        SPCallDirection InitialDirection { get; }

        /// <summary>
        /// Gets whether the call is inbound
        /// </summary>
        bool IsInbound { get; }

        /// <summary>
        /// Gets the duration of the call
        /// </summary>
        TimeSpan Duration { get; }

        /// <summary>
        /// Gets the local member of the call
        /// </summary>
        ICallPartyMember LocalMember { get; }

        /// <summary>
        /// Gets the connected member of the call
        /// </summary>
        ICallPartyMember ConnectedMember { get; }

        /// <summary>
        /// Address and name of the remote party the call is with now.
        /// </summary>
        string ActiveMemberAddress { get; }

        string ActiveMemberName { get; }

        // Methods

        /// <summary>
        /// Answers the call
        /// </summary>
        bool Answer();

        /// <summary>
        /// Answers the call for the given party
        /// </summary>
        bool Answer(ICallPartyMember activeParty);

        /// <summary>
        /// Gets the remote members of the call
        /// </summary>
        ICallPartyMember[] GetRemoteMembers();

        /// <summary>
        /// Gets the unique remote members of all calls
        /// </summary>
        IList<ICallPartyMember> GetAllUniqueRemoteMembersForAllCalls();
    }
}
