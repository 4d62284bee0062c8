/*
 * Tracks the active headset device reported by a COMSession, subscribes to its COM events and
 * turns button and mute events into HeadsetEvent notifications. Construction calls
 * LoadActiveDevice. It asks the session for the active device and then takes one of three paths:
 * it re-hooks the same device, swaps in a new one after unloading the old one, or clears all
 * device state when none is available. The _device reference and the event-interface fields are
 * shared state for the hook and unhook calls and for the handlers. UnloadActiveDevice runs before
 * _device is replaced, so the old COM object is released first. The other handlers only log base,
 * battery, headset-state and presence changes when verbose logging is enabled.
 */
using System;
using System.Runtime.InteropServices;
using Welnolin;
using Interop.Plantronics;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Plantronics
{
    internal partial class DeviceEventsListener : IDisposable
    {
        /// <summary>
        /// Holds the LogWriter returned by indexing the supplied log with this class's label; every
        /// message in this class goes through it.
        /// </summary>
        private LogWriter _log;
        /// <summary>
        /// The currently hooked device, or null. It is set only in LoadActiveDevice and cleared by
        /// UnloadActiveDevice or the no-device branch.
        /// </summary>
        private COMDevice _device;
        /// <summary>
        /// Event interfaces tied to the active device. All five are set to null together when no
        /// active device can be found.
        /// </summary>
        private ICOMDeviceEvents_Event _deviceEvents;
        private ICOMDeviceListenerEvents_Event _deviceListenerEvents;
        private ICOMDeviceEventsExt_Event _deviceEventsExt;
        private ICOMBaseEvents_Event _baseEvents;
        private ICOMMobilePresenceEvents_Event _mobilePresenceEvents;

        /// <summary>
        /// May be null, in which case LoadActiveDevice treats the situation as no active device.
        /// </summary>
        private readonly COMSession _session;
        private bool _disposed;

        public event EventHandler<HeadsetActionEventArgs> HeadsetEvent;

        public DeviceEventsListener(COMSession session, LogWriter log)
        {
            _log = log["Device Events Listener: "];
            _session = session;
            // Loading happens at construction, so a new listener is already hooked if a device is
            // present. Session and hooking failures are logged, not thrown.
            LoadActiveDevice();
        }

        #region Public Methods
        public void LoadActiveDevice()
        {
            COMDevice newActiveDevice = null;

            // Both failure paths leave newActiveDevice null, which sends control into the final
            // else branch below.
            try
            {
                if (_session != null)
                    newActiveDevice = _session.GetActiveDevice();
            }
            catch (InvalidCastException ex)
            {
                // An InvalidCastException is treated as the normal "no device" case and logged
                // only at verbose level. Every other exception is logged as an error.
                if (_log.IsVerboseEnabled)
                    _log.Verbose("No active device available", ex);
                newActiveDevice = null;
            }
            catch (Exception e2)
            {
                _log.Error("Failed to get Active device", e2);
                newActiveDevice = null;
            }

            try
            {
                //newActiveDevice will either contain an instance of COMDevice or null.

                if (newActiveDevice != null && _device != null && _device == newActiveDevice)
                {

                    // Restore path: the device matched the one already held under ==, so the old
                    // COM object is kept. Its listeners are unhooked and then hooked again so that
                    // subscriptions are not duplicated.
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Restoring device");

                    //unhook all currently connected COMEventListeners on the instance
                    UnHookToDeviceEvents();
                    UnHookToDeviceListenerEvents();

                    //hook them all back up and Print the device info

                    HookToDeviceEvents();
                    HookToDeviceListenerEvents();

                    PrintDeviceInfo();


                }
                else if (newActiveDevice != null)
                {
                    // Releases and unhooks the previous device, if there was one, before _device
                    // is overwritten. Skipping this would leave the old COM object referenced and
                    // subscribed.
                    UnloadActiveDevice();

                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Adding new active device");

                    _device = newActiveDevice;

                    HookToDeviceEvents();
                    HookToDeviceListenerEvents();

                    PrintDeviceInfo();
                }
                else
                {
                    // Reached whenever the session is null, the query threw, or it returned null.
                    // UnloadActiveDevice does nothing here if _device is already null, so the
                    // explicit clearing below still resets the event fields.
                    _log.Error("Unable to retrieve active _device");

                    UnloadActiveDevice();

                    _device = null;
                    _deviceEvents = null;
                    _deviceListenerEvents = null;
                    _deviceEventsExt = null;
                    _baseEvents = null;
                    _mobilePresenceEvents = null;
                }

                //Intended state of the COM interface:

                //If we believe device is the same device that is currently active, we should have valid COMEventListeners and can just restore them
                //If no active device was reported, or the newly discovered device doesent match the one we had active, UnloadActiveDevice and Load the new one

            }
            catch (Exception ex1)
            {
                // Covers exceptions from unhooking, hooking and PrintDeviceInfo, so
                // LoadActiveDevice itself does not throw to its caller.
                _log.Error("Unable to initiate device event listener", ex1);
            }
        }

        public void UnloadActiveDevice()
        {

            // Calling this with no device is a no-op, so it can be called repeatedly.
            if (_device != null)
            {
                try
                {
                    //unhook and release any subscribed COMEventListners for the current device
                    UnHookToDeviceEvents();
                    UnHookToDeviceListenerEvents();

                    // _device is set to null only after a successful release. If unhooking or the
                    // release throws, _device keeps its value and the error is only logged.
                    Marshal.ReleaseComObject(_device);

                    _device = null;

                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Active device unloaded");
                }
                catch (Exception ex1)
                {
                    _log.Error("Unable to initiate device event listener", ex1);
                }

            }
        }

        public bool HaveActiveDevice()
        {
            // Only checks the reference. It does not query whether the device is still connected.
            return _device != null;
        }

        public bool IsActiveDeviceMuted()
        {

            // The result is false when there is no device or when the mute query throws, so false
            // can also mean "unknown".
            try
            {
                var isMuted = false;

                if (HaveActiveDevice())
                {
                    isMuted = _device.HostCommand.mute;

                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"IsActiveDeviceMuted() returns {isMuted}.");
                }

                return isMuted;
            }
            catch (Exception ex)
            {
                _log.Warn("Exception in IsActiveDeviceMuted()", ex);
                return false;
            }
        }

        #endregion
        #region Private Methods

        private void SendHeadsetActionEvent(HeadsetActionEventArgs e, object sender = null)
        {
            // A null argument is silently dropped. The ?.Invoke makes the call harmless when
            // nobody has subscribed.
            if (e != null)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Sending Headset Action Event.  Action:{e.Action} - Parameter:{e.Parameter}");
                // The sender defaults to this listener when the caller passes none.
                HeadsetEvent?.Invoke(sender ?? this, e);
            }
        }

        private void PrintDeviceInfo()
        {
            if (_device == null) return;

            // Each value starts empty, so a firmware type the device cannot report is printed as
            // "none" below.
            var usbFirmware = "";
            var btFirmware = "";
            var baseFirmware = "";
            var remoteFirmware = "";
            var muted = false;
            // Each firmware query has its own try block, so a COMException for one type does not
            // stop the others. Exceptions of other types propagate to LoadActiveDevice.
            try
            {
                usbFirmware = _device.HostCommand.GetFirmwareVersion(FirmwareVersionType.VersionType_USBFirmware);
            }
            catch (System.Runtime.InteropServices.COMException ce)
            { }
            try
            {
                btFirmware = _device.HostCommand.GetFirmwareVersion(FirmwareVersionType.VersionType_BluetoothFirmware);
            }
            catch (System.Runtime.InteropServices.COMException ce)
            { }
            try
            {
                baseFirmware = _device.HostCommand.GetFirmwareVersion(FirmwareVersionType.VersionType_BaseFirmware);
            }
            catch (System.Runtime.InteropServices.COMException ce)
            { }
            try
            {
                remoteFirmware = _device.HostCommand.GetFirmwareVersion(FirmwareVersionType.VersionType_RemoteFirmware);
            }
            catch (System.Runtime.InteropServices.COMException ce)
            { }
            // Unlike the firmware queries, the mute read swallows every exception type and leaves
            // muted as false.
            try
            {
                muted = _device.HostCommand.mute;
            }
            catch (Exception e)
            { }
            // The firmware and mute queries above run even when verbose logging is off; only the
            // output is skipped.
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("********************* Device Information ******************** ");
                _log.Verbose("Internal Name:       " + _device.InternalName);
                _log.Verbose("Manufacturer Name:   " + _device.ManufacturerName);
                _log.Verbose("Product Name:        " + _device.ProductName);
                _log.Verbose($"Vendor ID:           0x{_device.VendorId:X}");
                // The product ID is padded to four hex digits; for example, 0x4F is printed as
                // 0x004F. The vendor ID is printed with no padding.
                _log.Verbose("Product ID:          0x" + _device.ProductId.ToString("X").PadLeft(4, '0'));
                _log.Verbose("Version Num:         " + _device.VersionNumber);
                _log.Verbose("USB firmware:        " + (string.IsNullOrEmpty(usbFirmware) ? "none" : usbFirmware));
                _log.Verbose("Base firmware:       " + (string.IsNullOrEmpty(baseFirmware) ? "none" : baseFirmware));
                _log.Verbose("Remote firmware:     " + (string.IsNullOrEmpty(remoteFirmware) ? "none" : remoteFirmware));
                _log.Verbose("Bluetooth firmware:  " + (string.IsNullOrEmpty(btFirmware) ? "none" : btFirmware));
                _log.Verbose("Muted:  " + (muted ? "Yes" : "No"));
                _log.Verbose("************************************************************* ");
            }
        }

        #region ICOMDeviceEvents_Implementation

        #region onDataReceived

        private void OnDataReceived(ref object report)
        {

        }

        #endregion

        #region onAudioStateChanged

        /// <summary>
        /// Only logs the new state; audio state changes raise no HeadsetEvent.
        /// </summary>
        private void OnAudioStateChanged(COMDeviceEventArgs args)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("DeviceEvents: audio state changed: " + args.AudioState);
        }

        #endregion

        #region onButtonPressed

        /// <summary>
        /// The Talk button maps to RedialButton and Flash maps to AnswerButton.
        /// </summary>
        private void OnButtonPressed(COMDeviceEventArgs args)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("DeviceEvents: button pressed: " + args.ButtonPressed);

            // The Talk and Flash cases construct their event arguments with no parameter. Only the
            // default case passes the button name.
            switch (args.ButtonPressed)
            {
                case DeviceHeadsetButton.HeadsetButton_Talk:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.RedialButton));
                    break;
                case DeviceHeadsetButton.HeadsetButton_Flash:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.AnswerButton));
                    break;
                // Every other button, including ones that are not digits, becomes Button. Its
                // parameter is the enum member's name, or its number if the value is undefined.
                default:
                    SendHeadsetActionEvent(new HeadsetActionEventArgs(HeadsetAction.Button, args.ButtonPressed.ToString()));
                    break;
            }
        }

        #endregion

        #region onMuteStateChanged

        /// <summary>
        /// A HeadsetEvent is raised on every notification, even when the mute state matches the
        /// previous one.
        /// </summary>
        private void OnMuteStateChanged(COMDeviceEventArgs args)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("DeviceEvents: mute state changed: " + args?.mute);
            // A null args is reported as MuteDeactivated.
            SendHeadsetActionEvent(new HeadsetActionEventArgs(((args != null) && args.mute) ? HeadsetAction.MuteActivated : HeadsetAction.MuteDeactivated));
        }

        #endregion


        #endregion

        #region ICOMBaseEvents_Implementation

        /// <summary>
        /// This handler and the following ones only log. The ?. keeps a null args from throwing and
        /// prints an empty value instead.
        /// </summary>
        private void OnBaseEvents_onBaseEventReceived(COMBaseEventArgs args)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("BaseEvent: base event: " + args?.EventType);
        }

        #endregion

        #region ICOMDeviceEventsExt_Implementation

        private void OnDeviceEventsExt_onBatteryLevelChanged(COMBatteryLevelEventArgs args)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("DeviceEventsExt: battery level changed: " + args?.BatteryLevel);
        }

        private void OnDeviceEventsExt_onHeadsetStateChanged(COMHeadsetStateEventArgs args)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("DeviceEventsExt: headset state changed: " + args?.HeadsetState);
        }

        #endregion

        #region ICOMMobilePresenceEvents_Implementation

        private void OnMobilePresenceEvents_onPresenceChanged(COMMobilePresenceEventArgs args)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("MobilePresenceEvents: presence changed: " + args?.MobileCallState);
        }

        #endregion

        #region ICOMDeviceListenerEvents_Implementation

        /// <summary>
        /// This handler raises no HeadsetEvent for any event type. All of its cases only write
        /// verbose log lines.
        /// </summary>
        private void DeviceListenerEventHandler(COMDeviceListenerEventArgs args)
        {
            switch (args.DeviceEventType)
            {
                case COMDeviceEventType.DeviceEventType_ATDStateChanged:
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"DeviceListener: ATD state changed: {args.ATDStateChange}");
                    break;

                case COMDeviceEventType.DeviceEventType_BaseButtonPressed:
                    // The dialed key is included only for the dial-pad base button; for any other
                    // base button the key is left out.
                    if (_log.IsVerboseEnabled)
                        _log.Verbose(args.BaseButton == DeviceBaseButton.BaseButton_DialPad ? $"DeviceListener: base button: {args.BaseButton}, dialed key: {args.DialedKey}" : $"DeviceListener: base button: {args.BaseButton}");
                    break;

                case COMDeviceEventType.DeviceEventType_BaseStateChanged:
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"DeviceListener: base button: {args.BaseButton}, base state: {args.BaseStateChange}");
                    break;

                case COMDeviceEventType.DeviceEventType_HeadsetButtonPressed:
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"DeviceListener: Headset Button Pressed: {args.HeadsetButton} (Headset state: {args.HeadsetStateChange}).");
                    break;

                case COMDeviceEventType.DeviceEventType_HeadsetStateChanged:
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"DeviceListener: Headset State Changed to: {args.HeadsetStateChange}");
                    break;

                // Event types not listed above are logged with no details.
                default:
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("DeviceListener event");
                    break;
            }
        }

        #endregion


        #endregion
        #region IDisposable Support

        public void Dispose()
        {
            // Runs the shared cleanup with disposing set to true. SuppressFinalize then tells the
            // runtime not to run a finalizer for this object, since cleanup has already been done.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
