using System.Collections.Generic;
using System.Linq;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    /// <summary>
    /// One display: its device name, its whole area and the work area left by the task bar.
    /// </summary>
    public class DisplayInfo
    {
        public DisplayInfo(string deviceName, Rect monitorArea, Rect workArea, bool isPrimary)
        {
            DeviceName = deviceName;
            MonitorArea = monitorArea;
            WorkArea = workArea;
            IsPrimary = isPrimary;
        }

        public string DeviceName { get; }

        public Rect MonitorArea { get; }

        public Rect WorkArea { get; }

        public bool IsPrimary { get; }

        public int AllowedHeight => WorkArea.bottom - WorkArea.top;

        public override string ToString()
            => $"{MonitorArea.left},{MonitorArea.top},{MonitorArea.right - MonitorArea.left}x{MonitorArea.bottom - MonitorArea.top}";
    }

    public class DisplayInfoCollection : List<DisplayInfo>
    {
        /// <summary>
        /// A key for the present set of displays, so window positions can be kept per display
        /// layout.
        /// </summary>
        public string GetDisplayCombinationIdentifier()
            => string.Join(";", this.Select(d => d.ToString()));
    }
}
