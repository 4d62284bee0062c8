// Stands in for Prism's commands (Prism.Commands): DelegateCommand and DelegateCommand<T>, whose Execute returns a task.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly Func<object, Task> _executeMethod;
        private readonly Func<object, bool> _canExecuteMethod;
        // Controls bound to the command listen on the thread that made it.
        private readonly SynchronizationContext _synchronizationContext = SynchronizationContext.Current;

        protected DelegateCommandBase(Func<object, Task> executeMethod, Func<object, bool> canExecuteMethod)
        {
            _executeMethod = executeMethod;
            _canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null) return;
            if (_synchronizationContext != null && _synchronizationContext != SynchronizationContext.Current)
                _synchronizationContext.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        protected Task Execute(object parameter) => _executeMethod(parameter);

        protected bool CanExecute(object parameter) => _canExecuteMethod(parameter);

        async void ICommand.Execute(object parameter) => await Execute(parameter);

        bool ICommand.CanExecute(object parameter) => CanExecute(parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

        /// <summary>
        /// Null delegates fail only on use here; Prism throws ArgumentNullException in the
        /// constructor.
        /// </summary>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(o => { executeMethod(); return Task.CompletedTask; }, o => canExecuteMethod()) { }

        private DelegateCommand(Func<Task> executeMethod, Func<bool> canExecuteMethod)
            : base(o => executeMethod(), o => canExecuteMethod()) { }

        public static DelegateCommand FromAsyncHandler(Func<Task> executeMethod, Func<bool> canExecuteMethod)
            => new DelegateCommand(executeMethod, canExecuteMethod);

        public Task Execute() => Execute(null);

        public bool CanExecute() => CanExecute(null);
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true) { }

        /// <summary>
        /// Any T is accepted; Prism throws for a non-nullable value type T.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
            : base(o => { executeMethod((T)o); return Task.CompletedTask; }, o => canExecuteMethod((T)o)) { }

        public Task Execute(T parameter) => base.Execute(parameter);

        public bool CanExecute(T parameter) => base.CanExecute(parameter);
    }
}
