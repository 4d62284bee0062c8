/*
 * Drives attached Kuando Busylight devices from headset call events: each call notification
 * updates an entry in a dictionary of calls keyed by call id, and HandleCallInfoChanged folds all
 * entries into one call state and picks a light pattern for it. Each pattern is a state (blink,
 * on, pulse) plus a color, read from the "KuandoBusyLight" settings group at construction and
 * replaced whenever a matching setting changes. The constructor and the device-changed handler
 * both scan the attached devices to decide whether light commands are sent at all. When the SDK
 * was created, Dispose detaches both event handlers and terminates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Busylight;
using Welnolin;
using SDK=Busylight.SDK;


namespace LanbeNo.Ui.KuandoBusyLight
{
	using Ui.Infrastructure;
	using Ui.Infrastructure.Events;

	public class BusyLight : IHeadsetController, IDisposable
	{
		private readonly LogWriter _log;

		public event EventHandler<HeadsetActionEventArgs> HeadsetEvent;
		private readonly Guid _integrationServiceGuid = new Guid("9140600a-58f1-4b43-bc36-675a926c9e2a");

		private readonly SDK m_busyLightSdk;
		
		/// <summary>
		/// Calls keyed by call id, using the default case-sensitive string comparison. Its contents
		/// are the only input to HandleCallInfoChanged, and an empty dictionary turns the light
		/// off.
		/// </summary>
		private readonly Dictionary<string,IHeadsetCallInfo> _calls;
		
		//busyLight information
		private int m_deviceCount;
		/// <summary>
		/// Each flag is ORed over all attached devices, then ANDed with the matching SDK-wide flag,
		/// so a feature counts only if at least one device and the SDK both report it.
		/// </summary>
		private bool m_supportsLights;
		private bool m_supportsSound;
		private bool m_supportsInputEvent;
		private bool m_supportsJingle;


		/// <summary>
		/// Pattern for each call situation. An Undefined state or an Off color makes TriggerState
		/// switch the light off instead.
		/// </summary>
		private KuandoBusyLightStateType m_talkingState;
		private KuandoBusyLightStateType m_alertingState;
		private KuandoBusyLightStateType m_heldState;
		private KuandoBusyLightStateType m_muteState;
		
		private KuandoBusyLightColor m_talkingColor;
		private KuandoBusyLightColor m_alertingColor;
		private KuandoBusyLightColor m_heldColor;
		private KuandoBusyLightColor m_muteColor;

		/// <summary>
		/// True when at least one device is attached but sound is not supported by any device or by
		/// the SDK; false when no device is attached.
		/// </summary>
		private bool ActiveDeviceMuted
		{
			get { return (m_deviceCount > 0) && (!m_supportsSound); }
		}
	
		/// <summary>
		/// Fixed at construction to the light support found then. Later device changes update
		/// IsFunctional but not this field.
		/// </summary>
		private readonly bool m_initialized;

		// Opretter BusyLight API
		public BusyLight()
		{
			m_initialized = false;
			m_deviceCount = 0;

			m_supportsSound = false;
			m_supportsInputEvent = false;
			m_supportsJingle = false;
			m_supportsLights = false;

			m_talkingState = KuandoBusyLightStateType.Undefined;
			m_talkingColor = KuandoBusyLightColor.Off;

			m_alertingState = KuandoBusyLightStateType.Undefined;
			m_alertingColor = KuandoBusyLightColor.Off;

			m_heldState = KuandoBusyLightStateType.Undefined;
			m_heldColor = KuandoBusyLightColor.Off;
			m_muteState = KuandoBusyLightStateType.Undefined;
			m_muteColor = KuandoBusyLightColor.Off;

			_log = Platform.Current.GetLogWriter("BusyLight");

			_calls = new Dictionary<string, IHeadsetCallInfo>();
			// If anything in this block throws, m_initialized stays false and any handlers not yet
			// subscribed stay unsubscribed. If the SDK constructor itself throws, m_busyLightSdk
			// stays null, which Dispose checks for.
			try
			{
				m_busyLightSdk = new SDK();

				var devices = m_busyLightSdk.GetAttachedBusylightDeviceList();

				if (devices.Any())
				{
					m_deviceCount = devices.Length;

					if (_log.IsVerboseEnabled)
						_log.Verbose("Found these available Kuando BusyLight devices");

					foreach (var device in devices)
					{
						if (_log.IsVerboseEnabled)
						{
							_log.Verbose(string.Format("Usb-id: {0} path: {1} firmware-version: {2}", device.USBID, device.HIDDevicePath, device.FirmwareRelease));
							_log.Verbose(string.Format("The device supports the following features, light: {0}, sound: {1}, jingles: {2}, input: {3}", device.IsLightSupported,
								device.IsSoundSupported, device.IsJingleClipSupport, device.IsInputEventSupported));
						}
						m_supportsLights |= device.IsLightSupported;
						m_supportsSound |= device.IsSoundSupported;
						m_supportsInputEvent |= device.IsInputEventSupported;
						m_supportsJingle |= device.IsJingleClipSupport;
					}
				}
				else
				{
					if (_log.IsVerboseEnabled)
					{
						_log.Verbose("Did not find any attached Kuando BusyLight devices..");
					}
				}
				// Example: one device with sound, but an SDK that does not support sound, gives
				// m_supportsSound = true & false = false.
				m_supportsLights &= m_busyLightSdk.IsLightSupported;
				m_supportsSound &= m_busyLightSdk.IsSoundSupported;
				m_supportsInputEvent &= m_busyLightSdk.IsInputEventSupported;
				m_supportsJingle &= m_busyLightSdk.IsJingleClipSupported;

				// Defaults apply only when a setting is absent. For example, with nothing stored,
				// "Talking" reads TalkingState and TalkingColor and falls back to LightOn in Red.
				LoadSetting("Talking",ref m_talkingState,KuandoBusyLightStateType.LightOn,ref m_talkingColor,KuandoBusyLightColor.Red);
				LoadSetting("Alerting", ref m_alertingState, KuandoBusyLightStateType.Blink, ref m_alertingColor, KuandoBusyLightColor.Red);
				LoadSetting("Held", ref m_heldState, KuandoBusyLightStateType.Pulse, ref m_heldColor, KuandoBusyLightColor.Blue);
				LoadSetting("Mute", ref m_muteState, KuandoBusyLightStateType.Pulse, ref m_muteColor, KuandoBusyLightColor.Yellow);

				LanbeNoSettings.SettingChanged += LanbeNoSettingsChanged;

				m_busyLightSdk.OnBusylightChanged += OnBusylightChanged;
				
				
				// True only when some device and the SDK support light. With no device attached,
				// m_supportsLights stays false, so this is false even though the SDK started.
				m_initialized = m_supportsLights;
			}
			catch (Exception exception)
			{
				m_initialized = false;
				_log.Error("Failed to start Kuando Busy Light SDK", exception);
			}
		}

		/// <summary>
		/// Only replaces the stored pattern. The light currently shown is not redrawn until the
		/// next call event reaches HandleCallInfoChanged. Names are compared case-insensitively,
		/// and other names under the key are ignored.
		/// </summary>
		private void LanbeNoSettingsChanged(object sender, SettingChangedEventArgs e)
		{
			if (e != null)
			{
				if (e.Key.Equals("KuandoBusyLight", StringComparison.InvariantCultureIgnoreCase))
				{
					if (e.Name.Equals("TalkingState", StringComparison.InvariantCultureIgnoreCase))
						m_talkingState = KuandoBusyLightStateTypeFromString(e.GetValueAsString());
					else if (e.Name.Equals("TalkingColor", StringComparison.InvariantCultureIgnoreCase))
					{
						m_talkingColor = KuandoBusyLightColorFromString(e.GetValueAsString());
					}
					else if (e.Name.Equals("AlertingState", StringComparison.InvariantCultureIgnoreCase))
					{
						m_alertingState = KuandoBusyLightStateTypeFromString(e.GetValueAsString());
					}
					else if (e.Name.Equals("AlertingColor", StringComparison.InvariantCultureIgnoreCase))
					{
						m_alertingColor = KuandoBusyLightColorFromString(e.GetValueAsString());
					}
					else if (e.Name.Equals("HeldState", StringComparison.InvariantCultureIgnoreCase))
					{
						m_heldState = KuandoBusyLightStateTypeFromString(e.GetValueAsString());
					}
					else if (e.Name.Equals("HeldColor", StringComparison.InvariantCultureIgnoreCase))
					{
						m_heldColor = KuandoBusyLightColorFromString(e.GetValueAsString());
					}
					else if (e.Name.Equals("MuteState", StringComparison.InvariantCultureIgnoreCase))
					{
						m_muteState = KuandoBusyLightStateTypeFromString(e.GetValueAsString());
					}
					else if (e.Name.Equals("MuteColor", StringComparison.InvariantCultureIgnoreCase))
					{
						m_muteColor = KuandoBusyLightColorFromString(e.GetValueAsString());
					}
				}
			}
		}
		
		public bool HasInitialized { get { return m_initialized; } }

		public bool IsFunctional { get { return (m_deviceCount > 0) && m_supportsLights; } }

		public bool HasActiveDevice { get { return m_deviceCount > 0; } }

		/// <summary>
		/// Repeats the constructor's device scan, starting from cleared flags, so IsFunctional
		/// follows the devices now attached. Settings are not reloaded, and the current call
		/// pattern is not re-sent, so a newly attached device gets no light command until the next
		/// call event.
		/// </summary>
		private void OnBusylightChanged()
		{
			if(_log.IsVerboseEnabled)
				_log.Verbose("OnBusylightChanged()");

			m_deviceCount = 0;

			m_supportsSound = false;
			m_supportsInputEvent = false;
			m_supportsJingle = false;
			m_supportsLights = false;

			var devices = m_busyLightSdk.GetAttachedBusylightDeviceList();

			if (devices.Any())
			{
				m_deviceCount = devices.Length;

				if (_log.IsVerboseEnabled)
					_log.Verbose("Found these available Kuando BusyLight devices");

				foreach (var device in devices)
				{
					if (_log.IsVerboseEnabled)
					{
						_log.Verbose(string.Format("Usb-id: {0} path: {1} firmware-version: {2}", device.USBID, device.HIDDevicePath, device.FirmwareRelease));
						_log.Verbose(string.Format("The device supports the following features, light: {0}, sound: {1}, jingles: {2}, input: {3}", device.IsLightSupported,
							device.IsSoundSupported, device.IsJingleClipSupport, device.IsInputEventSupported));
					}
					m_supportsLights |= device.IsLightSupported;
					m_supportsSound |= device.IsSoundSupported;
					m_supportsInputEvent |= device.IsInputEventSupported;
					m_supportsJingle |= device.IsJingleClipSupport;
				}
			}
			else
			{
				if (_log.IsVerboseEnabled)
				{
					_log.Verbose("Did not find any attached Kuando BusyLight devices..");
				}
			}
			m_supportsLights &= m_busyLightSdk.IsLightSupported;
			m_supportsSound &= m_busyLightSdk.IsSoundSupported;
			m_supportsInputEvent &= m_busyLightSdk.IsInputEventSupported;
			m_supportsJingle &= m_busyLightSdk.IsJingleClipSupported;
		}

		/// <summary>
		/// Every light command passes the IsFunctional check, so with no device or no light support
		/// it simply returns.
		/// </summary>
		private void Light(KuandoBusyLightColor color)
		{
			if (IsFunctional)
			{
				m_busyLightSdk.Light(new BusylightColor(){BlueRgbValue = color.BlueValue, GreenRgbValue = color.GreenValue, RedRgbValue = color.RedValue});
			}
		}

		private void Light(int red, int green, int blue)
		{
			Light(new KuandoBusyLightColor(red,green,blue));
		}

		private void Blink(KuandoBusyLightColor color,int ontime,int offtime)
		{
			if (IsFunctional)
			{
				m_busyLightSdk.Blink(new BusylightColor() { BlueRgbValue = color.BlueValue, GreenRgbValue = color.GreenValue, RedRgbValue = color.RedValue }, ontime, offtime);
			}
		}
		private void Blink(int red, int green, int blue, int ontime, int offtime)
		{
			Blink(new KuandoBusyLightColor(red, green, blue),ontime,offtime);
		}

		private void Pulse(PulseSequence seq)
		{
			if (IsFunctional)
			{
				m_busyLightSdk.Pulse(seq);
			}
		}

		//Standard pulse is used
		private void Pulse(KuandoBusyLightColor color)
		{
			// Starts from the SDK's standard pulse sequence and replaces only its color.
			PulseSequence seq = PulseSequence.Standard;
			seq.Color = new BusylightColor() {BlueRgbValue = color.BlueValue, GreenRgbValue = color.GreenValue, RedRgbValue = color.RedValue};

			Pulse(seq);
		}
		private void Pulse(int red, int green, int blue)
		{
			Pulse(new KuandoBusyLightColor(red, green, blue));
		}

		/// <summary>
		/// Matching is case-insensitive. Any other text, including "off", gives Undefined, which
		/// TriggerState treats as off.
		/// </summary>
		private KuandoBusyLightStateType KuandoBusyLightStateTypeFromString(string statedescription)
		{
			if (statedescription.Equals("blink", StringComparison.InvariantCultureIgnoreCase))
				return KuandoBusyLightStateType.Blink;
			if (statedescription.Equals("on", StringComparison.InvariantCultureIgnoreCase))
				return KuandoBusyLightStateType.LightOn;
			if (statedescription.Equals("pulse", StringComparison.InvariantCultureIgnoreCase))
				return KuandoBusyLightStateType.Pulse;
			return KuandoBusyLightStateType.Undefined;
		}

		private KuandoBusyLightColor KuandoBusyLightColorFromString(string hexcolor)
		{
			return new KuandoBusyLightColor(hexcolor);
		}

		/// <summary>
		/// Settings are stored as text, so the default state is turned into the string that
		/// KuandoBusyLightStateTypeFromString parses back. An Undefined default becomes "off",
		/// which parses back to Undefined.
		/// </summary>
		private void LoadSetting(string key, ref KuandoBusyLightStateType state, KuandoBusyLightStateType defaultState,
			ref KuandoBusyLightColor color, KuandoBusyLightColor defaultColor)
		{
			const string m = "KuandoBusyLight";
			var stateDefVal = defaultState == KuandoBusyLightStateType.Blink ? "blink" : 
				(defaultState== KuandoBusyLightStateType.LightOn? "on" :
					(defaultState == KuandoBusyLightStateType.Pulse ? "pulse" : "off"));

			var stateString = LanbeNoSettings.GetSetting(m, string.Intern(key+"State"), stateDefVal);
			state = KuandoBusyLightStateTypeFromString(stateString);


			// Only Yellow, Red, Blue and Green defaults are mapped to their hex text. Any other
			// default color falls back to "000000".
			var colorDefVal = defaultColor.Equals(KuandoBusyLightColor.Yellow) ? KuandoBusyLightColor.Yellow.HexValue :
				(defaultColor.Equals(KuandoBusyLightColor.Red) ? KuandoBusyLightColor.Red.HexValue :
					(defaultColor.Equals(KuandoBusyLightColor.Blue) ? KuandoBusyLightColor.Blue.HexValue :
						(defaultColor.Equals(KuandoBusyLightColor.Green) ? KuandoBusyLightColor.Green.HexValue : "000000")));
			var colorString = LanbeNoSettings.GetSetting(m, string.Intern(key + "Color"), colorDefVal);
			color = KuandoBusyLightColorFromString(colorString);
		}
		private void LightOff()
		{
			Light(KuandoBusyLightColor.Off);
		}

		/// <summary>
		/// Any state other than the three handled ones also switches the light off. Blink always
		/// uses fixed on and off times of 2 each.
		/// </summary>
		private void TriggerState(KuandoBusyLightStateType state,KuandoBusyLightColor color)
		{
			if ((state == KuandoBusyLightStateType.Undefined) || (color.Equals(KuandoBusyLightColor.Off)))
			{
				LightOff();
				return;
			}
			if (state == KuandoBusyLightStateType.Blink)
				Blink(color, 2, 2);
			else if (state == KuandoBusyLightStateType.LightOn)
				Light(color);
			else if (state == KuandoBusyLightStateType.Pulse)
				Pulse(color);
			else //invalid state 
				LightOff();
		}
		private void LightTalking()
		{
			TriggerState(m_talkingState,m_talkingColor);
		}

		private void LightParked()
		{
			TriggerState(m_heldState, m_heldColor);
		}

		private void LightMuted()
		{
			TriggerState(m_muteState, m_muteColor);
		}

		private void LightAlerting()
		{
			TriggerState(m_alertingState, m_alertingColor);
		}

		/// <summary>
		/// New calls start as Ringing whether inbound or outbound, so an outgoing call also shows
		/// the alerting pattern until it is answered. A duplicate id is ignored and does not
		/// refresh the light.
		/// </summary>
		private void AddCallId(string callId, bool inbound, string remoteAddress, string remoteName) 
		{
			_log.Info($"AddCall('{callId}', '{remoteAddress}', '{remoteName}'). Call count is {_calls.Count}.");

			if (!_calls.ContainsKey(callId))
			{
				HeadsetCallInfo callInfo = new HeadsetCallInfo(callId, remoteAddress, remoteName, inbound);
				callInfo.CallState = WPSPCallState.Ringing;
				_calls.Add(callId, callInfo);

				HandleCallInfoChanged();
			}
		}


		/// <summary>
		/// Unknown ids are ignored. Removing the last call turns the light off through
		/// HandleCallInfoChanged.
		/// </summary>
		private void RemoveCallId(string callId)
		{
			IHeadsetCallInfo call;
			if (_calls.TryGetValue(callId, out call))
			{
				_calls.Remove(callId);

				_log.Info($"RemoveCall('{callId}') '{call.Address}', '{call.Name}'. Call count is {_calls.Count}.");

				HandleCallInfoChanged();
			}
		}

		/// <summary>
		/// Returns null when the id is not tracked.
		/// </summary>
		private IHeadsetCallInfo CallInfoFromCallId(string callId)
		{
			IHeadsetCallInfo callInfo;
			if (!_calls.TryGetValue(callId, out callInfo))
				return null;
			return callInfo;
		}
		/// <summary>
		/// Unknown ids are ignored. A null isMuted keeps the call's previous mute flag, so
		/// AnsweredCall or ResumeCall leaves a muted call muted.
		/// </summary>
		private void UpdateCallInfoState(string callId, WPSPCallState state, bool? isMuted = null)
		{
			var callInfo = _calls.TryGetValue(callId, out var call) ? call : null;

			if (callInfo != null)
			{
				callInfo.CallState = state;
				if (isMuted.HasValue)
					callInfo.IsMuted = isMuted.Value;

				HandleCallInfoChanged();
			}
		}

		private void HandleCallInfoChanged()
		{
			if (_calls.Any())
			{
				WPSPCallState callState;
				bool muted=false;
				// With exactly one call, that call's own state and mute flag are used directly.
				if (_calls.Count == 1)
				{
					var call = _calls.First().Value;
					muted = call.IsMuted;
					callState = call.CallState;
				}
				else
				{
					// Several calls are folded by priority: Held, then Ringing or Dialing, then
					// Parked, otherwise Unknown. Muted is true if any call is muted. Example: one
					// Held and one Ringing call give Held, so the talking pattern shows rather
					// than alerting.
					bool held = _calls.Values.FirstOrDefault(x => x.CallState == WPSPCallState.Held) != null;
					bool active = _calls.Values.FirstOrDefault(x => (x.CallState == WPSPCallState.Ringing)||(x.CallState == WPSPCallState.Dialing)) != null;
					muted = _calls.Values.FirstOrDefault(x => x.IsMuted) != null;
					var parked = _calls.Values.FirstOrDefault(x => x.CallState == WPSPCallState.Parked) != null;
					if(held)
						callState = WPSPCallState.Held;
					else if (active)
						callState = WPSPCallState.Ringing;
					else if (parked)
						callState = WPSPCallState.Parked;
					else 
						callState = WPSPCallState.Unknown;
				}
				switch (callState)
				{
					case WPSPCallState.Ringing:
					case WPSPCallState.Dialing:
						LightAlerting();
						break;
					case WPSPCallState.Held:
						LightTalking();
						break;
					case WPSPCallState.Parked:
						LightParked();
						break;
					case WPSPCallState.Disconnected:
					case WPSPCallState.Unknown:
						LightOff();
						break;
					// Any state not listed, such as Connected if the enum has it, shows the
					// talking pattern.
					default:
						LightTalking();
						break;
				}
				// The mute pattern is sent after the state pattern, so it is the last command the
				// device receives. If the mute state is Undefined or its color Off, this switches
				// the light off even while a call is active.
				if (muted)
					LightMuted();
			}
			else
			{
				LightOff();
				
			}
		}

		/// <summary>
		/// Switches the light off and returns the result fixed at construction, not the current
		/// IsFunctional.
		/// </summary>
		public bool Initialize(IHeadsetIntegrationContext integrationContext)
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("Initialize()");

			LightOff();

			return HasInitialized;
		}
		public void AnsweredCall(string callId)
		{
			if (_log.IsVerboseEnabled)
			{
				_log.Verbose("AnsweredCall(" + callId + ")");
			}
			// Answered calls are marked Held, which HandleCallInfoChanged maps to the talking
			// pattern.
			UpdateCallInfoState(callId, WPSPCallState.Held);
		}

		public void HoldCall(string callId)
		{
			if (_log.IsVerboseEnabled)
			{
				_log.Verbose("HoldCall(" + callId + ")");
			}
			// Holding a call marks it Parked, which HandleCallInfoChanged maps to the held
			// pattern.
			UpdateCallInfoState(callId, WPSPCallState.Parked);
		}

		public void IncomingCall(string callId, string remoteAddress, string remoteName)
		{
			if (_log.IsVerboseEnabled)
			{
				_log.Verbose("IncomingCall(" + callId + ", " + remoteAddress + ", " + remoteName + ")");
			}

			AddCallId(callId, true, remoteAddress, remoteName);
		}

		public void MuteCall(string callId, bool mute)
		{
			if (_log.IsVerboseEnabled)
			{
				_log.Verbose($"MuteCall({callId}, {mute})");
			}
			// Muting or unmuting also sets the call state to Held. A call that was Parked or
			// Ringing therefore moves to the talking state, with the mute pattern on top when mute
			// is true.
			UpdateCallInfoState(callId, WPSPCallState.Held, mute);
		}

		public void OutgoingCall(string callId, string remoteAddress, string remoteName)
		{
			if (_log.IsVerboseEnabled)
			{
				_log.Verbose("OutgoingCall(" + callId + ", " + remoteAddress + ", " + remoteName + ")");
			}

			AddCallId(callId, false, remoteAddress, remoteName);
		}

		public void ResumeCall(string callId)
		{
			if (_log.IsVerboseEnabled)
			{
				_log.Verbose("ResumeCall(" + callId + ")");
			}
	
			// Resuming returns the call to Held, the talking state, just as answering does.
			UpdateCallInfoState(callId, WPSPCallState.Held);
		}

		public void TerminateCall(string callId)
		{
			if (_log.IsVerboseEnabled)
			{
				_log.Verbose("TerminateCall(" + callId + ")");
			}
			RemoveCallId(callId);
		}

		/// <summary>
		/// Depends only on device and SDK sound support, never on any call's mute flag.
		/// </summary>
		public bool IsActiveDeviceMuted()
		{
			return ActiveDeviceMuted;
		}

		/// <summary>
		/// The logon, logoff and sound playback notifications only write verbose log lines and
		/// never change the light.
		/// </summary>
		public void LoggedOn()
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("LoggedOn()");
		}

		public void LoggedOff()
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("LoggedOff()");
		}

		public void StartSoundPlayback()
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("StartSoundPlayback()");
		}

		public void StopSoundPlayback()
		{
			if (_log.IsVerboseEnabled)
				_log.Verbose("StopSoundPlayback()");
		}


		private bool _disposed;
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Detaches the handlers and terminates the SDK only if it was created; the call list is
		/// cleared either way when disposing. After Dispose(true), later calls return at once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
				return;
			if (disposing)
			{
				if (m_busyLightSdk != null)
				{
					LanbeNoSettings.SettingChanged -= LanbeNoSettingsChanged;
					m_busyLightSdk.OnBusylightChanged -= OnBusylightChanged;
					m_busyLightSdk.Terminate();
				}
				
				_calls.Clear();
			}
			_disposed = disposing;
		}
	}
}
