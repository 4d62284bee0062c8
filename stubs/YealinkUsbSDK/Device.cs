// Stand-in for the Yealink USB SDK (YealinkUsbSDK.dll): a headset. It records what it is told
// (calls by id with their state, ringer, mute, busylight, HID interface) and lets a caller raise
// its button and call-action events through every open device service.
using System;
using System.Collections.Generic;
using System.Linq;

namespace YealinkUsbSDK
{
    public enum HidStateDef { HID_KB_PHONE_STATE, HID_CC_STATE, HID_PRP_STATE }

    public enum ReturnCodeDef { SUCCESS, FAILED }

    public enum CallReturn { SUCCESS, FAILED }

    public enum UsbBusylight { OFF, ON }

    public enum HidInputDef
    {
        HID_INPUT_UNKNOWN, HID_IN_ONHOOK, HID_IN_OFFHOOK, HID_IN_MUTE, HID_IN_RINGER_TOGGLE, HID_IN_RINGER_TOGGLE_ON_OFF,
        HID_IN_FLASH, HID_IN_HOLD, HID_IN_HANDSFREE, HID_IN_DIGITIZER_PHONE_FUNC, HID_IN_DIGITIZER_RELEASED, HID_IN_REDIAL,
        HID_IN_NUMBER0, HID_IN_NUMBER1, HID_IN_NUMBER2, HID_IN_NUMBER3, HID_IN_NUMBER4, HID_IN_NUMBER5, HID_IN_NUMBER6,
        HID_IN_NUMBER7, HID_IN_NUMBER8, HID_IN_NUMBER9, HID_IN_NUMBERSTAR, HID_IN_NUMBERPOUND
    }

    public enum CallAction
    {
        CLA_UNKNOWN, CLA_NONE, CLA_RINGING, CLA_HANGUP, CLA_DROP, CLA_OFFHOOK, CLA_ONHOOK, CLA_MUTE, CLA_UNMUTE, CLA_FLASH
    }

    public class ContactInfo
    {
        public string Name { get; set; }
        public string Number { get; set; }
    }

    public interface IDevice
    {
        int VendorId { get; }
        string Name { get; }
        string DeviceId { get; }
        int ProductId { get; }
        string SerialNumber { get; }
        string FirmwareVersion { get; }
        string DeviceConnectionType { get; }

        bool HasDectInDocked();
        HidStateDef GetHidWorkingState();
        ReturnCodeDef SetHidWorkingState(HidStateDef state);
        IEnumerable<string> GetSupportedFeatures();
        bool IsSetDateTimeSupported();
        bool IsUploadRingtoneSupported();
        bool IsEqualizerSupported();
        bool IsWizardModeSupported();
        bool IsBusylightSupported();
        bool IsPairedListSupported();
        bool IsOffHookSupported();
        bool IsHoldSupport();
        bool IsMuteSupported();
        bool IsRingSupported();
        bool IsOnlineSupported();
        bool IsYlHidStdHidSupported();
        bool IsAudioModeSupported();

        CallReturn OutgoingCall(int callId, ContactInfo remote);
        CallReturn IncomingCall(int callId, ContactInfo remote);
        CallReturn AnswerCall(int callId);
        CallReturn HoldCall(int callId, ContactInfo remote);
        CallReturn ResumeCall(int callId);
        CallReturn MuteCall(int callId);
        CallReturn UnmuteCall(int callId);
        CallReturn TerminateCall(int callId);
        CallReturn SetRing(bool ring);
        ReturnCodeDef SetBusylightStatus(UsbBusylight status);
    }

    public class Device : IDevice
    {
        public Device(string deviceId, string name)
        {
            DeviceId = deviceId;
            Name = name;
        }

        public int VendorId { get; set; }
        public string Name { get; }
        public string DeviceId { get; }
        public int ProductId { get; set; }
        public string SerialNumber { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public string DeviceConnectionType { get; set; } = "USB";

        public HidStateDef HidWorkingState { get; set; } = HidStateDef.HID_PRP_STATE;
        public bool HoldSupported { get; set; } = true;
        public bool MuteSupported { get; set; } = true;
        public bool BusylightSupported { get; set; } = true;

        /// <summary>Calls by the caller's id with their last state: Incoming, Outgoing, Answered, Held, Resumed.</summary>
        public Dictionary<int, string> Calls { get; } = new Dictionary<int, string>();
        public ContactInfo LastContact { get; private set; }
        public bool IsRinging { get; private set; }
        public bool IsMuted { get; private set; }
        public UsbBusylight Busylight { get; private set; }

        public bool HasDectInDocked() => false;
        public HidStateDef GetHidWorkingState() => HidWorkingState;

        public ReturnCodeDef SetHidWorkingState(HidStateDef state)
        {
            HidWorkingState = state;
            return ReturnCodeDef.SUCCESS;
        }

        public IEnumerable<string> GetSupportedFeatures()
        {
            return new[] { ("Hold", HoldSupported), ("Mute", MuteSupported), ("Busylight", BusylightSupported), ("Ring", true), ("OffHook", true) }
                .Where(f => f.Item2).Select(f => f.Item1).ToArray();
        }

        public bool IsSetDateTimeSupported() => false;
        public bool IsUploadRingtoneSupported() => false;
        public bool IsEqualizerSupported() => false;
        public bool IsWizardModeSupported() => false;
        public bool IsBusylightSupported() => BusylightSupported;
        public bool IsPairedListSupported() => false;
        public bool IsOffHookSupported() => true;
        public bool IsHoldSupport() => HoldSupported;
        public bool IsMuteSupported() => MuteSupported;
        public bool IsRingSupported() => true;
        public bool IsOnlineSupported() => false;
        public bool IsYlHidStdHidSupported() => true;
        public bool IsAudioModeSupported() => false;

        public CallReturn OutgoingCall(int callId, ContactInfo remote) => NewCall(callId, remote, "Outgoing");
        public CallReturn IncomingCall(int callId, ContactInfo remote) => NewCall(callId, remote, "Incoming");
        public CallReturn AnswerCall(int callId) => SetCall(callId, "Answered");

        public CallReturn HoldCall(int callId, ContactInfo remote)
        {
            LastContact = remote;
            return SetCall(callId, "Held");
        }

        public CallReturn ResumeCall(int callId) => SetCall(callId, "Resumed");

        public CallReturn MuteCall(int callId) => Mute(callId, true);
        public CallReturn UnmuteCall(int callId) => Mute(callId, false);

        public CallReturn TerminateCall(int callId) => Calls.Remove(callId) ? CallReturn.SUCCESS : CallReturn.FAILED;

        public CallReturn SetRing(bool ring)
        {
            IsRinging = ring;
            return CallReturn.SUCCESS;
        }

        public ReturnCodeDef SetBusylightStatus(UsbBusylight status)
        {
            Busylight = status;
            return ReturnCodeDef.SUCCESS;
        }

        /// <summary>A button on the headset: raises TranslatedButtonInput on every open device service.</summary>
        public void PressButton(HidInputDef button, bool value = true)
        {
            foreach (var service in ServiceFactory.Open)
                service.RaiseButton(new TranslatedButtonInputEventArgs { DeviceId = DeviceId, ButtonId = button, Value = value });
        }

        /// <summary>A call action on the headset: raises CallActionEventInput on every open device service.</summary>
        public void RaiseCallAction(int callId, CallAction action)
        {
            foreach (var service in ServiceFactory.Open)
                service.RaiseCallAction(new CallActionEventArgs { DeviceId = DeviceId, CallId = callId, Type = action });
        }

        private CallReturn NewCall(int callId, ContactInfo remote, string state)
        {
            if (Calls.ContainsKey(callId))
                return CallReturn.FAILED;
            LastContact = remote;
            Calls[callId] = state;
            return CallReturn.SUCCESS;
        }

        private CallReturn SetCall(int callId, string state)
        {
            if (!Calls.ContainsKey(callId))
                return CallReturn.FAILED;
            Calls[callId] = state;
            return CallReturn.SUCCESS;
        }

        private CallReturn Mute(int callId, bool mute)
        {
            if (!Calls.ContainsKey(callId))
                return CallReturn.FAILED;
            IsMuted = mute;
            return CallReturn.SUCCESS;
        }
    }
}
