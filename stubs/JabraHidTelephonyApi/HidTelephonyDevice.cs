// Stand-in for the Jabra HID telephony SDK (JabraHidTelephonyApi.dll): a headset. It records what
// it is told (lock, ringer and caller id, hook, hold, mute, busylight, links) and lets a caller
// raise its button, state and battery events. Every feature is supported unless a caller says not.
using System;

namespace JabraHidTelephonyApi
{
    public enum ButtonId
    {
        Confirmation, OnOff, MicMute, Flash,
        KeyPad0, KeyPad1, KeyPad2, KeyPad3, KeyPad4, KeyPad5, KeyPad6, KeyPad7, KeyPad8, KeyPad9,
        KeyPadStar, KeyPadSharp
    }

    public enum StateId
    {
        AudioLink, CommunicationLink, OutOfRange, HeadsetDocked, HeadsetJackConnected, HeadsetQdConnected, LineBusy, BusyLight
    }

    public class ButtonInputEventArgs : EventArgs
    {
        public ButtonInputEventArgs(ButtonId button, bool? value) { Button = button; Value = value; }
        public ButtonId Button { get; }
        public bool? Value { get; }
    }

    public class StateChangeEventArgs : EventArgs
    {
        public StateChangeEventArgs(StateId state, bool value) { State = state; Value = value; }
        public StateId State { get; }
        public bool Value { get; }
    }

    public class BatteryChangeEventArgs : EventArgs
    {
        public BatteryChangeEventArgs(int levelInPercent, bool charging, bool batteryLow)
        {
            LevelInPercent = levelInPercent;
            Charging = charging;
            BatteryLow = batteryLow;
        }
        public int LevelInPercent { get; }
        public bool Charging { get; }
        public bool BatteryLow { get; }
    }

    public class BatteryStatus
    {
        public int LevelInPercent { get; set; }
        public bool Charging { get; set; }
        public bool BatteryLow { get; set; }
    }

    public interface IHidTelephonyDevice
    {
        event EventHandler<ButtonInputEventArgs> ButtonInput;
        event EventHandler<BatteryChangeEventArgs> BatteryStatusChanged;
        event EventHandler<StateChangeEventArgs> StateChanged;

        string AudioDeviceName { get; }
        string DeviceInstanceId { get; }
        string FirmwareVersion { get; }
        ushort ProductId { get; }

        bool IsAudioLinkSupported { get; }
        bool IsCommunicationLinkSupported { get; }
        bool IsInBandRingerSupported { get; }
        bool IsOutBandRingerSupported { get; }
        bool IsBatteryStatusSupported { get; }
        bool IsCallOnHoldSupported { get; }
        bool IsCallerIdSupported { get; }
        bool IsHookStateSupported { get; }
        bool IsMessageWaitingSupported { get; }
        bool IsMicrophoneMuteSupported { get; }
        bool IsJackConnectionStateSupported { get; }
        bool IsLineBusySupported { get; }
        bool IsQDConnectionStateSupported { get; }
        bool IsOutOfRangeSupported { get; }
        bool IsSetBusylightSupported { get; }

        bool UseInBandRinger { get; }
        bool IsLocked { get; }
        bool IsOffHook { get; }
        bool IsRinging { get; }
        bool IsLineBusy { get; }
        bool IsBusylightOn { get; }
        bool IsCommunicationLinkOpen { get; }
        bool IsAudioLinkOpen { get; }
        bool IsMicrophoneMuted { get; }
        bool IsOnHold { get; }
        bool IsOutOfRange { get; }

        bool Lock();
        void Unlock();
        BatteryStatus GetBatteryStatus();
        void SetRinger(bool ringing);
        void SetRinger(bool ringing, string callerId);
        void SetCallerId(string callerId);
        void SetHookState(bool offHook);
        void SetMicrophoneMuted(bool muted);
        void SetCallOnHold(bool onHold);
        void SetBusylightState(bool on);
        void SetAudioLinkState(bool open);
        void SetCommunicationLinkState(bool open);
    }

    public class HidTelephonyDevice : IHidTelephonyDevice
    {
        public HidTelephonyDevice(string audioDeviceName)
        {
            AudioDeviceName = audioDeviceName;
        }

        public event EventHandler<ButtonInputEventArgs> ButtonInput;
        public event EventHandler<BatteryChangeEventArgs> BatteryStatusChanged;
        public event EventHandler<StateChangeEventArgs> StateChanged;

        public string AudioDeviceName { get; }
        public string DeviceInstanceId { get; set; } = "";
        public string FirmwareVersion { get; set; } = "";
        public ushort ProductId { get; set; }

        public bool IsAudioLinkSupported { get; set; } = true;
        public bool IsCommunicationLinkSupported { get; set; } = true;
        public bool IsInBandRingerSupported { get; set; } = true;
        public bool IsOutBandRingerSupported { get; set; } = true;
        public bool IsBatteryStatusSupported { get; set; } = true;
        public bool IsCallOnHoldSupported { get; set; } = true;
        public bool IsCallerIdSupported { get; set; } = true;
        public bool IsHookStateSupported { get; set; } = true;
        public bool IsMessageWaitingSupported { get; set; } = true;
        public bool IsMicrophoneMuteSupported { get; set; } = true;
        public bool IsJackConnectionStateSupported { get; set; } = true;
        public bool IsLineBusySupported { get; set; } = true;
        public bool IsQDConnectionStateSupported { get; set; } = true;
        public bool IsOutOfRangeSupported { get; set; } = true;
        public bool IsSetBusylightSupported { get; set; } = true;

        public bool UseInBandRinger { get; set; }
        public bool IsLocked { get; private set; }
        public bool IsOffHook { get; private set; }
        public bool IsRinging { get; private set; }
        public bool IsLineBusy { get; set; }
        public bool IsBusylightOn { get; private set; }
        public bool IsCommunicationLinkOpen { get; private set; }
        public bool IsAudioLinkOpen { get; private set; }
        public bool IsMicrophoneMuted { get; private set; }
        public bool IsOnHold { get; private set; }
        public bool IsOutOfRange { get; set; }
        public string CallerId { get; private set; }
        public BatteryStatus BatteryStatus { get; set; }

        public bool Lock() { return IsLocked = true; }
        public void Unlock() { IsLocked = false; }
        /// <summary>
        /// This stub gives null until ChangeBattery runs or a caller sets BatteryStatus. A real
        /// headset reports its own reading.
        /// </summary>
        public BatteryStatus GetBatteryStatus() { return BatteryStatus; }
        public void SetRinger(bool ringing) { IsRinging = ringing; }
        public void SetRinger(bool ringing, string callerId) { IsRinging = ringing; CallerId = callerId; }
        public void SetCallerId(string callerId) { CallerId = callerId; }
        public void SetHookState(bool offHook) { IsOffHook = offHook; }
        public void SetMicrophoneMuted(bool muted) { IsMicrophoneMuted = muted; }
        public void SetCallOnHold(bool onHold) { IsOnHold = onHold; }
        public void SetBusylightState(bool on) { IsBusylightOn = on; }
        public void SetAudioLinkState(bool open) { IsAudioLinkOpen = open; }
        public void SetCommunicationLinkState(bool open) { IsCommunicationLinkOpen = open; }

        /// <summary>A button on the headset: raises ButtonInput with this device as sender.</summary>
        public void PressButton(ButtonId button, bool? value = null)
        {
            ButtonInput?.Invoke(this, new ButtonInputEventArgs(button, value));
        }

        public void ChangeState(StateId state, bool value)
        {
            StateChanged?.Invoke(this, new StateChangeEventArgs(state, value));
        }

        public void ChangeBattery(int levelInPercent, bool charging, bool batteryLow)
        {
            BatteryStatus = new BatteryStatus { LevelInPercent = levelInPercent, Charging = charging, BatteryLow = batteryLow };
            BatteryStatusChanged?.Invoke(this, new BatteryChangeEventArgs(levelInPercent, charging, batteryLow));
        }
    }
}
