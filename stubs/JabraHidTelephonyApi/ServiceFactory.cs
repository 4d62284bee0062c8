// Stand-in for the Jabra HID telephony SDK (JabraHidTelephonyApi.dll): the service factory, the
// device service and the integration service (the vendor's desktop program that chooses the
// softphone in focus). No headset is attached until a caller calls AttachDevice.
using System;
using System.Collections.Generic;
using System.Linq;

namespace JabraHidTelephonyApi
{
    public static class ServiceFactory
    {
        private static readonly List<IHidTelephonyDevice> _attached = new List<IHidTelephonyDevice>();
        private static readonly List<DeviceService> _services = new List<DeviceService>();

        /// <summary>The integration service handed out last, so a caller can see what it was told.</summary>
        public static IntegrationService LastIntegrationService { get; private set; }

        public static IDeviceService CreateDeviceService()
        {
            lock (_attached)
            {
                var service = new DeviceService(_attached.ToList());
                _services.Add(service);
                return service;
            }
        }

        public static IIntegrationService CreateIntegrationService()
        {
            return LastIntegrationService = new IntegrationService();
        }

        /// <summary>Plugs a headset in: every open device service raises DeviceAdded.</summary>
        public static void AttachDevice(IHidTelephonyDevice device)
        {
            DeviceService[] services;
            lock (_attached)
            {
                _attached.Add(device);
                services = _services.ToArray();
            }
            foreach (var service in services)
                service.Add(device);
        }

        /// <summary>Unplugs a headset: every open device service raises DeviceRemoved.</summary>
        public static void DetachDevice(IHidTelephonyDevice device)
        {
            DeviceService[] services;
            lock (_attached)
            {
                _attached.Remove(device);
                services = _services.ToArray();
            }
            foreach (var service in services)
                service.Remove(device);
        }

        internal static void Close(DeviceService service)
        {
            lock (_attached)
                _services.Remove(service);
        }
    }

    public interface IDeviceService : IDisposable
    {
        IEnumerable<IHidTelephonyDevice> AvailableDevices { get; }
        event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;
    }

    public class DeviceService : IDeviceService
    {
        private readonly List<IHidTelephonyDevice> _devices;

        internal DeviceService(List<IHidTelephonyDevice> devices)
        {
            _devices = devices;
        }

        public IEnumerable<IHidTelephonyDevice> AvailableDevices
        {
            get { lock (_devices) return _devices.ToList(); }
        }

        public event EventHandler<DeviceAddedEventArgs> DeviceAdded;
        public event EventHandler<DeviceRemovedEventArgs> DeviceRemoved;

        internal void Add(IHidTelephonyDevice device)
        {
            lock (_devices)
                _devices.Add(device);
            DeviceAdded?.Invoke(this, new DeviceAddedEventArgs(device));
        }

        internal void Remove(IHidTelephonyDevice device)
        {
            lock (_devices)
                _devices.Remove(device);
            DeviceRemoved?.Invoke(this, new DeviceRemovedEventArgs(device));
        }

        public void Dispose()
        {
            ServiceFactory.Close(this);
        }
    }

    public class DeviceAddedEventArgs : EventArgs
    {
        public DeviceAddedEventArgs(IHidTelephonyDevice device) { Device = device; }
        public IHidTelephonyDevice Device { get; }
    }

    public class DeviceRemovedEventArgs : EventArgs
    {
        public DeviceRemovedEventArgs(IHidTelephonyDevice device) { Device = device; }
        public IHidTelephonyDevice Device { get; }
    }

    public enum ClientStateId { Idle, Invalid }

    public interface IIntegrationService
    {
        bool ConnectClient(Guid clientId, string clientName, Version clientVersion);
        void DisconnectClient(Guid clientId);
        ClientStateId ClientState { get; set; }
        string AudioInputDeviceName { get; set; }
        string AudioOutputDeviceName { get; set; }
        string CallControlDeviceName { get; set; }
        bool IsInFocus { get; }
        event EventHandler FocusChanged;
    }

    /// <summary>
    /// Records the client that connected and the state and device names it reports. The connected
    /// client is in focus until a caller moves the focus with SetFocus.
    /// </summary>
    public class IntegrationService : IIntegrationService
    {
        public Guid? ConnectedClient { get; private set; }
        public string ClientName { get; private set; }

        public bool ConnectClient(Guid clientId, string clientName, Version clientVersion)
        {
            ConnectedClient = clientId;
            ClientName = clientName;
            IsInFocus = true;
            return true;
        }

        public void DisconnectClient(Guid clientId)
        {
            if (ConnectedClient == clientId)
            {
                ConnectedClient = null;
                IsInFocus = false;
            }
        }

        public ClientStateId ClientState { get; set; }
        public string AudioInputDeviceName { get; set; }
        public string AudioOutputDeviceName { get; set; }
        public string CallControlDeviceName { get; set; }
        public bool IsInFocus { get; private set; }
        public event EventHandler FocusChanged;

        public void SetFocus(bool inFocus)
        {
            IsInFocus = inFocus;
            FocusChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
