/*
 * Pairs a Yealink USB SDK device with a lifecycle state that starts as Activating and can be
 * changed afterwards.
 */
namespace LanbeNo.Ui.Yealink
{
    public enum DeviceState { Activating, Active, Inactivating, Inactive, Unsupported }

    public class DeviceInfo
    {
        private DeviceState _deviceState;


        public DeviceInfo( YealinkUsbSDK.IDevice device )
        {
            Device = device;
            State = DeviceState.Activating;
        }

        public YealinkUsbSDK.IDevice Device { get; }

        public DeviceState State
        {
            get { return _deviceState; }
            // There are no transition checks, so any state may replace any other.
            set { _deviceState = value; }
        }
    }
}
