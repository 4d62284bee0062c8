using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Notifications
{
    /// <summary>
    /// The helper NotificationService loads from LanbeNo.Ui.Notifications.dll beside the program.
    /// Each toast is a small borderless window at the bottom right of the primary screen, above the
    /// toasts still shown, that closes after ShowTime, or on a click, which raises Clicked. The
    /// toasts run on one thread of their own, started by the first toast and ended when the last
    /// open toast closes.
    /// </summary>
    public class NotficationHelper : INotificationHelper
    {
        private const int ShowTime = 5000;

        private readonly string _folder = Path.GetDirectoryName(typeof(NotficationHelper).Assembly.Location);
        private readonly Rectangle _area;
        private readonly object _lock = new object();

        /// <summary>
        /// Marshals onto the toasts' thread; replaced when a toast starts a new thread.
        /// </summary>
        private Control _invoker;
        private int _open;

        public event EventHandler<NotificationClickedEventArgs> Clicked;

        public NotficationHelper()
        {
            // Without a display this throws, and the service leaves notifications off.
            _area = Screen.PrimaryScreen.WorkingArea;
        }

        /// <summary>
        /// The image name is relative to the program's folder; an image that isn't there is left out.
        /// </summary>
        public void ShowToast(string message, string imageName)
        {
            string image = imageName == null ? null : Path.Combine(_folder, imageName);
            lock (_lock)
            {
                if (_open++ == 0)
                    _invoker = StartThread();
                _invoker.BeginInvoke((Action)(() => CreateToast(message, File.Exists(image) ? image : null).Show()));
            }
        }

        /// <summary>
        /// A toast window needs no shortcut, so none is created.
        /// </summary>
        public bool TryCreateShortcut(string appDisplayName)
        {
            return false;
        }

        private static Control StartThread()
        {
            Control invoker = null;
            using (var ready = new ManualResetEventSlim())
            {
                var thread = new Thread(() =>
                {
                    invoker = new Control();
                    IntPtr handle = invoker.Handle;
                    ready.Set();
                    Application.Run();
                    invoker.Dispose();
                }) { IsBackground = true, Name = "Toasts" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                ready.Wait();
            }
            return invoker;
        }

        private Form CreateToast(string message, string image)
        {
            var toast = new Form { Text = message, FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true, StartPosition = FormStartPosition.Manual, Size = new Size(320, 80) };
            // A new toast opens above those still shown.
            var bottom = _area.Bottom;
            foreach (Form shown in Application.OpenForms)
                bottom = Math.Min(bottom, shown.Top);
            toast.Location = new Point(_area.Right - toast.Width, bottom - toast.Height);
            toast.Controls.Add(new Label { Text = message, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
            if (image != null)
                toast.Controls.Add(new PictureBox { Image = Image.FromFile(image), Dock = DockStyle.Left, Width = 80, SizeMode = PictureBoxSizeMode.Zoom });

            EventHandler click = (s, e) =>
            {
                toast.Close();
                Clicked?.Invoke(this, new NotificationClickedEventArgs());
            };
            toast.Click += click;
            foreach (Control control in toast.Controls)
                control.Click += click;

            var timer = new System.Windows.Forms.Timer { Interval = ShowTime, Enabled = true };
            timer.Tick += (s, e) => toast.Close();
            toast.FormClosed += (s, e) =>
            {
                timer.Dispose();
                lock (_lock)
                {
                    if (--_open == 0)
                        Application.ExitThread();
                }
            };
            return toast;
        }
    }
}
