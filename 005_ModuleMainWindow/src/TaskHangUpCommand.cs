using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Command that hangs up the call held by the base command while its local member state is
    /// anything but Disconnected.
    /// </summary>
    public class TaskHangUpCommand : TaskPhoneBaseCommand
    {
        public TaskHangUpCommand()
        {
        }

        public TaskHangUpCommand(
            ICallMethods callObject,
            SPCallState activeCallPartState = SPCallState.Unknown,
            SPCallDirection activeCallDirection = SPCallDirection.Unknown)
            : base(callObject, activeCallPartState, activeCallDirection)
        {
        }

        public override bool CanExecute(object parameter)
        {
            // An Unknown state still passes, so hang-up is offered as soon as a call object
            // exists.
            return _callObject != null &&
                   _activeCallLocalMemberCallState != SPCallState.Disconnected;
        }

        public override void Execute(object parameter)
        {
            // Re-checks the guard so a direct Execute call never hangs up a terminated call.
            if (CanExecute(parameter))
            {
                _callObject.Hangup();
            }
        }
    }
}
