using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LanbeNo.Tests.Platform;
using LanbeNo.Tests.Plugins;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;
using Prism.Events;
using Xunit;

namespace LanbeNo.Tests.Services
{
    /// <summary>
    /// Notifications: the client's NotificationService loads the toast helper from beside
    /// the program and shows a toast (WinForms: needs a display, e.g. under xvfb-run).
    /// </summary>
    public class NotificationServiceTests
    {
        [Fact]
        public void ShowsAToastWhoseClickBringsTheProgramForward()
        {
            ProgramPlatform.Start();
            // Later tests' clients find no helper, so they show no toasts.
            using var helper = ProgramEntry.Start("LanbeNo.Ui.Notifications.dll");
            using (var client = new ClientService(new EventAggregator(), new MonitorService(), null))
            using (var activated = new ManualResetEventSlim())
            {
                client.EventAggregator.GetEvent<ActivateApplicationEvent>().Subscribe(e => { if (e.ForceActivateMainView) activated.Set(); }, ThreadOption.PublisherThread, true);
                // The helper is loaded in the background; until then Show returns false.
                Assert.True(SpinWait.SpinUntil(() => client.NotificationService.Show(NotificationLevel.Information, "Call from Anna"), 10000));

                Form toast = null;
                Assert.True(SpinWait.SpinUntil(() => (toast = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Call from Anna")) != null, 10000));
                var onClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                toast.Invoke((Action)(() => onClick.Invoke(toast, new object[] { EventArgs.Empty })));

                Assert.True(activated.Wait(10000));
                Assert.True(SpinWait.SpinUntil(() => toast.IsDisposed, 10000));
            }
        }
    }
}
