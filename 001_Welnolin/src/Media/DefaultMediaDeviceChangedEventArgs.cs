/*
 * Carries the kind, role and device for a change of default media device; the device may be null,
 * which HaveDevice reports.
 */
namespace Welnolin.Media
{
    public sealed class DefaultMediaDeviceChangedEventArgs
    {
        public readonly MediaDevice Device;
        public readonly MediaDeviceKind Kind;
        public readonly MediaDeviceRole Role;

        public bool HaveDevice => Device != null;

        internal DefaultMediaDeviceChangedEventArgs(MediaDeviceKind kind, MediaDeviceRole role, MediaDevice device)
        {
            Kind = kind;
            Role = role;
            Device = device;
        }
    }
}
