/*
 * Request that opens a session and is typed to a SessionStartResponse, carrying the client's app
 * and device descriptions, a contact URI, language, explicit mode and session identifiers;
 * ProtocolVersion starts at 1 unless the sender sets it.
 */
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Security;
using System;
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema.Sessions
{
    [DataContract]
    sealed class SessionStartRequest : WPRequest<SessionStartResponse>
    {
        #region Fields

        [DataMember]
        public WPApp App;

        [DataMember]
        public Uri ContactUri;

        [DataMember]
        public WPDevice Device;

        [DataMember]
        public string ExplicitMode;

        [DataMember]
        public string ExistingSessionId;

        [DataMember]
        public string Language;

        [DataMember]
        public string SessionId;

        [DataMember]
        public int ProtocolVersion = 1;

        #endregion Fields
    }
}
