// Stand-in for the Kuando Busylight SDK (BusylightSDK.dll, namespace Busylight). The SDK drives
// every attached light; each light records the colour and effect it was told. No light is
// attached until a caller calls SDK.AttachDevice, which raises OnBusylightChanged.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Busylight
{
    public class BusylightColor
    {
        public int RedRgbValue { get; set; }
        public int GreenRgbValue { get; set; }
        public int BlueRgbValue { get; set; }
    }

    public class PulseSequence
    {
        /// <summary>A fresh sequence each time, so setting its Color changes no other caller's.</summary>
        public static PulseSequence Standard => new PulseSequence();

        public BusylightColor Color { get; set; }
    }

    public class BusylightDevice
    {
        public string USBID { get; set; } = "";
        public string HIDDevicePath { get; set; } = "";
        public string FirmwareRelease { get; set; } = "";
        public bool IsLightSupported { get; set; } = true;
        public bool IsSoundSupported { get; set; }
        public bool IsJingleClipSupport { get; set; }
        public bool IsInputEventSupported { get; set; }

        /// <summary>The colour last shown; null while off.</summary>
        public BusylightColor Color { get; internal set; }

        /// <summary>"Light", "Blink", "Pulse" or "Off".</summary>
        public string Effect { get; internal set; } = "Off";
    }

    public class SDK
    {
        private static readonly List<BusylightDevice> _attached = new List<BusylightDevice>();
        private static readonly List<SDK> _open = new List<SDK>();

        public SDK()
        {
            lock (_attached)
                _open.Add(this);
        }

        public bool IsLightSupported => true;
        public bool IsSoundSupported => true;
        public bool IsInputEventSupported => true;
        public bool IsJingleClipSupported => true;

        public event Action OnBusylightChanged;

        public static void AttachDevice(BusylightDevice device) => Change(() => _attached.Add(device));

        public static void DetachDevice(BusylightDevice device) => Change(() => _attached.Remove(device));

        private static void Change(Action change)
        {
            SDK[] open;
            lock (_attached)
            {
                change();
                open = _open.ToArray();
            }
            foreach (var sdk in open)
                sdk.OnBusylightChanged?.Invoke();
        }

        public BusylightDevice[] GetAttachedBusylightDeviceList()
        {
            lock (_attached)
                return _attached.ToArray();
        }

        public void Light(BusylightColor color) => Show(color, "Light");

        public void Blink(BusylightColor color, int onTime, int offTime) => Show(color, "Blink");

        public void Pulse(PulseSequence sequence) => Show(sequence.Color, "Pulse");

        /// <summary>Turns every light off and closes this SDK instance.</summary>
        public void Terminate()
        {
            Show(null, "Off");
            lock (_attached)
                _open.Remove(this);
        }

        private void Show(BusylightColor color, string effect)
        {
            foreach (var device in GetAttachedBusylightDeviceList())
            {
                device.Color = color;
                device.Effect = effect;
            }
        }
    }
}
