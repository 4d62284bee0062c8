// Stand-in for the Spokes SDK runtime's COM server (session manager, sessions, call command,
// call manager state, calls and the active device), as plain managed types. One runtime serves
// the machine, so its sessions and its active device are shared by every COMSessionManager. A
// caller attaches a device and raises the device's button and mute events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Interop.Plantronics
{
	[Guid("750B4A16-1338-4DB0-85BB-C6C89E4CB9AC")]
	public class COMSessionManager : ICOMSessionManager, ICOMSessionManagerEvents_Event
	{
		/// <summary>
		/// Every manager ever created is listed here so that SetActiveDevice can tell each one. The
		/// lock on this list also guards ms_sessions and ms_nextSessionId.
		/// </summary>
		private static readonly List<COMSessionManager> ms_managers = new List<COMSessionManager>();
		private static readonly List<COMSession> ms_sessions = new List<COMSession>();
		/// <summary>
		/// Session ids are pre-incremented under the lock, so the first is 1. They are unique
		/// across all managers, not per manager.
		/// </summary>
		private static int ms_nextSessionId;

		public COMSessionManager()
		{
			lock (ms_managers)
				ms_managers.Add(this);
		}

		public static COMDevice ActiveDevice { get; private set; }

		public static COMSession[] Sessions
		{
			// This returns a copy, so callers can enumerate it without holding the lock while
			// sessions register or unregister.
			get { lock (ms_managers) return ms_sessions.ToArray(); }
		}

		public event ICOMSessionManagerEvents_onDeviceStateChangedEventHandler onDeviceStateChanged;
		public event ICOMSessionManagerEvents_onCallStateChangedEventHandler onCallStateChanged;

		public void Register(string PluginName, out COMSession pSession)
		{
			lock (ms_managers)
			{
				pSession = new COMSession(this, PluginName, ++ms_nextSessionId);
				ms_sessions.Add(pSession);
			}
		}

		public void Unregister(COMSession pSession)
		{
			lock (ms_managers)
			{
				ms_sessions.Remove(pSession);
				ms_managers.Remove(this);
			}
		}

		public COMCallManagerState CallManagerState
		{
			get
			{
				// This counts the calls of every session on the machine, not only the sessions
				// registered here. Ringing and dialing calls count in neither field, and ended
				// calls have already been removed. For example, one call in progress and two on
				// hold give HasActiveCall true and NumberOfHoldCalls 2.
				var calls = Sessions.SelectMany(s => s.CallCommand.Calls).ToArray();
				return new COMCallManagerState
				{
					HasActiveCall = calls.Any(c => c == CallState.CallState_InProgress),
					NumberOfHoldCalls = calls.Count(c => c == CallState.CallState_OnHold)
				};
			}
		}

		/// <summary>
		/// Plugs a device in (null unplugs it) and tells every session manager.
		/// </summary>
		public static void SetActiveDevice(COMDevice device)
		{
			var state = device != null ? DeviceChangeState.DeviceState_Added : DeviceChangeState.DeviceState_Removed;
			ActiveDevice = device;
			// Handlers run outside the lock, on a snapshot. A handler may therefore create or
			// unregister managers without deadlocking or changing the list mid-loop.
			COMSessionManager[] managers;
			lock (ms_managers)
				managers = ms_managers.ToArray();
			foreach (var manager in managers)
				manager.onDeviceStateChanged?.Invoke(new COMStateDeviceEventArgs { DeviceState = state });
		}

		internal void RaiseCallStateChanged(COMCallEventArgs args)
		{
			onCallStateChanged?.Invoke(args);
		}
	}

	public class COMSession : ICOMCallEvents_Event
	{
		private readonly COMSessionManager _manager;

		internal COMSession(COMSessionManager manager, string pluginName, int sessionId)
		{
			_manager = manager;
			PluginName = pluginName;
			SessionId = sessionId;
			CallCommand = new COMCallCommand(this);
		}

		public string PluginName { get; }
		public int SessionId { get; }
		internal COMCallCommand CallCommand { get; }

		public event ICOMCallEvents_onCallRequestedEventHandler onCallRequested;
		public event ICOMCallEvents_onCallStateChangedEventHandler onCallStateChanged;

		/// <summary>
		/// With no device plugged in, the runtime's answer does not cast to a device.
		/// </summary>
		public COMDevice GetActiveDevice()
		{
			// Callers must catch InvalidCastException rather than test the result for null.
			return COMSessionManager.ActiveDevice ?? throw new InvalidCastException("No active device.");
		}

		public COMCallCommand GetCallCommand() => CallCommand;

		public void Unregister()
		{
			_manager.Unregister(this);
		}

		internal void RaiseCallStateChanged(COMCall call, CallState state)
		{
			// The same args go first to the session's own handlers and then to its manager's
			// handlers.
			var args = new COMCallEventArgs { call = call, CallState = state, CallSource = PluginName, DeviceEventKind = "CallStateChanged" };
			onCallStateChanged?.Invoke(args);
			_manager.RaiseCallStateChanged(args);
		}
	}

	public class COMCallManagerState
	{
		public bool HasActiveCall { get; set; }
		public int NumberOfHoldCalls { get; set; }
	}

	[Guid("F8729099-4E9F-4135-A157-D6CADBECEA88")]
	public class COMCall
	{
		public int Id { get; set; }
	}

	/// <summary>
	/// Keeps the state of each call of its session by call id and reports every change.
	/// </summary>
	public class COMCallCommand
	{
		private readonly COMSession _session;
		private readonly Dictionary<int, CallState> _calls = new Dictionary<int, CallState>();

		internal COMCallCommand(COMSession session)
		{
			_session = session;
		}

		internal CallState[] Calls
		{
			// This returns a snapshot copy, so CallManagerState can read it while calls change on
			// other threads.
			get { lock (_calls) return _calls.Values.ToArray(); }
		}

		public void IncomingCall(COMCall call, COMContact contact, CallRingTone tone, CallAudioRoute route) => SetState(call, CallState.CallState_Ringing);
		public void OutgoingCall(COMCall call, COMContact contact, CallAudioRoute route) => SetState(call, CallState.CallState_Dialing);
		public void InsertCall(COMCall call, COMContact contact) => SetState(call, CallState.CallState_InProgress);
		public void AnsweredCall(COMCall call) => SetState(call, CallState.CallState_InProgress);
		public void HoldCall(COMCall call) => SetState(call, CallState.CallState_OnHold);
		public void ResumeCall(COMCall call) => SetState(call, CallState.CallState_InProgress);
		public void TerminateCall(COMCall call) => SetState(call, CallState.CallState_Ended);

		public void MuteCall(COMCall call, bool mute)
		{
			// Mute goes to the shared active device, whichever session owns the call. With no
			// device plugged in it is dropped. No call state event is raised either way.
			var device = COMSessionManager.ActiveDevice;
			if (device != null)
				device.HostCommand.mute = mute;
		}

		private void SetState(COMCall call, CallState state)
		{
			lock (_calls)
			{
				// Ending a call removes its id, so CallManagerState stops counting it. Ending an
				// unknown id still raises the event. Any other state adds the id or overwrites it.
				if (state == CallState.CallState_Ended)
					_calls.Remove(call.Id);
				else
					_calls[call.Id] = state;
			}
			// The event is raised outside the lock, so handlers may read Calls.
			_session.RaiseCallStateChanged(call, state);
		}
	}

	public class COMHostCommand
	{
		public bool mute { get; set; }

		/// <summary>
		/// Firmware versions by type; a type the device lacks is a COM error.
		/// </summary>
		public Dictionary<FirmwareVersionType, string> FirmwareVersions { get; } = new Dictionary<FirmwareVersionType, string>();

		public string GetFirmwareVersion(FirmwareVersionType type)
		{
			if (FirmwareVersions.TryGetValue(type, out var version))
				return version;
			throw new COMException("Firmware version not available: " + type);
		}
	}

	public class COMDevice : ICOMDeviceEvents_Event, ICOMDeviceEventsExt_Event, ICOMBaseEvents_Event, ICOMDeviceListenerEvents_Event, ICOMMobilePresenceEvents_Event
	{
		public COMHostCommand HostCommand { get; } = new COMHostCommand();
		public string InternalName { get; set; }
		public string ManufacturerName { get; set; }
		public string ProductName { get; set; }
		public int VendorId { get; set; }
		public int ProductId { get; set; }
		public int VersionNumber { get; set; }

		public event ICOMDeviceEvents_onDataReceivedEventHandler onDataReceived;
		public event ICOMDeviceEvents_onAudioStateChangedEventHandler onAudioStateChanged;
		public event ICOMDeviceEvents_onButtonPressedEventHandler onButtonPressed;
		public event ICOMDeviceEvents_onMuteStateChangedEventHandler onMuteStateChanged;
		public event ICOMDeviceEventsExt_onBatteryLevelChangedEventHandler onBatteryLevelChanged;
		public event ICOMDeviceEventsExt_onHeadsetStateChangedEventHandler onHeadsetStateChanged;
		public event ICOMBaseEvents_onBaseEventReceivedEventHandler onBaseEventReceived;
		public event ICOMDeviceListenerEvents_onHeadsetButtonPressedEventHandler onHeadsetButtonPressed;
		private ICOMDeviceListenerEvents_onHeadsetStateChangedEventHandler _listenerHeadsetStateChanged;
		/// <summary>
		/// This is implemented explicitly because the Ext interface also declares
		/// onHeadsetStateChanged with another handler type. This one is reachable only through
		/// ICOMDeviceListenerEvents_Event.
		/// </summary>
		event ICOMDeviceListenerEvents_onHeadsetStateChangedEventHandler ICOMDeviceListenerEvents_Event.onHeadsetStateChanged
		{
			add => _listenerHeadsetStateChanged += value;
			remove => _listenerHeadsetStateChanged -= value;
		}
		public event ICOMDeviceListenerEvents_onBaseButtonPressedEventHandler onBaseButtonPressed;
		public event ICOMDeviceListenerEvents_onBaseStateChangedEventHandler onBaseStateChanged;
		public event ICOMDeviceListenerEvents_onATDStateChangedEventHandler onATDStateChanged;
		public event ICOMMobilePresenceEvents_onPresenceChangedEventHandler onPresenceChanged;

		/// <summary>
		/// A button pressed on the headset, as the device and its listener report it.
		/// </summary>
		public void PressButton(DeviceHeadsetButton button)
		{
			// The device event comes first and carries the current mute state. The listener event
			// follows with the same button.
			onButtonPressed?.Invoke(new COMDeviceEventArgs { ButtonPressed = button, mute = HostCommand.mute });
			onHeadsetButtonPressed?.Invoke(new COMDeviceListenerEventArgs { DeviceEventType = COMDeviceEventType.DeviceEventType_HeadsetButtonPressed, HeadsetButton = button });
		}

		/// <summary>
		/// The headset's own mute switch.
		/// </summary>
		public void SetMute(bool mute)
		{
			// The state is set before raising the event, so handlers that read HostCommand.mute
			// see the new value.
			HostCommand.mute = mute;
			onMuteStateChanged?.Invoke(new COMDeviceEventArgs { mute = mute });
		}
	}
}
