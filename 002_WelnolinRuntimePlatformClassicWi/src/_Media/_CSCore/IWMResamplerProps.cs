using System.Runtime.InteropServices;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
    /// <summary>
    /// Exposes methods and properties to define custom filters for Windows Media Audio (WMA) audio sample rate conversion.
    /// </summary>
    [ComImport]
    [Guid("E7E9984F-F09F-4da4-903F-6E2E0EFE56B5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWMResamplerProps
    {
        /// <summary>
        /// Sets the quality level of the WMA codec.
        /// </summary>
        /// <param name="quality">
        /// This parameter must be between zero and 60, where a higher number represents a higher quality.
        /// The default value is 30.
        /// </param>
        /// <returns>Returns <see cref="WMCodecReturnCodes.S_OK"/> if successful; otherwise, an error code.</returns>
        /// <remarks>
        /// The quality value cannot be changed while data is being processed.
        /// If the value changes, the resampler must clear buffered data to enable further data processing.
        /// </remarks>
        int SetHalfFilterLength(int quality);

        /// <summary>
        /// Sets a custom channel conversion matrix.
        /// </summary>
        /// <param name="channelConversionMatrix">
        /// A pointer to a two - dimensional array that specifies the gain values to be applied to individual channels of the
        /// input stream.
        /// </param>
        /// <returns>Returns <see cref="WMCodecReturnCodes.S_OK"/>if successful; otherwise, an error code.</returns>
        /// <remarks>
        /// The array has the structure float[nMaxDestChannel ][nMaxSrcChannel ], where nMaxDestChannel is the
        /// maximum number of output channels and nMaxSrcChannel is the maximum number of input channels.
        /// <para>
        /// The value at position i, j represents the gain of the j - th input channel to the i - th output channel.
        /// </para>
        /// </remarks>
        int SetUserChannelMtx([In] float[] channelConversionMatrix);
    }
}
