using CSCore.CoreAudioAPI;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
    /// <summary>
    /// Holds the Core Audio endpoint a WASAPI device plays to or records from; the device
    /// disposes it with itself.
    /// </summary>
    internal sealed class _CSCoreMMDeviceWrapper
    {
        public readonly MMDevice Device;

        public _CSCoreMMDeviceWrapper(MMDevice device)
        {
            Constraints.NotNull(device, "device");

            Device = device;
        }
    }
}
