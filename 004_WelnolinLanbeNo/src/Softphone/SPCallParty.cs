using Welnolin.LanbeNo.Connections;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Schema;
using Welnolin.LanbeNo.Schema.Security;
using Welnolin.LanbeNo.Schema.Softphone;
using Welnolin.LanbeNo.Security;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Represents a party of a call (e.g. originating party, destination party)
	/// </summary>
	public sealed class SPCallParty
		: WPObject<SPPermission>
	{
		#region Events

		/// <summary>
		/// Occurs when a child SP call party is added to the current call party.
		/// </summary>
		public event EventHandler<SPCallParty> ChildPartyAdded;

		/// <summary>
		/// Occurs when a DTMF digit is received for the current call party.
		/// </summary>
		public event EventHandler<DtmfDigitEventArgs> DtmfDigitReceived;

		#endregion

		#region Constants

		/// <summary>
		/// The name that identifies the object
		/// </summary>
		internal const string NAME = "SPCallParty";

		#endregion

		#region Fields

		private string m_address;
		private SPCallAssociation m_association;
		private SPCodec m_AudioCodec;
		private SPCallDisconnectCause m_cause;
		private DataObjectReference m_DataObjectReference;
		private DeviceClass m_deviceClass;
		private SPCallDirection m_direction;
		private string m_displayName;
		private EIDIdentity m_eidIdentity;
		private IReadOnlyList<EIDProvider> m_eidProviders;
		private SPCallOrigin m_origin;
		/// <summary>
		/// Stays Unknown until State is first changed. The State setter copies the old value here
		/// before storing the new one.
		/// </summary>
		private SPCallState m_previousState = SPCallState.Unknown;
		private SPCallState m_state;
		private SPCodec m_VideoCodec;

		#endregion

		#region Properties

		/// <summary>
		/// Gets the address of the call party.
		/// </summary>
		public string Address
		{
			get => m_address;
			// Stores the normalized address, not the raw value. A tel URI keeps only its path, and
			// a sip or sips URI keeps the part before '@'. Any other string is stored unchanged,
			// and null is stored as an empty string.
			internal set => SetPropertyEquatable(ref m_address, GetAddress(value));
		}

		/// <summary>
		/// Gets the call association type of the current call party.
		/// </summary>
		public SPCallAssociation Association
		{
			get => m_association;
			internal set => SetPropertyComparableStruct(ref m_association, value);
		}

		/// <summary>
		/// Gets the audio codec of the call party.
		/// </summary>
		public SPCodec AudioCodec
		{
			get => m_AudioCodec;
			internal set => SetPropertyDirect(ref m_AudioCodec, value);
		}

		/// <summary>
		/// Gets the call associated with the call party.
		/// </summary>
		public SPCall Call => GetParentToRoot<SPCall>();

		/// <summary>
		/// Gets the data object associated with the call.
		/// </summary>
		public DataObjectReference DataObject
		{
			get => m_DataObjectReference;
			internal set => SetPropertyDirect(ref m_DataObjectReference, value);
		}

		/// <summary>
		/// Gets the device class of the call party.
		/// </summary>
		[WPToken.Object("SPCallParty", DummyToken.Device)]
		public DeviceClass DeviceClass
		{
			get => m_deviceClass;
			internal set => SetPropertyComparableStruct(ref m_deviceClass, value);
		}

		/// <summary>
		/// Gets the call direction of the call party.
		/// </summary>
		public SPCallDirection Direction
		{
			get => m_direction;
			internal set => SetPropertyComparableStruct(ref m_direction, value);
		}

		/// <summary>
		/// Gets the disconnect cause of the call party.
		/// </summary>
		public SPCallDisconnectCause DisconnectCause
		{
			get => m_cause;
			internal set => SetPropertyComparableStruct(ref m_cause, value);
		}

		/// <summary>
		/// Gets the display name of the call party.
		/// </summary>
		public string DisplayName
		{
			get => m_displayName;
			internal set => SetPropertyEquatable(ref m_displayName, value);
		}

		/// <summary>
		/// Gets the user's EID identity.
		/// </summary>
		[WPToken.Object("SPCallParty", DummyToken.Ident)]
		public EIDIdentity EIDIdentity
		{
			get => m_eidIdentity;
			internal set => SetPropertyDirect(ref m_eidIdentity, value);
		}

		/// <summary>
		/// Gets the list of providers that can verify the user's EID.
		/// </summary>
		public IReadOnlyList<EIDProvider> EIDProviders
		{
			get => m_eidProviders;
			internal set => SetPropertyDirect(ref m_eidProviders, value);
		}

		/// <summary>
		/// Gets a value indicating whether the party has a display name.
		/// </summary>
		public bool HaveDisplayName => !string.IsNullOrEmpty(DisplayName);

		/// <summary>
		/// Gets the LanbeNo object type name.
		/// </summary>
		public override string ObjectType => NAME;

		/// <summary>
		/// Gets the call origin of the call party.
		/// </summary>
		public SPCallOrigin Origin
		{
			get => m_origin;
			internal set => SetPropertyComparableStruct(ref m_origin, value);
		}

		/// <summary>
		/// Gets the parent call party.
		/// </summary>
		public SPCallParty ParentParty => Parent as SPCallParty;

		/// <summary>
		/// Gets the previous state of the call party.
		/// </summary>
		public SPCallState PreviousState => m_previousState;

		/// <summary>
		/// Gets the recording state of the call party.
		/// </summary>
		public SPCallRecordingState RecordingState
		{
			get => m_recordingState;
			internal set => SetPropertyComparable(ref m_recordingState, value);
		}

		/// <summary>
		/// Gets the call state of the call party.
		/// </summary>
		public SPCallState State
		{
			get => m_state;
			internal set
			{
				// This early return keeps PreviousState intact when the same state is assigned
				// again. Without it, PreviousState would be overwritten with the current state.
				if (m_state == value) return;

				// This must run before the state is stored. Swapping the order would record the
				// new state as the previous one.
				m_previousState = m_state;
				SetPropertyComparableStruct(ref m_state, value);
			}
		}

		/// <summary>
		/// Gets the video codec of the call party.
		/// </summary>
		public SPCodec VideoCodec
		{
			get => m_VideoCodec;
			internal set => SetPropertyDirect(ref m_VideoCodec, value);
		}
		/// <summary>
		/// Starts as Unavailable, so a party reports no recording until the server sets a state.
		/// </summary>
		private SPCallRecordingState m_recordingState = SPCallRecordingState.Unavailable;

		#endregion

		#region Constructor & Finalizer

		internal SPCallParty(LogWriter log, WPContext cx)
			: base(log, cx)
		{
			// This constructor and the base constructor are internal, which
			// means that no external code is able to directly instantiate the
			// object. Therefore all instances are created internally in
			// response to command calls (like system or disptacher objects)
			// or in response to events (like SPCallParty objects).
		}

		#endregion

		#region Available Async Methods

		/// <summary>
		/// Attempts to accept an incoming call.
		/// </summary>
		/// <returns>Result of the call acceptance.</returns>
		public async Task<WPResult> AcceptAsync()
		{
			p_Log.Verbose("AcceptAsync()");

			var cmd = new SPAcceptRequest
			{
				// Target: Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPAcceptResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to answer an incoming call into a conversation.
		/// </summary>
		/// <returns>Result of the call conversion.</returns>
		public async Task<WPResult> AnswerAsync()
		{
			p_Log.Verbose("AnswerAsync()");

			var cmd = new SPAnswerRequest
			{
				// Target: Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPAnswerResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Gets a value indicating whether the current state will allow the
		/// caller to verify the represented caller's EID.
		/// </summary>
		/// <param name="provider">The EID provider used for verification.</param>
		/// <returns>true if EID verification is allowed</returns>
		public bool CanVerifyEID(EIDProvider provider)
		{
			// Unknown is never verifiable, even if the provider list contains it.
			if (provider == EIDProvider.Unknown) return false;

			if (ACL.HasAccess(SPPermission.VerifyEID))
			{
				// Takes a local copy, so the loop reads one list even if EIDProviders is replaced
				// meanwhile. A null or empty list means no provider can be verified.
				var providers = m_eidProviders;
				if (providers != null && providers.Count > 0)
				{
					for (int i = 0, l = providers.Count; i < l; i++)
					{
						if (providers[i] == provider) return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Attempts to disconnect a call.
		/// </summary>
		/// <param name="cause">Cause of the call disconnection.</param>
		/// <returns>Result of the call disconnection.</returns>
		public async Task<WPResult> DisconnectAsync(SPCallDisconnectCause cause = SPCallDisconnectCause.Normal)
		{
			if (p_Log.IsVerboseEnabled) p_Log.Verbose($"DisconnectAsync({cause})");

			var cmd = new SPDisconnectRequest
			{
				// Cause:   Optional (integer, default: 0), see SP.CallDisconnectCause
				Cause = cause,

				// Target:  Required (WPTarget)
				Target = new WPTarget(this)
			};

			// /9/  ERROR CODE: 9 = NotConnected
			// ===  not connected with the telephony system (or may be shutting down)

			var response = await Context.Connection.SendAsync<SPDisconnectResponse>(this, cmd).SuppressContextFlow();
			// Only NotConnected triggers a local disconnect. Any other failure leaves State as the
			// server last reported it.
			if (!response.Result && response.Result.Code == ErrorCode.NotConnected)
			{
				// The guard prevents a second Disconnected transition, which would overwrite
				// PreviousState and raise a redundant change. The cause is set before the state,
				// so handlers that react to the state change already see Error.
				if (State != SPCallState.Disconnected)
				{
					DisconnectCause = SPCallDisconnectCause.Error;
					State = SPCallState.Disconnected;
				}
			}
			return response.Result;
		}

		/// <summary>
		/// Attempts to handoff an active call from the softphone to a physical
		/// telephone device.
		/// </summary>
		/// <returns>Result of the call handoff operation.</returns>
		public async Task<WPResult> HandoffAsync()
		{
			if (p_Log.IsVerboseEnabled) p_Log.Verbose("HandoffAsync()");

			var cmd = new SPHandoffRequest
			{
				// Target: Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPHandoffResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to place an active call on hold.
		/// </summary>
		/// <returns>Result of the call hold operation.</returns>
		public async Task<WPResult> HoldAsync(HoldOptions options = null)
		{
			if (p_Log.IsVerboseEnabled) p_Log.Verbose("HoldAsync()");

			var cmd = HoldOptions.CreateRequest(options, new WPTarget(this));

			var response = await Context.Connection.SendAsync<SPHoldResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to place a call to the destination represented by the
		/// specified URI.
		/// </summary>
		/// <param name="targetUri">URI representing the call target.</param>
		/// <param name="options">Call options.</param>
		/// <returns>Result from the make call operation.</returns>
		/// <exception cref="ArgumentNullException">Thrown when the specified
		/// <paramref name="targetUri"/> is null.</exception>
		public async Task<WPResult> MakeCallAsync(Uri targetUri, MakeCallOptions options = null)
		{
			Constraints.NotNull(targetUri, "targetUri");

			if (p_Log.IsVerboseEnabled) p_Log.Verbose($"MakeCallAsync({targetUri})");

			// A non-dialable URI returns BadInput without contacting the server.
			if (!targetUri.IsDialableUri()) return new WPResult(ErrorCode.BadInput, "non-dialable URI");

			var cmd = MakeCallOptions.CreateRequest(targetUri, options, new WPTarget(this));

			var response = await Context.Connection.SendAsync<SPMakeCallResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to move an active call, that is currently in SoftPhone
		/// "Video" mode, to another video capable device.
		/// </summary>
		/// <param name="class">Device class identifier.</param>
		/// <returns>Result of the call move operation.</returns>
		[WPToken.Object("SPCallParty", DummyToken.Device)]
		public async Task<WPResult> MoveCallAsync(DeviceClass? @class)
		{
			if (p_Log.IsVerboseEnabled) p_Log.Verbose($"MoveCallAsync({@class})");

			var cmd = new SPMoveCallRequest
			{
				// Class:   Optional (string)
				// Target:  Required (WPTarget)
				DeviceClass = @class.HasValue ? @class.Value.ToString() : null,
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPMoveCallResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to answer an incoming call as a new party in a
		/// conversation.
		/// </summary>
		/// <returns>Result of the call pick operation.</returns>
		public async Task<WPResult> PickCallAsync()
		{
			p_Log.Verbose("PickCallAsync()");

			var cmd = new SPPickCallRequest
			{
				// Target: Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPPickCallResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to resume a suspended recording.
		/// </summary>
		/// <returns>Result of the resume recording operation.</returns>
		public async Task<WPResult> ResumeRecordingAsync()
		{
			p_Log.Verbose("ResumeRecordingAsync()");

			var cmd = new SPResumeRecordingRequest
			{
				// Target: Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPResumeRecordingResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to send the specified DTMF string to any connected call.
		/// </summary>
		/// <param name="dtmfString">DTMF digit string to be sent.</param>
		/// <returns>Result of the send DTMF operation.</returns>
		/// <exception cref="ArgumentNullException">Thrown when the specified
		/// <paramref name="dtmfString"/> is null or empty.</exception>
		public async Task<WPResult> SendDtmfAsync(string dtmfString)
		{
			Constraints.NotNullOrEmpty(dtmfString, "dtmfString");

			if (p_Log.IsVerboseEnabled) p_Log.Verbose("SendDtmfAsync(" + dtmfString + ")");

			var cmd = new SPSendDtmfRequest
			{
				// DigitString: Required (string)
				DigitString = dtmfString,

				// Target:      Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPSendDtmfResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to start recording on the active media stream.
		/// </summary>
		/// <param name="options">Recording options.</param>
		/// <returns>Result of the start recording operation.</returns>
		public async Task<WPResult> StartRecordingAsync(SPCallRecordingOptions options = default)
		{
			if (p_Log.IsVerboseEnabled) p_Log.Verbose($"StartRecordingAsync({options})");

			// The options are only written to the log and are not copied into the request.
			var cmd = new SPStartRecordingRequest
			{
				// Target: Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPStartRecordingResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to stop an active recording.
		/// </summary>
		/// <returns>Result of the stop recording operation.</returns>
		public async Task<WPResult> StopRecordingAsync()
		{
			p_Log.Verbose("StopRecordingAsync()");

			var cmd = new SPStopRecordingRequest
			{
				// Target: Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPStopRecordingResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to suspend the recording of the active media stream until
		/// it is either resumed or stopped.
		/// </summary>
		/// <returns>Result of the suspend recording operation.</returns>
		public async Task<WPResult> SuspendRecordingAsync()
		{
			p_Log.Verbose("SuspendRecordingAsync()");

			var cmd = new SPSuspendRecordingRequest
			{
				// Target: Required (WPTarget)
				Target = new WPTarget(this)
			};

			var response = await Context.Connection.SendAsync<SPSuspendRecordingResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to transfer the source party to the specified destination
		/// party.
		/// </summary>
		/// <param name="target">Destination call party.</param>
		/// <returns>Result of the transfer operation.</returns>
		/// <exception cref="ArgumentNullException">Thrown when the specified
		/// <paramref name="target"/> is null.</exception>
		public async Task<WPResult> TransferToAsync(SPCallParty target)
		{
			Constraints.NotNull(target, "target");

			if (p_Log.IsVerboseEnabled) p_Log.Verbose($"TransferToAsync({target})");

			var cmd = new SPTransferRequest
			{
				// SourceTarget:        Required (WPTarget)
				// DestinationTarget:   Required (WPTarget)
				SourceTarget = new WPTarget(this),
				DestinationTarget = new WPTarget(target)
			};

			var response = await Context.Connection.SendAsync<SPTransferResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		/// <summary>
		/// Attempts to verify the user's EID with the specified provider.
		/// </summary>
		/// <param name="provider">Provider of EID verification services.</param>
		/// <param name="ssn">User's social security number.</param>
		/// <returns>General result of the verification request. Use the
		/// <see cref="EIDIdentity"/> property for the actual identity, if
		/// available.</returns>
		[WPToken.Object("SPCallParty", DummyToken.Ident)]
		public async Task<WPResult> VerifyEIDAsync(EIDProvider provider, string ssn)
		{
			// Both checks return BadInput results instead of throwing, unlike the argument checks
			// in the other methods.
			if (provider == EIDProvider.Unknown) return new WPResult(ErrorCode.BadInput, "invalid provider");

			if (string.IsNullOrEmpty(ssn)) return new WPResult(ErrorCode.BadInput, "missing SSN");

			var cmd = new SecEIDVerifyRequest
			{
				// Target:      Required (WPTarget)
				// Provider:    Required (string, see: Sec.EIDProvider)
				// SSN:         Required (string)
				Target = new WPTarget(this),
				Provider = provider.ToString(),
				SSN = ssn
			};

			var response = await Context.Connection.SendAsync<SecEIDVerifyResponse>(this, cmd).SuppressContextFlow();
			return response.Result;
		}

		#endregion

		#region Other Methods

		/// <summary>
		/// This is raised synchronously on the caller's thread. With no subscribers it does
		/// nothing.
		/// </summary>
		internal void InvokeDtmfReceived(DtmfDigit digit) => DtmfDigitReceived?.Invoke(this, new DtmfDigitEventArgs(digit));

		/// <summary>
		/// Gets a value indicating whether the current call party is a member
		/// of the specified call.
		/// </summary>
		/// <param name="call">The call to check.</param>
		/// <returns>true if the current call party is a member of the call.</returns>
		/// <exception cref="ArgumentNullException">Thrown when the specified
		/// <paramref name="call"/> is null.</exception>
		internal bool IsMemberOfCall(SPCall call)
		{
			Constraints.NotNull(call, nameof(call));

			var other = Call;
			// A party with no owning call is never a member. Membership is compared by ObjectId,
			// not by reference.
			return other != null ? other.ObjectId == call.ObjectId : false;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Subscribers are cleared first, so the Disconnected transition below raises no
				// ChildPartyAdded or DtmfDigitReceived events during teardown.
				ChildPartyAdded = null;
				DtmfDigitReceived = null;

				// Set state to disconnected before releasing the object.
				if (m_state != SPCallState.Disconnected) State = SPCallState.Disconnected;
			}

			// This runs last, so the final state change happens while the base object is still
			// alive.
			base.Dispose(disposing);
		}

		protected override void OnChildAdded(WPObject obj)
		{
			// The base handling runs before the event, so handlers see the child already attached.
			base.OnChildAdded(obj);

			// If the added object was a SPCallParty object then
			// ChildPartyAdded will be invoked.
			if (obj is SPCallParty child) ChildPartyAdded?.Invoke(this, child);
		}

		protected override void OnPropertyChanged(string propertyName)
		{
			base.OnPropertyChanged(propertyName);

			// If the audio codec has changed and this is the local party then
			// inform the media handler.
			if (propertyName == "AudioCodec")
			{
				p_Log.Verbose($"audio codec changed to: {AudioCodec}");

				// Only the local party drives the media handler. Remote codec changes are logged
				// only, and a null codec is never passed on.
				if (m_origin == SPCallOrigin.Local && m_AudioCodec != null)
				{
					Context.Session.Softphone.AudioMediaHandler.SetCodec(m_AudioCodec);
				}
			}
		}

		/// <summary>
		/// Gets the call address (ignoring URI parameters).
		/// </summary>
		/// <param name="value">The original call data.</param>
		/// <returns>Parsed address from the specified call data.</returns>
		private static string GetAddress(string value)
		{
			// If the string is an absolute URI then convert to address.

			if (Uri.TryCreate(value, UriKind.RelativeOrAbsolute, out Uri uri) && uri.IsAbsoluteUri)
			{
				// For example, "tel:+15551234" becomes "+15551234".
				if (uri.Scheme == "tel") return uri.LocalPath;

				if (uri.Scheme == "sip" || uri.Scheme == "sips")
				{
					var data = uri.LocalPath;
					var index = data.IndexOf('@');
					return (index > 0) ? data.Substring(0, index) : data;
				}
			}

			return value ?? string.Empty;
		}

		#endregion
	}
}
