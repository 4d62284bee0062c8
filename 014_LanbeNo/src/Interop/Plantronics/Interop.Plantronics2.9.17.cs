/*
 * Declares the interop surface for a headset runtime. The COM interfaces use GUIDs and dispatch
 * ids that bind event sinks and a session manager. The .NET event interfaces and delegates expose
 * each COM callback as a C# event, and each delegate takes the same argument as the matching
 * source method. The session manager returns a session from Register, and that same session is
 * later passed to Unregister. The lower half holds ordinary event interfaces, argument classes and
 * enums, whose defaults are null strings and each enum's zero member.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Interop.Plantronics
{
	/// <summary>
	/// COM source interface whose GUID must equal the type library's, because connection points
	/// find the sink by this interface id; the empty TypeIdentifier lets the type be matched by
	/// that GUID across assemblies.
	/// </summary>
	[ComImport]
	[Guid("7C47219D-4C76-4FF5-8FAC-8C0B719BD0B8")]
	[TypeIdentifier]
	public interface ICOMDeviceListenerEvents
	{
		/// <summary>
		/// Dispatch ids 1 to 5 must stay as in the type library, since calls arrive through
		/// IDispatch by these numbers rather than by method name; the argument comes as an
		/// interface pointer.
		/// </summary>
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onHeadsetButtonPressed([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onHeadsetStateChanged([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

		[DispId(3)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onBaseButtonPressed([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

		[DispId(4)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onBaseStateChanged([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

		[DispId(5)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onATDStateChanged([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);
	}

	/// <summary>
	/// Maps the source interface to C# events; each event has the same name as a method of
	/// ICOMDeviceListenerEvents, and that name match routes a dispatched method to its event.
	/// </summary>
	[ComEventInterface(typeof(ICOMDeviceListenerEvents), typeof(ICOMDeviceListenerEvents))]
	[TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMDeviceListenerEvents_Event")]
	public interface ICOMDeviceListenerEvents_Event
	{
		event ICOMDeviceListenerEvents_onHeadsetButtonPressedEventHandler onHeadsetButtonPressed;

		event ICOMDeviceListenerEvents_onHeadsetStateChangedEventHandler onHeadsetStateChanged;

		event ICOMDeviceListenerEvents_onBaseButtonPressedEventHandler onBaseButtonPressed;

		event ICOMDeviceListenerEvents_onBaseStateChangedEventHandler onBaseStateChanged;

		event ICOMDeviceListenerEvents_onATDStateChangedEventHandler onATDStateChanged;
	}

    /// <summary>
    /// TypeIdentifier pairs a scope GUID with this full name, so the delegate is treated as
    /// equivalent to a type of the same scope and name elsewhere; renaming the type or changing the
    /// string breaks that match, and the same holds for the delegates below.
    /// </summary>
    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMDeviceListenerEvents_onATDStateChangedEventHandler")]
    public delegate void ICOMDeviceListenerEvents_onATDStateChangedEventHandler    ([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMDeviceListenerEvents_onBaseButtonPressedEventHandler")]
    public delegate void ICOMDeviceListenerEvents_onBaseButtonPressedEventHandler  ([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMDeviceListenerEvents_onBaseStateChangedEventHandler")]
    public delegate void ICOMDeviceListenerEvents_onBaseStateChangedEventHandler   ([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMDeviceListenerEvents_onHeadsetButtonPressedEventHandler")]
    public delegate void ICOMDeviceListenerEvents_onHeadsetButtonPressedEventHandler([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMDeviceListenerEvents_onHeadsetStateChangedEventHandler")]
    public delegate void ICOMDeviceListenerEvents_onHeadsetStateChangedEventHandler([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);

	[ComImport]
	[Guid("B8BD5473-6E82-4B5E-AA87-3E971C771CED")]
	[TypeIdentifier]
	public interface ICOMMobilePresenceEvents
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onPresenceChanged([MarshalAs(UnmanagedType.Interface)] COMMobilePresenceEventArgs args);
	}

	[ComEventInterface(typeof(ICOMMobilePresenceEvents), typeof(ICOMMobilePresenceEvents))]
	[TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMMobilePresenceEvents_Event")]
	public interface ICOMMobilePresenceEvents_Event
	{
		event ICOMMobilePresenceEvents_onPresenceChangedEventHandler onPresenceChanged;
	}

    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMMobilePresenceEvents_onPresenceChangedEventHandler")]
    public delegate void ICOMMobilePresenceEvents_onPresenceChangedEventHandler    ([MarshalAs(UnmanagedType.Interface)] COMMobilePresenceEventArgs args);

	[ComImport]
	[Guid("F6DAE359-7E61-4729-B5A7-47C56220794B")]
	[TypeIdentifier]
	public interface ICOMSessionManager
	{
		/// <summary>
		/// Takes the plug-in name as a BSTR and returns the new session through the out parameter;
		/// the caller keeps that session to hand to Unregister.
		/// </summary>
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Register([MarshalAs(UnmanagedType.BStr)] string PluginName,[MarshalAs(UnmanagedType.Interface)] out COMSession pSession);

		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Unregister([MarshalAs(UnmanagedType.Interface)] COMSession pSession);

		/// <summary>
		/// Read-only property; this interface has no member with dispatch id 3, so its ids run 1,
		/// 2, 4 and are not contiguous.
		/// </summary>
		[DispId(4)]
		COMCallManagerState CallManagerState { [return: MarshalAs(UnmanagedType.Interface)] [DispId(4)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
	}

	[ComImport]
	[Guid("EC9236BD-B937-4CB5-B5E6-87A7640E3B99")]
	[TypeIdentifier]
	public interface ICOMSessionManagerEvents
	{
		/// <summary>
		/// [In] marshals the argument only from the caller to the handler, so changes the handler
		/// makes to it are not sent back.
		/// </summary>
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onDeviceStateChanged([In][MarshalAs(UnmanagedType.Interface)] COMStateDeviceEventArgs deviceEventArgs);

		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onCallStateChanged([In][MarshalAs(UnmanagedType.Interface)] COMCallEventArgs callEventArgs);
	}

	[ComEventInterface(typeof(ICOMSessionManagerEvents), typeof(ICOMSessionManagerEvents))]
	[TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMSessionManagerEvents_Event")]
	public interface ICOMSessionManagerEvents_Event
	{
		event ICOMSessionManagerEvents_onDeviceStateChangedEventHandler onDeviceStateChanged;

		event ICOMSessionManagerEvents_onCallStateChangedEventHandler onCallStateChanged;
	}

    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMSessionManagerEvents_onCallStateChangedEventHandler")]
    public delegate void ICOMSessionManagerEvents_onCallStateChangedEventHandler   ([In][MarshalAs(UnmanagedType.Interface)] COMCallEventArgs callEventArgs);

    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMSessionManagerEvents_onDeviceStateChangedEventHandler")]
    public delegate void ICOMSessionManagerEvents_onDeviceStateChangedEventHandler([In][MarshalAs(UnmanagedType.Interface)] COMStateDeviceEventArgs deviceEventArgs);

	// There is no COM here: the remaining types of the type library are plain managed types with
	// the members the plug-in uses; the classes behind them are in SessionManager.cs.

	public interface ICOMCallEvents_Event
	{
		event ICOMCallEvents_onCallRequestedEventHandler onCallRequested;

		event ICOMCallEvents_onCallStateChangedEventHandler onCallStateChanged;
	}

	public delegate void ICOMCallEvents_onCallRequestedEventHandler(COMCallRequestEventArgs callRequestedArgs);

	public delegate void ICOMCallEvents_onCallStateChangedEventHandler(COMCallEventArgs callEventArgs);

	public interface ICOMDeviceEvents_Event
	{
		event ICOMDeviceEvents_onDataReceivedEventHandler onDataReceived;

		event ICOMDeviceEvents_onAudioStateChangedEventHandler onAudioStateChanged;

		event ICOMDeviceEvents_onButtonPressedEventHandler onButtonPressed;

		event ICOMDeviceEvents_onMuteStateChangedEventHandler onMuteStateChanged;
	}

	/// <summary>
	/// The report is passed by ref, so a handler can replace the object and the raiser sees the new
	/// reference once the handler returns.
	/// </summary>
	public delegate void ICOMDeviceEvents_onDataReceivedEventHandler(ref object report);

	public delegate void ICOMDeviceEvents_onAudioStateChangedEventHandler(COMDeviceEventArgs args);

	public delegate void ICOMDeviceEvents_onButtonPressedEventHandler(COMDeviceEventArgs args);

	public delegate void ICOMDeviceEvents_onMuteStateChangedEventHandler(COMDeviceEventArgs args);

	public interface ICOMDeviceEventsExt_Event
	{
		event ICOMDeviceEventsExt_onBatteryLevelChangedEventHandler onBatteryLevelChanged;

		event ICOMDeviceEventsExt_onHeadsetStateChangedEventHandler onHeadsetStateChanged;
	}

	public delegate void ICOMDeviceEventsExt_onBatteryLevelChangedEventHandler(COMBatteryLevelEventArgs args);

	public delegate void ICOMDeviceEventsExt_onHeadsetStateChangedEventHandler(COMHeadsetStateEventArgs args);

	public interface ICOMBaseEvents_Event
	{
		event ICOMBaseEvents_onBaseEventReceivedEventHandler onBaseEventReceived;
	}

	public delegate void ICOMBaseEvents_onBaseEventReceivedEventHandler(COMBaseEventArgs args);

	/// <summary>
	/// Every property starts at its default: call is null, CallState is CallState_Unknown (0) and
	/// the three strings are null until set.
	/// </summary>
	public class COMCallEventArgs
	{
		public COMCall call { get; set; }
		public CallState CallState { get; set; }
		public string DeviceEventKind { get; set; }
		public string CallSource { get; set; }
		public string CallerIdentity { get; set; }
	}

	public class COMCallRequestEventArgs
	{
		public COMContact contact { get; set; }
	}

	public class COMContact
	{
		public int Id { get; set; }
		public string Name { get; set; }
	}

	public class COMStateDeviceEventArgs
	{
		public DeviceChangeState DeviceState { get; set; }
	}

	public class COMDeviceEventArgs
	{
		public string AudioState { get; set; }
		public DeviceHeadsetButton ButtonPressed { get; set; }
		public bool mute { get; set; }
	}

	/// <summary>
	/// One argument type serves all five listener events; DeviceEventType tells which kind fired,
	/// and fields for the other kinds keep their defaults unless something sets them.
	/// </summary>
	public class COMDeviceListenerEventArgs
	{
		public COMDeviceEventType DeviceEventType { get; set; }
		public DeviceHeadsetButton HeadsetButton { get; set; }
		public string HeadsetStateChange { get; set; }
		public DeviceBaseButton BaseButton { get; set; }
		public string BaseStateChange { get; set; }
		public string ATDStateChange { get; set; }
		public int DialedKey { get; set; }
	}

	public class COMBaseEventArgs
	{
		public string EventType { get; set; }
	}

	public class COMBatteryLevelEventArgs
	{
		/// <summary>
		/// Plain int with no range enforced here; an unset value reads as 0.
		/// </summary>
		public int BatteryLevel { get; set; }
	}

	public class COMHeadsetStateEventArgs
	{
		public string HeadsetState { get; set; }
	}

	public class COMMobilePresenceEventArgs
	{
		public string MobileCallState { get; set; }
	}

	/// <summary>
	/// Members take implicit values 0 to 5, so CallState_Ended is 5; inserting a member in the
	/// middle would shift every later value.
	/// </summary>
	public enum CallState
	{
		CallState_Unknown,
		CallState_Ringing,
		CallState_Dialing,
		CallState_InProgress,
		CallState_OnHold,
		CallState_Ended
	}

	public enum CallRingTone
	{
		RingTone_Unknown
	}

	public enum CallAudioRoute
	{
		AudioRoute_ToHeadset,
		AudioRoute_ToSystem
	}

	/// <summary>
	/// Values 0, 1 and 2 match PlantronicsDeviceState member for member, so an integer cast between
	/// the two enums keeps the meaning.
	/// </summary>
	public enum DeviceChangeState
	{
		DeviceState_Unknown,
		DeviceState_Added,
		DeviceState_Removed
	}

	/// <summary>
	/// Implicit values 1 to 5 equal the dispatch ids of the five ICOMDeviceListenerEvents methods
	/// in the same order; for example, DeviceEventType_BaseStateChanged is 4, like
	/// onBaseStateChanged, and Unknown is 0.
	/// </summary>
	public enum COMDeviceEventType
	{
		DeviceEventType_Unknown,
		DeviceEventType_HeadsetButtonPressed,
		DeviceEventType_HeadsetStateChanged,
		DeviceEventType_BaseButtonPressed,
		DeviceEventType_BaseStateChanged,
		DeviceEventType_ATDStateChanged
	}

	public enum DeviceHeadsetButton
	{
		HeadsetButton_Unknown,
		HeadsetButton_VolumeUp,
		HeadsetButton_VolumeDown,
		HeadsetButton_Mute,
		HeadsetButton_Talk,
		HeadsetButton_Flash
	}

	public enum DeviceBaseButton
	{
		BaseButton_Unknown,
		BaseButton_DialPad
	}

	/// <summary>
	/// VersionType_USBFirmware is 0, so it is also what an unset field of this type holds.
	/// </summary>
	public enum FirmwareVersionType
	{
		VersionType_USBFirmware,
		VersionType_BluetoothFirmware,
		VersionType_BaseFirmware,
		VersionType_RemoteFirmware
	}
}
