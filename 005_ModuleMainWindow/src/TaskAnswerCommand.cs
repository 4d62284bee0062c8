using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Command that answers the call held by the base command, enabled only for an inbound call in
    /// the state checked below.
    /// </summary>
    public class TaskAnswerCommand : TaskPhoneBaseCommand
    {
        public TaskAnswerCommand()
        {
        }

        public TaskAnswerCommand(
            ICallMethods callObject,
            SPCallState activeCallPartState = SPCallState.Unknown,
            SPCallDirection activeCallDirection = SPCallDirection.Unknown)
            : base(callObject, activeCallPartState, activeCallDirection)
        {
        }

        public override bool CanExecute(object parameter)
        {
            // Requires a call object, an inbound direction and the local member state Connected;
            // any Unknown value from the defaults disables it.
            return _callObject != null &&
                   _activeCallDirection == SPCallDirection.Inbound &&
                   _activeCallLocalMemberCallState == SPCallState.Connected;
        }

        public override void Execute(object parameter)
        {
            // Re-checks the guard so a direct Execute call outside the binding does nothing when
            // disabled.
            if (CanExecute(parameter))
            {
                _callObject.Answer();
            }
        }
    }
}
