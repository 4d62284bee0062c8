/*
 * Read-only flags stating which call actions are permitted, such as making, holding, transferring,
 * answering, DTMF, handoff or conferencing.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ICallPermissions
    {
        bool AllowMakeCall { get; }
        bool AllowBlindTransfer { get; }
        bool AllowHoldCall { get; }
        bool AllowUnholdCall { get; }
        bool AllowTransfer { get; }
        bool AllowPickCall { get; }
        bool AllowAcceptCall { get; }
        bool AllowAnswerCall { get; }
        bool AllowDisconnectCall { get; }
        bool AllowSendDtmf { get; }
        bool AllowHandoff { get; }
        bool AllowConference { get; }
    }
}
