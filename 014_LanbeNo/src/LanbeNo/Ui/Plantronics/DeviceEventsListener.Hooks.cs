using System;
using Interop.Plantronics;

namespace LanbeNo.Ui.Plantronics
{
    internal partial class DeviceEventsListener
    {
        /// <summary>
        /// The device's own events: data, audio, buttons and mute, with battery, headset state
        /// and base events where the device offers them.
        /// </summary>
        private void HookToDeviceEvents()
        {
            // Each interface is tested on its own because a device may implement only some of
            // them. The cast result is kept so that unhooking removes handlers from the same
            // object that was hooked.
            _deviceEvents = _device as ICOMDeviceEvents_Event;
            if (_deviceEvents != null)
            {
                _deviceEvents.onDataReceived += OnDataReceived;
                _deviceEvents.onAudioStateChanged += OnAudioStateChanged;
                _deviceEvents.onButtonPressed += OnButtonPressed;
                _deviceEvents.onMuteStateChanged += OnMuteStateChanged;
            }

            _deviceEventsExt = _device as ICOMDeviceEventsExt_Event;
            if (_deviceEventsExt != null)
            {
                _deviceEventsExt.onBatteryLevelChanged += OnDeviceEventsExt_onBatteryLevelChanged;
                _deviceEventsExt.onHeadsetStateChanged += OnDeviceEventsExt_onHeadsetStateChanged;
            }

            _baseEvents = _device as ICOMBaseEvents_Event;
            if (_baseEvents != null)
                _baseEvents.onBaseEventReceived += OnBaseEvents_onBaseEventReceived;
        }

        /// <summary>
        /// A null field means nothing was hooked through that interface, so that group is skipped.
        /// </summary>
        private void UnHookToDeviceEvents()
        {
            if (_deviceEvents != null)
            {
                _deviceEvents.onDataReceived -= OnDataReceived;
                _deviceEvents.onAudioStateChanged -= OnAudioStateChanged;
                _deviceEvents.onButtonPressed -= OnButtonPressed;
                _deviceEvents.onMuteStateChanged -= OnMuteStateChanged;
            }

            if (_deviceEventsExt != null)
            {
                _deviceEventsExt.onBatteryLevelChanged -= OnDeviceEventsExt_onBatteryLevelChanged;
                _deviceEventsExt.onHeadsetStateChanged -= OnDeviceEventsExt_onHeadsetStateChanged;
            }

            if (_baseEvents != null)
                _baseEvents.onBaseEventReceived -= OnBaseEvents_onBaseEventReceived;
        }

        /// <summary>
        /// The device listener's events (headset, base and ATD) and the mobile presence events.
        /// </summary>
        private void HookToDeviceListenerEvents()
        {
            // All five listener events share one handler, which has to tell them apart from the
            // event args. This onHeadsetStateChanged is the listener interface's event, not the
            // Ext one hooked with the device events.
            _deviceListenerEvents = _device as ICOMDeviceListenerEvents_Event;
            if (_deviceListenerEvents != null)
            {
                _deviceListenerEvents.onHeadsetButtonPressed += DeviceListenerEventHandler;
                _deviceListenerEvents.onHeadsetStateChanged += DeviceListenerEventHandler;
                _deviceListenerEvents.onBaseButtonPressed += DeviceListenerEventHandler;
                _deviceListenerEvents.onBaseStateChanged += DeviceListenerEventHandler;
                _deviceListenerEvents.onATDStateChanged += DeviceListenerEventHandler;
            }

            _mobilePresenceEvents = _device as ICOMMobilePresenceEvents_Event;
            if (_mobilePresenceEvents != null)
                _mobilePresenceEvents.onPresenceChanged += OnMobilePresenceEvents_onPresenceChanged;
        }

        private void UnHookToDeviceListenerEvents()
        {
            if (_deviceListenerEvents != null)
            {
                _deviceListenerEvents.onHeadsetButtonPressed -= DeviceListenerEventHandler;
                _deviceListenerEvents.onHeadsetStateChanged -= DeviceListenerEventHandler;
                _deviceListenerEvents.onBaseButtonPressed -= DeviceListenerEventHandler;
                _deviceListenerEvents.onBaseStateChanged -= DeviceListenerEventHandler;
                _deviceListenerEvents.onATDStateChanged -= DeviceListenerEventHandler;
            }

            if (_mobilePresenceEvents != null)
                _mobilePresenceEvents.onPresenceChanged -= OnMobilePresenceEvents_onPresenceChanged;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // Unhooking happens only when disposing. Clearing HeadsetEvent stops this listener
                // from holding its subscribers.
                UnloadActiveDevice();
                HeadsetEvent = null;
            }
            _disposed = true;
        }
    }
}
