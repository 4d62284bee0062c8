using System;
using System.Windows.Input;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Base of the taskbar thumb button commands: holds the call they act on with the state and
    /// direction of its local member when the command was made.
    /// </summary>
    public abstract class TaskPhoneBaseCommand : ICommand, IDisposable
    {
        protected ICallMethods _callObject;
        protected SPCallState _activeCallLocalMemberCallState;
        protected SPCallDirection _activeCallDirection;

        protected TaskPhoneBaseCommand()
            : this(null)
        {
        }

        protected TaskPhoneBaseCommand(
            ICallMethods callObject,
            SPCallState activeCallPartState = SPCallState.Unknown,
            SPCallDirection activeCallDirection = SPCallDirection.Unknown)
        {
            _callObject = callObject;
            _activeCallLocalMemberCallState = activeCallPartState;
            _activeCallDirection = activeCallDirection;
        }

        public event EventHandler CanExecuteChanged;

        public abstract bool CanExecute(object parameter);

        public abstract void Execute(object parameter);

        protected void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Drops the call, so the command can no longer execute.
        /// </summary>
        public void Dispose()
        {
            _callObject = null;
            CanExecuteChanged = null;
        }
    }
}
