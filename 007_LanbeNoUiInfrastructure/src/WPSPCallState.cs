/*
 * Call states numbered from Dialing at 0 to RemoteConferenceMember at 13.
 */
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// DefaultValue is metadata only: default(WPSPCallState) and unset fields are still Dialing
    /// (0), while Unknown is 8.
    /// </summary>
    [DefaultValue(WPSPCallState.Unknown)]
    public enum WPSPCallState
    {
        Dialing = 0,
        NetworkReached,
        Proceeding,
        Ringing,
        Connected,
        Held,
        Parked,
        Disconnected,
        Unknown,

        AwayFromPhone,

        CircuitBusy,

        DoNotDisturb,

        Idle,

        RemoteConferenceMember
    }
}
