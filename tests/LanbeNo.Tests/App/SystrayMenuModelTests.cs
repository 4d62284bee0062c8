using System;
using System.Collections.Generic;
using System.ComponentModel;
using LanbeNo.Ui;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Unity;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Softphone;
using Xunit;

namespace LanbeNo.Tests.App
{
    public class SystrayMenuModelTests
    {
        /// <summary>
        /// Only ActivityButtonsChanged keeps its handlers. The other events ignore subscriptions,
        /// so nothing the model hangs on them ever fires. Dispose only records that it was called,
        /// so the test can see the model released the service.
        /// </summary>
        private sealed class TaskbarService : ITaskbarService
        {
            public bool Disposed;
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }
            public event EventHandler<ApplicationStateChangedEventArgs> ApplicationStateChanged { add { } remove { } }
            public event EventHandler ApplicationStatusDescriptionChanged { add { } remove { } }
            public event EventHandler<CallEventArgs> CallChanged { add { } remove { } }
            public event EventHandler ActivityButtonsChanged;
            public void RaiseActivityButtonsChanged() => ActivityButtonsChanged?.Invoke(this, EventArgs.Empty);
            public IList<IActivityButton> ActivityButtons => new List<IActivityButton>();
            public SPCallState CallState => SPCallState.Disconnected;
            public SPCallDirection CallDirection => SPCallDirection.Unknown;
            public ICall ActiveCall => null;
            public PresenceStatus PresenceStatus => PresenceStatus.Busy;
            public ApplicationState ApplicationStatus => default(ApplicationState);
            public string ApplicationStatusDescription => "";
            public void ClearPresence() { }
            public void AnswerCall(string callId) { }
            public void HangupCall(string callId) { }
            public void Dispose() => Disposed = true;
        }

        /// <summary>
        /// The menu follows the taskbar service's buttons and presence, and the shell's Dispose
        /// releases it, also after the buttons have changed.
        /// </summary>
        [Fact]
        public void TheMenuFollowsTheTaskbarServiceUntilDisposed()
        {
            var service = new TaskbarService();
            var model = new SystrayMenuModel(new UnityContainer().RegisterInstance<ITaskbarService>(service));
            Assert.True(model.Initialize());
            Assert.True(model.HasPresenceSet);

            var changes = 0;
            model.ActivityButtonsChanged += (s, e) => changes++;
            // Raised after the model's own handler is attached. A count of exactly 1 shows the
            // model forwards each change once.
            service.RaiseActivityButtonsChanged();
            Assert.Equal(1, changes);

            // After Dispose the model must have disposed the service and dropped its button list,
            // even though a change was forwarded first.
            model.Dispose();
            Assert.True(service.Disposed);
            Assert.Null(model.ActivityButtons);
        }
    }
}
