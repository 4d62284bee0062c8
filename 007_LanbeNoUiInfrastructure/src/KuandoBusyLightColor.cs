using System;
using System.Globalization;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A colour of the Kuando busy light, as red, green and blue values or the "RRGGBB" text the
    /// settings keep. Text that does not parse gives Off.
    /// </summary>
    public struct KuandoBusyLightColor : IEquatable<KuandoBusyLightColor>
    {
        public static readonly KuandoBusyLightColor Off = new KuandoBusyLightColor(0, 0, 0);
        public static readonly KuandoBusyLightColor Red = new KuandoBusyLightColor(255, 0, 0);
        public static readonly KuandoBusyLightColor Green = new KuandoBusyLightColor(0, 255, 0);
        public static readonly KuandoBusyLightColor Blue = new KuandoBusyLightColor(0, 0, 255);
        public static readonly KuandoBusyLightColor Yellow = new KuandoBusyLightColor(255, 255, 0);

        public KuandoBusyLightColor(int red, int green, int blue)
        {
            RedValue = red;
            GreenValue = green;
            BlueValue = blue;
        }

        public KuandoBusyLightColor(string hexValue)
        {
            var text = (hexValue ?? string.Empty).TrimStart('#');
            // Anything other than six hex digits after an optional leading '#' gives 0, which is
            // Off. Example: "#FF8000" gives red 255, green 128, blue 0.
            if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                rgb = 0;
            RedValue = (rgb >> 16) & 0xFF;
            GreenValue = (rgb >> 8) & 0xFF;
            BlueValue = rgb & 0xFF;
        }

        public int RedValue { get; }

        public int GreenValue { get; }

        public int BlueValue { get; }

        /// <summary>
        /// Two upper-case hex digits per channel, without '#': Yellow gives "FFFF00". A channel
        /// outside 0 to 255 gives a different length, which the text constructor reads as Off.
        /// </summary>
        public string HexValue => $"{RedValue:X2}{GreenValue:X2}{BlueValue:X2}";

        public bool Equals(KuandoBusyLightColor other)
            => RedValue == other.RedValue && GreenValue == other.GreenValue && BlueValue == other.BlueValue;

        public override bool Equals(object obj) => obj is KuandoBusyLightColor other && Equals(other);

        /// <summary>
        /// Packs the channels the same way as the hex text, so equal colours hash equally.
        /// </summary>
        public override int GetHashCode() => (RedValue << 16) | (GreenValue << 8) | BlueValue;

        public override string ToString() => HexValue;
    }
}
