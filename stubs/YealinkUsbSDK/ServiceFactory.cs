// Stand-in for the Yealink USB SDK (YealinkUsbSDK.dll): the service factory, the device service
// and the integration service (the vendor's "Yealink Connect" program). No device is attached
// until a caller calls ServiceFactory.AttachDevice. Attached devices are reported to a
// DeviceAdded handler when it is attached (the device scan), followed by FirstScanDone.
using System;
using System.Collections.Generic;
using System.Linq;

namespace YealinkUsbSDK
{
    public class ServiceFactory
    {
        private static readonly List<IDevice> _attached = new List<IDevice>();
        private static readonly List<DeviceService> _open = new List<DeviceService>();

        /// <summary>The integration service handed out last, so a caller can see what it was told.</summary>
        public static IntegrationService LastIntegrationService { get; private set; }

        public string AppId { get; private set; }

        public void SetAppId(string appId) { AppId = appId; }

        public IDeviceService CreateDeviceService()
        {
            var service = new DeviceService();
            lock (_attached)
                _open.Add(service);
            return service;
        }

        public IIntegrationService CreateIntegrationService()
        {
            return LastIntegrationService = new IntegrationService();
        }

        public static void AttachDevice(IDevice device)
        {
            foreach (var service in Change(() => _attached.Add(device)))
                service.Raise(service.DeviceAddedHandlers, new DeviceAddedEventArgs { Device = device });
        }

        public static void DetachDevice(IDevice device)
        {
            foreach (var service in Change(() => _attached.Remove(device)))
                service.Raise(service.DeviceRemovedHandlers, new DeviceRemovedEventArgs { DeviceId = device.DeviceId });
        }

        internal static IDevice[] Attached
        {
            get { lock (_attached) return _attached.ToArray(); }
        }

        internal static DeviceService[] Open
        {
            get { lock (_attached) return _open.ToArray(); }
        }

        internal static void Close(DeviceService service)
        {
            lock (_attached)
                _open.Remove(service);
        }

        private static DeviceService[] Change(Action change)
        {
            lock (_attached)
            {
                change();
                return _open.ToArray();
            }
        }
    }

    public interface IDeviceService
    {
        string SdkVersion { get; }
        bool IsStdHIDEventsFromYealinkDevicesEnabled { get; }
        void SetStdHIDEventsFromYealinkDevices(bool enable);
        void Uninitialize();

        event EventHandler FirstScanDone;
        event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
        event EventHandler<RawButtonInputEventArgs> RawButtonInput;
        event EventHandler<TranslatedButtonInputEventArgs> TranslatedButtonInput;
        event EventHandler<SoftPhoneFocusChangeEventArgs> SoftPhoneFocusChangeInput;
        event EventHandler<BatteryStatusUpdateEventArgs> BatteryStatusUpdateInput;
        event EventHandler<FirmwareUpdateProgressEventArgs> FirmwareUpdateProgressInput;
        event EventHandler<BusylightEventArgs> BusylightUpdateInput;
        event EventHandler<LoggingEventArgs> LoggingInput;
        event EventHandler<BluetoothPairingListEventArgs> BluetoothPairingList;
        event EventHandler<RemoteMmiEventArgs> RemoteMmiInput;
        event EventHandler<CallActionEventArgs> CallActionEventInput;
        event EventHandler<DialNumChangedEventArgs> DialNumChangedEventInput;
        event EventHandler<TranslatedButtonInputWithCidEventArgs> TranslatedButtonInputWithCidEventInput;
        event EventHandler<CameraReadyEventArgs> CameraReadyInput;
    }

    public class DeviceService : IDeviceService
    {
        internal EventHandler<DeviceAddedEventArgs> DeviceAddedHandlers;
        internal EventHandler<DeviceRemovedEventArgs> DeviceRemovedHandlers;

        internal DeviceService() { }

        public string SdkVersion => "stand-in";
        public bool IsStdHIDEventsFromYealinkDevicesEnabled { get; private set; }
        public void SetStdHIDEventsFromYealinkDevices(bool enable) { IsStdHIDEventsFromYealinkDevicesEnabled = enable; }
        public void Uninitialize() { ServiceFactory.Close(this); }

        public event EventHandler FirstScanDone;

        /// <summary>A new handler is told of every device already attached, then of the scan's end.</summary>
        public event EventHandler<DeviceAddedEventArgs> DeviceAdded
        {
            add
            {
                DeviceAddedHandlers += value;
                foreach (var device in ServiceFactory.Attached)
                    value(this, new DeviceAddedEventArgs { Device = device });
                FirstScanDone?.Invoke(this, EventArgs.Empty);
            }
            remove { DeviceAddedHandlers -= value; }
        }

        public event EventHandler<DeviceRemovedEventArgs> DeviceRemoved
        {
            add { DeviceRemovedHandlers += value; }
            remove { DeviceRemovedHandlers -= value; }
        }

        public event EventHandler<RawButtonInputEventArgs> RawButtonInput;
        public event EventHandler<TranslatedButtonInputEventArgs> TranslatedButtonInput;
        public event EventHandler<SoftPhoneFocusChangeEventArgs> SoftPhoneFocusChangeInput;
        public event EventHandler<BatteryStatusUpdateEventArgs> BatteryStatusUpdateInput;
        public event EventHandler<FirmwareUpdateProgressEventArgs> FirmwareUpdateProgressInput;
        public event EventHandler<BusylightEventArgs> BusylightUpdateInput;
        public event EventHandler<LoggingEventArgs> LoggingInput;
        public event EventHandler<BluetoothPairingListEventArgs> BluetoothPairingList;
        public event EventHandler<RemoteMmiEventArgs> RemoteMmiInput;
        public event EventHandler<CallActionEventArgs> CallActionEventInput;
        public event EventHandler<DialNumChangedEventArgs> DialNumChangedEventInput;
        public event EventHandler<TranslatedButtonInputWithCidEventArgs> TranslatedButtonInputWithCidEventInput;
        public event EventHandler<CameraReadyEventArgs> CameraReadyInput;

        internal void Raise<T>(EventHandler<T> handlers, T args) => handlers?.Invoke(this, args);

        internal void RaiseButton(TranslatedButtonInputEventArgs args) => Raise(TranslatedButtonInput, args);

        internal void RaiseCallAction(CallActionEventArgs args) => Raise(CallActionEventInput, args);
    }

    public interface IIntegrationService
    {
        bool ConnectToYealinkConnecter(string appId, string displayName);
        void DisconnectFromYealinkConnecter();
        bool IsSoftphoneInFocus();
        void SetSoftphoneReady(bool ready);
    }

    /// <summary>Records the connection and readiness; the connected softphone is in focus.</summary>
    public class IntegrationService : IIntegrationService
    {
        public bool IsConnected { get; private set; }
        public string DisplayName { get; private set; }
        public bool IsSoftphoneReady { get; private set; }

        public bool ConnectToYealinkConnecter(string appId, string displayName)
        {
            DisplayName = displayName;
            return IsConnected = true;
        }

        public void DisconnectFromYealinkConnecter() { IsConnected = false; }
        public bool IsSoftphoneInFocus() => IsConnected;
        public void SetSoftphoneReady(bool ready) { IsSoftphoneReady = ready; }
    }

    public class DeviceAddedEventArgs : EventArgs { public IDevice Device { get; set; } }
    public class DeviceRemovedEventArgs : EventArgs { public string DeviceId { get; set; } }
    public class RawButtonInputEventArgs : EventArgs { public string DeviceId { get; set; } public int UsagePage { get; set; } public int Usage { get; set; } public bool Value { get; set; } }
    public class TranslatedButtonInputEventArgs : EventArgs { public string DeviceId { get; set; } public HidInputDef ButtonId { get; set; } public bool Value { get; set; } }
    public class SoftPhoneFocusChangeEventArgs : EventArgs { public bool FocusChange { get; set; } }
    public class BatteryStatusUpdateEventArgs : EventArgs { public string DeviceId { get; set; } public int LevelInPercent { get; set; } public bool BatteryLow { get; set; } }
    public class FirmwareUpdateProgressEventArgs : EventArgs { public string DeviceId { get; set; } public string Type { get; set; } public int Percentage { get; set; } public string Status { get; set; } }
    public class BusylightEventArgs : EventArgs { public string DeviceId { get; set; } public UsbBusylight Status { get; set; } }
    public class LoggingEventArgs : EventArgs { public string DeviceId { get; set; } public string LogType { get; set; } public bool Success { get; set; } }
    public class BluetoothPairingListEventArgs : EventArgs { }
    public class RemoteMmiEventArgs : EventArgs { public string DeviceId { get; set; } public string Type { get; set; } public string Action { get; set; } }
    public class CallActionEventArgs : EventArgs { public string DeviceId { get; set; } public int CallId { get; set; } public CallAction Type { get; set; } }
    public class DialNumChangedEventArgs : EventArgs { public string DeviceId { get; set; } public int CallId { get; set; } public string DialNum { get; set; } }
    public class TranslatedButtonInputWithCidEventArgs : EventArgs { public string DeviceId { get; set; } public int CallId { get; set; } public HidInputDef ButtonId { get; set; } public bool Value { get; set; } }
    public class CameraReadyEventArgs : EventArgs { public string DeviceId { get; set; } }
}
