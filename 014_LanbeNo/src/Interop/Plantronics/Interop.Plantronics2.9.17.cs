using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Interop.Plantronics
{
	/// <summary>
	/// COM callback contract for headset and base events. The GUID and the DispIds must match the
	/// type library exactly, or events will not be delivered.
	/// </summary>
	[ComImport]
	[Guid("7C47219D-4C76-4FF5-8FAC-8C0B719BD0B8")]
	[TypeIdentifier]
	public interface ICOMDeviceListenerEvents
	{
		/// <summary>
		/// DispIds are how the source calls each method by dispatch, so renaming a method is
		/// harmless but changing or reordering an id breaks delivery.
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

		/// <summary>
		/// DispId 5 carries ATD state changes. The ids run 1 to 5 with no gaps.
		/// </summary>
		[DispId(5)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onATDStateChanged([MarshalAs(UnmanagedType.Interface)] COMDeviceListenerEventArgs args);
	}

	/// <summary>
	/// Managed event view of the callback interface above. The runtime connects to the COM source
	/// through ICOMDeviceListenerEvents when a handler is added.
	/// </summary>
	[ComImport]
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
    /// Delegate signatures must match the callback methods, including the Interface marshaling of
    /// args.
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

	/// <summary>
	/// Callback contract for mobile presence changes, with a single DispId.
	/// </summary>
	[ComImport]
	[Guid("B8BD5473-6E82-4B5E-AA87-3E971C771CED")]
	[TypeIdentifier]
	public interface ICOMMobilePresenceEvents
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onPresenceChanged([MarshalAs(UnmanagedType.Interface)] COMMobilePresenceEventArgs args);
	}

	[ComImport]
	[ComEventInterface(typeof(ICOMMobilePresenceEvents), typeof(ICOMMobilePresenceEvents))]
	[TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMMobilePresenceEvents_Event")]
	public interface ICOMMobilePresenceEvents_Event
	{
		event ICOMMobilePresenceEvents_onPresenceChangedEventHandler onPresenceChanged;
	}

    [TypeIdentifier("69ED1B66-6D98-4C42-858E-7D8CB2728AB7", "Interop.Plantronics.ICOMMobilePresenceEvents_onPresenceChangedEventHandler")]
    public delegate void ICOMMobilePresenceEvents_onPresenceChangedEventHandler    ([MarshalAs(UnmanagedType.Interface)] COMMobilePresenceEventArgs args);

	/// <summary>
	/// Session registration entry point. Every Register that succeeds should be paired with an
	/// Unregister of the returned session.
	/// </summary>
	[ComImport]
	[Guid("F6DAE359-7E61-4729-B5A7-47C56220794B")]
	[TypeIdentifier]
	public interface ICOMSessionManager
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Register([MarshalAs(UnmanagedType.BStr)] string PluginName,[MarshalAs(UnmanagedType.Interface)] out COMSession pSession);

		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void Unregister([MarshalAs(UnmanagedType.Interface)] COMSession pSession);

		/// <summary>
		/// DispId 3 is skipped here, so ids are not sequential. The property's DispId must stay 4
		/// to match the dispatch interface.
		/// </summary>
		[DispId(4)]
		COMCallManagerState CallManagerState { [return: MarshalAs(UnmanagedType.Interface)] [DispId(4)] [MethodImpl(MethodImplOptions.InternalCall)] get; }
	}

	/// <summary>
	/// Device and call state callbacks. The arguments are marked In, so the callee receives them
	/// and does not hand them back.
	/// </summary>
	[ComImport]
	[Guid("EC9236BD-B937-4CB5-B5E6-87A7640E3B99")]
	[TypeIdentifier]
	public interface ICOMSessionManagerEvents
	{
		[DispId(1)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onDeviceStateChanged([In][MarshalAs(UnmanagedType.Interface)] COMStateDeviceEventArgs deviceEventArgs);

		[DispId(2)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		void onCallStateChanged([In][MarshalAs(UnmanagedType.Interface)] COMCallEventArgs callEventArgs);
	}

	/// <summary>
	/// Managed event view of the session manager callbacks, wired the same way as the device
	/// listener events.
	/// </summary>
	[ComImport]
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
}
