using System.Globalization;
using System.Resources;

namespace LanbeNo.Ui.Jabra.Resources {
    /// <summary>
    ///   Strongly-typed access to the strings in Text.resx.
    /// </summary>
    internal class Text {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager =>
            resourceMan ?? (resourceMan = new ResourceManager("LanbeNo.Ui.Jabra.Resources.Text", typeof(Text).Assembly));

        internal static CultureInfo Culture { get; set; }

        internal static string BatteryIsAtProcent => ResourceManager.GetString("BatteryIsAtProcent", Culture);
        internal static string BatteryIsCharging => ResourceManager.GetString("BatteryIsCharging", Culture);
        internal static string HeadsetOutOfRange => ResourceManager.GetString("HeadsetOutOfRange", Culture);
        internal static string HeadsetWithinRange => ResourceManager.GetString("HeadsetWithinRange", Culture);
    }
}
