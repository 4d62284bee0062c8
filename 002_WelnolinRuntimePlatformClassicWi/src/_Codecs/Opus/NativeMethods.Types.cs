namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs.Opus
{
    internal static partial class NativeMethods
    {
        /// <summary>
        /// libopus state types, opaque: only ever handled through pointers that libopus returns.
        /// </summary>
        internal struct OpusDecoder { }

        internal struct OpusEncoder { }

        internal struct OpusRepacketizer { }
    }
}
