using System;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A call as a headset integration tracks it. Calls are equal when their call ids match.
    /// </summary>
    public class HeadsetCallInfo : IHeadsetCallInfo
    {
        /// <summary>
        /// Without a numeric id, CallIdInt is 0. Equality ignores it either way.
        /// </summary>
        public HeadsetCallInfo(string callId, string address, string name, bool isInbound)
            : this(callId, 0, address, name, isInbound)
        {
        }

        public HeadsetCallInfo(string callId, int callIdInt, string address, string name, bool isInbound)
        {
            CallId = callId;
            CallIdInt = callIdInt;
            Address = address;
            Name = name;
            IsInbound = isInbound;
            // Every call starts Unknown and is not connected until CallState is set to Connected.
            CallState = WPSPCallState.Unknown;
        }

        public int CallIdInt { get; }

        public string CallId { get; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Name { get; set; }

        public string Address { get; set; }

        public bool IsInbound { get; }

        public WPSPCallState CallState { get; set; }

        public bool IsConnected => CallState == WPSPCallState.Connected;

        public bool IsMuted { get; set; }

        /// <summary>
        /// Only CallId counts, so calls with equal ids but different states are equal. Two null ids
        /// are equal too.
        /// </summary>
        public bool Equals(IHeadsetCallInfo other) => other != null && string.Equals(CallId, other.CallId);

        public bool Equals(IHeadsetCallInfo x, IHeadsetCallInfo y) => ReferenceEquals(x, y) || (x != null && x.Equals(y));

        /// <summary>
        /// A null object or null CallId hashes to 0, which matches the null-id equality.
        /// </summary>
        public int GetHashCode(IHeadsetCallInfo obj) => obj?.CallId?.GetHashCode() ?? 0;

        public override bool Equals(object obj) => Equals(obj as IHeadsetCallInfo);

        public override int GetHashCode() => GetHashCode(this);

        public override string ToString() => $"{CallId} {CallState} {Address}";
    }
}
