using System;
using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    ///     Information specific to a call that is passed
    ///     specifically to the headset app. Contains a headset call id that is NOT to be shared globally.
    /// </summary>
    public interface IHeadsetCallInfo : IEquatable<IHeadsetCallInfo>, IEqualityComparer<IHeadsetCallInfo>
    {
        /// <summary>
        /// The headset call id comes as both a number and text.
        /// </summary>
        int CallIdInt { get; }
        string CallId { get; }
        string FirstName { get; set; }
        string LastName { get; set; }
        string Name { get; set; }
        string Address { get; set; }
        bool IsInbound { get; }

        WPSPCallState CallState { get; set; }
        bool IsConnected { get; }
        bool IsMuted { get; set; }
    }
}
