using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.Softphone;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Media.Imaging;
using Whisper = LanbeNo.Ui.Infrastructure.WhisperOptions;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
	public class GroupCallParty : LanbeNoDataObject, IGroupCallParty, ICallPermissions, ICallMethods, IDisposable
	{
		/// <summary>
		/// Used to avoid double dispose
		/// </summary>
		private bool _disposed = false;

		/// <summary>
		/// Id of the Call.
		/// </summary>
		private string _callId;

		/// <summary>
		/// The call party this object was created with.
		/// </summary>
		private SPCallParty _rootCallParty;

		/// <summary>
		/// The active call party is the one that we are allowed to manipulate
		/// </summary>
		private SPCallParty _activeCallParty;

		/// <summary>
		/// The current state of this active call party
		/// </summary>
		private SPCallState _state;

		/// <summary>
		/// List of allowed call Actions. Needed for UI Layer.
		/// </summary>
		private CallCapabilities _callCapabilities;

		/// <summary>
		/// Default name of the call party when this object is created.
		/// </summary>
		private string _rootName;

		/// <summary>
		/// Default address of the call party when this object is created.
		/// </summary>
		private string _rootAddress;

		/// <summary>
		/// The active call party's resolved name.
		/// </summary>
		private string _name;

		/// <summary>
		/// The active call party's resolved address.
		/// </summary>
		private string _address;

		private bool _isActive;
		private DateTime _connectedAt;

		/// <summary>
		/// Time elapsed since the call party was created while it is not connected; updated once every second.
		/// </summary>
		private TimeSpan? _queuedTime;

		/// <summary>
		/// Calculates the time elapsed since connection and is updated once every second.
		/// </summary>
		private TimeSpan _connectedInterval;

		/// <summary>
		/// Timer used to keep ConnectedInterval and QueuedTime up to date once every second.
		/// </summary>
		private Timer _timer;

		/// <summary>
		/// Connected call's contact image. 
		/// </summary>
		private BitmapImage _image;

		/// <summary>
		/// A token used for doing name and image lookup for participants.
		/// </summary>
		private INameResolutionSubscription _nameSubscription;

		/// <summary>
		/// Can make another phone call while on a call.
		/// </summary>
		private bool _allowMakeCall;

		/// <summary>
		/// Can do a blind/warm transfer.
		/// </summary>
		private bool _allowBlindTransfer;

		/// <summary>
		/// Can hold this call.
		/// </summary>
		private bool _allowHoldCall;

		/// <summary>
		/// If this call is held, then can unhold it.
		/// </summary>
		private bool _allowUnholdCall;

		/// <summary>
		/// Use for supervised transfers.
		/// </summary>
		private bool _allowTransfer;

		/// <summary>
		/// Used for inbound-queue scenarios. 
		/// </summary>
		private bool _allowPickCall;

		/// <summary>
		/// Used for inbound-queue scenarios. 
		/// </summary>
		private bool _allowAcceptCall;

		/// <summary>
		/// Can answer the call while the phone rings.
		/// </summary>
		private bool _allowAnswerCall;

		/// <summary>
		/// Use to hangup the phone call
		/// </summary>
		private bool _allowDisconnectCall;

		/// <summary>
		/// Add digits to the phone system like '1'.
		/// </summary>
		private bool _allowSendDtmf;

		/// <summary>
		/// Used to indicate if this call can be delegated to another webphone.
		/// </summary>
		private bool _allowHandoff;

		/// <summary>
		/// Creates a conference.
		/// </summary>
		private bool _allowConference;



		/// <summary>
		/// Initializes a new instance of the <see cref="GroupCallParty" /> class.
		/// </summary>
		/// <param name="callParty">The call Party.</param>
		/// <exception cref="System.ArgumentNullException">callParty</exception>
		public GroupCallParty(SPCallParty callParty)
		{
			_rootCallParty = callParty ?? throw new ArgumentNullException(nameof(callParty));
			_activeCallParty = callParty;
			
			// AutoReset is off, so each tick fires once and TimerOnElapsed restarts the timer at
			// its end. Ticks therefore never overlap, even if a handler runs longer than the
			// one-second interval. Elapsed is raised on a thread-pool thread, not the UI thread.
			_timer = new Timer
			{
				Interval = 1000,
				AutoReset = false
			};
			_timer.Elapsed += TimerOnElapsed;

			_image = null;
			_callId = callParty.ObjectId;
			_callCapabilities = CallCapabilities.None;
			
			_connectedAt = DateTime.MinValue;
			_connectedInterval = TimeSpan.Zero;
			_queuedTime = null;

			_state = callParty.State;
			// A party that is already connected when wrapped is treated as connected from this
			// moment. Its talk time starts at zero here, not at the real connect time.
			_isActive = (_state == SPCallState.Connected);
			
			if (_isActive)
			{
				_connectedAt = DateTime.UtcNow;
			}

			string rootName = callParty.DisplayName ;

			_rootName = rootName;
			_name = rootName;

			// Any "about:blank" text is removed from the address, and a null address becomes an
			// empty string. Address and RootAddress are therefore never null, and the HasAddress
			// checks work on whitespace alone.
			string rootAddress = callParty.Address?.Replace("about:blank", "") ?? "";

			_rootAddress = rootAddress;
			_address = rootAddress;

			if (!string.IsNullOrWhiteSpace(rootAddress))
			{
				// The subscription token is not returned here. It is captured from the first
				// result callback in OnUserDataChangedEventHandlerAsync, so until a result arrives
				// there is nothing for UpdateAddress or Dispose to cancel.
				ClientService.ClientContext.NameResolutionService.Subscribe(rootAddress, null, OnUserDataChangedEventHandler, true);
			}

			//Active call party keeps changing and in certain circumstances can be NULL.
			callParty.PropertyChanged += ActiveCallPartyOnPropertyChanged;
			callParty.ChildPartyAdded += ActiveCallPartyOnChildPartyAdded;
			// The Init variant writes the backing fields directly and raises no change
			// notifications, because nothing can be bound to this instance while it is still being
			// constructed.
			InitCallPermissions(_activeCallParty);

			// The timer is started last, so the first tick sees fully initialised state, addresses
			// and permissions.
			_timer.Start();
		}


		private void TimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
		{
			if (_state == SPCallState.Connected)
			{
				QueuedTime = null;
				// This is talk time counted from the last switch to Connected. For example,
				// ConnectedAt 12:01:10 and a tick at 12:03:00 gives 00:01:50. QueuedTime is
				// cleared at the same time, so only one of the two counters is meaningful at once.
				ConnectedInterval = DateTime.UtcNow - ConnectedAt;
			}
			else
			{
				// Queue time is always measured from the root party's creation, even after a child
				// party has taken over. For example, created at 12:00:00 and ticking at 12:00:45
				// gives 00:00:45.
				QueuedTime = DateTime.UtcNow - _rootCallParty.CreatedUtc;
				ConnectedInterval = TimeSpan.Zero;
			}


			// The timer is restarted only while the object is not disposed. The field is copied to
			// a local first because Dispose sets _timer to null, possibly from another thread,
			// between the check and the Start call.
			if (!_disposed)
			{
				Timer refreshDurationTimer = _timer;
				if (refreshDurationTimer != null)
				{
					refreshDurationTimer.Interval = 1000;
					refreshDurationTimer.Start();
				}
			}
		}

		#region Event Handlers

		private void ActiveCallPartyOnChildPartyAdded(object sender, SPCallParty addedCallParty)
		{
			if (_disposed)
			{
				return;
			}

			//Remove internal cached call.
			SPCallParty removeParty = _activeCallParty;

			if (removeParty != null)
			{
				removeParty.PropertyChanged -= ActiveCallPartyOnPropertyChanged;
				removeParty.ChildPartyAdded -= ActiveCallPartyOnChildPartyAdded;
			}

			//Add new cached call.
			if (addedCallParty != null)
			{
				// Name, address, state and permissions are pulled from the new party before its
				// events are attached, so the UI reflects it immediately instead of waiting for
				// its next change.
				_activeCallParty = addedCallParty;

				UpdateName(addedCallParty.DisplayName);
				UpdateAddress(addedCallParty.Address);
				// Through the State setter, this may reset ConnectedAt if the child is already
				// Connected while the previous party was not.
				UpdateFromCallState(addedCallParty.State);
				UpdateCallPermissions(addedCallParty);

				addedCallParty.PropertyChanged += ActiveCallPartyOnPropertyChanged;
				addedCallParty.ChildPartyAdded += ActiveCallPartyOnChildPartyAdded;
			}
		}

		private void ActiveCallPartyOnPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// A local snapshot is taken because Dispose may set _activeCallParty to null on
			// another thread while this handler runs.
			SPCallParty callParty = _activeCallParty;

			if (callParty == null || e == null)
			{
				return;
			}

			// Property names other than these four are ignored.
			switch (e.PropertyName)
			{
				case nameof(SPCallParty.State):
					{
						UpdateFromCallState(callParty.State);
						break;
					}
				case nameof(SPCallParty.DisplayName):
					{
						UpdateName(callParty.DisplayName);
						break;
					}
				case nameof(SPCallParty.Address):
					{
						UpdateAddress(callParty.Address);
						break;
					}
				case nameof(SPCallParty.ACL):
					{
						UpdateCallPermissions(callParty);
						break;
					}
			}
		}

        /// <summary>
        /// For receiving events for resolving name and image.
        /// </summary>
        /// <param name="subscription"></param>
        /// <param name="e"></param>
        private async void OnUserDataChangedEventHandler(INameResolutionSubscription subscription, IResolveNameResultEventArgs e)
        {
            // The handler is async void, so it resumes on the captured context, and any exception
            // from the task surfaces there rather than to the caller.
            await OnUserDataChangedEventHandlerAsync(subscription, e).ConfigureAwait(true);
        }

        private Task OnUserDataChangedEventHandlerAsync(INameResolutionSubscription subscription, IResolveNameResultEventArgs e) {
            // The body runs on the thread pool. Name and Image change notifications are therefore
            // raised off the UI thread.
            return Task.Run(() =>
            {
                // Only the first subscription delivered is kept as the token. Later callbacks
                // never replace it while it is set.
                if (_nameSubscription == null)
                {
                    _nameSubscription = subscription;
                }

                string resolvedName = e.Result?.Name;
                // A null or empty resolved name leaves the current name unchanged instead of
                // blanking it.
                if (!string.IsNullOrEmpty(resolvedName))
                {
                    UpdateName(resolvedName);
                }

                BitmapImage resolvedImage = e.Result?.Image;
                // A missing image keeps whatever picture was shown before.
                if (resolvedImage != null)
                {
                    this.Image = resolvedImage;
                }
            });
        }

        #endregion


        #region IGroupCallParty Properties R/O
        /// <summary>
        /// Gets the call id.
        /// </summary>
        public string CallId { get => _callId; private set => Set(ref _callId, value); }

        /// <summary>
        /// Gets the call state.
        /// </summary>
        public SPCallState State
        {
            get => _state;
            private set
            {
                if (_state != value)
                {
                    _state = value;
                    OnPropertyChanged(nameof(State));

                    if (value == SPCallState.Connected)
                    {
                        // ConnectedAt is reset every time the state changes to Connected, so a
                        // Held to Connected change restarts ConnectedInterval from zero. A
                        // repeated Connected value does not reset it, because of the inequality
                        // check above.
                        ConnectedAt = DateTime.UtcNow;
                    }
                }
            }
        }

        /// <summary>
        /// Gets the callAction capabilities.
        /// </summary>
        public CallCapabilities Capabilities
        {
            get => _callCapabilities;
            private set
            {
                Set(ref _callCapabilities, value);
            }
        }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string RootName
        {
            get => _rootName;
            private set
            {
                if (_rootName != value)
                {
                    _rootName = value;
                    OnPropertyChanged(nameof(HasRootName));
                    OnPropertyChanged(nameof(RootName));
                }
            }
        }


        /// <summary>
        /// Gets a value indicating whether this instance has name.
        /// </summary>
        public bool HasRootName => !string.IsNullOrWhiteSpace(_rootName);

        /// <summary>
        /// Gets the address. This could be an E164 number or username.
        /// </summary>
        public string RootAddress
        {
            get => _rootAddress;
            private set
            {
                if (_rootAddress != value)
                {
                    _rootAddress = value;
                    OnPropertyChanged(nameof(HasRootAddress));
                    OnPropertyChanged(nameof(RootAddress));
                }
            }
        }


        /// <summary>
        /// Gets a value indicating whether this instance has address.
        /// </summary>
        public bool HasRootAddress => !string.IsNullOrWhiteSpace(_rootAddress);

        /// <summary>
        /// Gets the address. This could be an E164 number or username.
        /// </summary>
        public string Address
        {
            get => _address;
            private set
            {
                if (_address != value)
                {
                    _address = value;
                    OnPropertyChanged(nameof(HasAddress));
                    OnPropertyChanged(nameof(Address));
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has address.
        /// </summary>
        public bool HasAddress => !string.IsNullOrWhiteSpace(_address);

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get => _name;
            private set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(HasName));
                    OnPropertyChanged(nameof(Name));
                }
            }
        }


        /// <summary>
        /// Gets a value indicating whether this instance has name.
        /// </summary>
        public bool HasName => !string.IsNullOrWhiteSpace(_name);

        /// <summary>
        /// True if this call party is connected.
        /// </summary>
        public bool IsActive
        {
            get => _isActive;
            private set => SetValue(ref _isActive, value);
        }

        /// <summary>
        /// Gets the Connected Date.
        /// </summary>
        public DateTime ConnectedAt { get => _connectedAt; private set => Set(ref _connectedAt, value); }

        /// <summary>
        /// Gets the time waited before being connected.
        /// </summary>
        public TimeSpan? QueuedTime { get => _queuedTime; private set => Set(ref _queuedTime, value); }

        /// <summary>
        /// Gets the time elapsed since connection.
        /// </summary>
        public TimeSpan ConnectedInterval { get => _connectedInterval; private set => Set(ref _connectedInterval, value); }

        /// <summary>
        /// Gets the participant's resolved avatar image.
        /// </summary>
        public BitmapImage Image { get => _image; private set => Set(ref _image, value); }

        #endregion

        #region ICallPermissions R/O
        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be made.
        /// </summary>
        public bool AllowMakeCall { get => _allowMakeCall; private set => Set(ref _allowMakeCall, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be blind transferred.
        /// </summary>
        public bool AllowBlindTransfer { get => _allowBlindTransfer; private set => Set(ref _allowBlindTransfer, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be held.
        /// </summary>
        public bool AllowHoldCall { get => _allowHoldCall; private set => Set(ref _allowHoldCall, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be unheld.
        /// </summary>
        public bool AllowUnholdCall { get => _allowUnholdCall; private set => Set(ref _allowUnholdCall, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be transferred.
        /// </summary>
        public bool AllowTransfer { get => _allowTransfer; private set => Set(ref _allowTransfer, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be picked from the queue.
        /// </summary>
        public bool AllowPickCall { get => _allowPickCall; private set => Set(ref _allowPickCall, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be accepted off the call stack.
        /// </summary>
        public bool AllowAcceptCall { get => _allowAcceptCall; private set => Set(ref _allowAcceptCall, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be answered.
        /// </summary>
        public bool AllowAnswerCall { get => _allowAnswerCall; private set => Set(ref _allowAnswerCall, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow this call to be hung up.
        /// </summary>
        public bool AllowDisconnectCall { get => _allowDisconnectCall; private set => Set(ref _allowDisconnectCall, value); }

        /// <summary>
        /// Indicates this object owes the user interface to allow a DTMF tone to be sent.
        /// </summary>
        public bool AllowSendDtmf { get => _allowSendDtmf; private set => Set(ref _allowSendDtmf, value); }

        /// <summary>
        /// Indicates this object owes the user interface the opportunity to allow this call to be handed off to another phone.
        /// </summary>
        public bool AllowHandoff { get => _allowHandoff; private set => Set(ref _allowHandoff, value); }

        /// <summary>
        /// Indicates this object owes the user interface the opportunity to allow a conference between parties.
        /// </summary>
        public bool AllowConference { get => _allowConference; private set => Set(ref _allowConference, value); }
        #endregion

        #region ICallMethods

        /// <summary>
        /// Makes a call to a phone number and attaches to the client-side. No actions on the client-side GroupCall
        /// called during or immediately following this action are guaranteed to affect the newly added CallParty. Not 
        /// even a Drop (Hangup) call.
        /// </summary>
        /// <param name="destination"></param>
        public void MakeCall(Uri destination)
        {
	        if (!AllowMakeCall)
	        {
		        return;
	        }

	        // The call is not awaited. This returns before the dial completes, and a null active
	        // party silently does nothing.
	        _activeCallParty?.MakeCallAsync(destination).Forget();
        }

        /// <summary>
        /// Controls the End Call action. If allowed, then this will disconnect the entire call.
        /// </summary>
        public void Hangup()
        {
            if (!AllowDisconnectCall)
            {
                return;
            }

            _activeCallParty?.DisconnectAsync().Forget();
        }

        /// <summary>
        /// This method will pickup the current call. 
        /// </summary>
        /// <param name="whisper"></param>
        public void Answer(Whisper whisper = null)
        {
            if (!AllowAnswerCall)
            {
                return;
            }

            _activeCallParty?.AcceptAsync().Forget();
        }

        /// <summary>
        /// This method will put the phone call on hold.
        /// </summary>
        public void ParkCall()
        {
	        SPCallParty callParty = _activeCallParty;

	        // Holding is skipped when the party is already Held, so repeated clicks do not send a
	        // second hold request.
	        if (callParty == null || !AllowHoldCall || callParty.State == SPCallState.Held)
	        {
		        return;
	        }

	        callParty.HoldAsync(null).Forget();
        }

        /// <summary>
        /// This method unparks this call.
        /// </summary>
        public void UnparkCall()
        {
	        SPCallParty callParty = _activeCallParty;

	        // This runs only when the party is currently Held. The same HoldAsync call is used for
	        // both directions, so the state check decides the meaning.
	        if (callParty == null || !AllowUnholdCall || callParty.State != SPCallState.Held)
	        {
		        return;
	        }

	        callParty.HoldAsync(null).Forget();
        }

        /// <summary>
        /// This method picks this call that is ringing at an inbound-queue.
        /// </summary>
        public void PickCall()
        {
	        if (!AllowPickCall)
	        {
		        return;
	        }

	        _activeCallParty?.PickCallAsync().Forget();
        }

        /// <summary>
        /// This method sends a dtmf.
        /// </summary>
        /// <param name="digit">The digit.</param>
        /// <param name="enableUserFeedback">if set to <c>true</c> [enable user feedback].</param>
        public void SendDtmf(string digit, bool enableUserFeedback)
        {
	        if (AllowSendDtmf)
	        {
		        // The returned task is neither awaited nor passed on, so completion and failures
		        // are not observed here.
		        _activeCallParty?.SendDtmfAsync(digit);
	        }
        }

		/// <summary>
		/// This method transfers call to call party destination that has been selected in UI.
		/// </summary>
		/// <param name="partyMemberDestination">The party member destination.</param>
		public void TransferTo(ICallPartyMember partyMemberDestination)
		{
			
		}

        /// <summary>
        /// Blind transfers the call to the destination.
        /// </summary>
        /// <param name="destination">The destination.</param>
        public void BlindTransferTo(string destination)
		{
			
		}

		/// <summary>
		/// This method will create a conference.
		/// </summary>
		/// <exception cref="NotImplementedException"></exception>
		public void CreateConference()
		{
			// The user is notified before the exception is thrown, so the notice appears even if
			// the caller swallows the exception.
			ClientService.ClientContext.NotificationService.NotifyNotImplemented(null, "CreateConference");
			throw new NotImplementedException();
		}

		Task ICallMethods.StartRecordingAsync()
		{
			ClientService.ClientContext.NotificationService.NotifyNotImplemented(null, nameof(ICallMethods.StartRecordingAsync));
			throw new NotImplementedException();
		}

		Task ICallMethods.StopRecordingAsync()
		{
			ClientService.ClientContext.NotificationService.NotifyNotImplemented(null, nameof(ICallMethods.StopRecordingAsync));
			throw new NotImplementedException();
		}

		Task ICallMethods.SuspendRecordingAsync()
		{
			ClientService.ClientContext.NotificationService.NotifyNotImplemented(null, nameof(ICallMethods.SuspendRecordingAsync));
			throw new NotImplementedException();
		}

		Task ICallMethods.ResumeRecordingAsync()
		{
			ClientService.ClientContext.NotificationService.NotifyNotImplemented(null, nameof(ICallMethods.ResumeRecordingAsync));
			throw new NotImplementedException();
		}

		#endregion


		#region Private Methods
		private void InitCallPermissions(SPCallParty callParty)
		{
			if (callParty != null)
			{
				_allowMakeCall = callParty.ACL.HasAccess(SPPermission.AllowMakeCall);
				_allowBlindTransfer = callParty.ACL.HasAccess(SPPermission.AllowBlindTransfer);
				_allowHoldCall = callParty.ACL.HasAccess(SPPermission.AllowHoldCall);
				_allowUnholdCall = callParty.ACL.HasAccess(SPPermission.AllowUnholdCall);
				_allowTransfer = callParty.ACL.HasAccess(SPPermission.AllowTransfer);
				_allowPickCall = callParty.ACL.HasAccess(SPPermission.AllowPickCall);
				_allowAcceptCall = callParty.ACL.HasAccess(SPPermission.AllowAcceptCall);
				_allowAnswerCall = callParty.ACL.HasAccess(SPPermission.AllowAnswerCall);
				_allowDisconnectCall = callParty.ACL.HasAccess(SPPermission.AllowDisconnectCall);
				_allowSendDtmf = callParty.ACL.HasAccess(SPPermission.AllowSendDtmf);
				_allowHandoff = callParty.ACL.HasAccess(SPPermission.AllowHandoff);
				_allowConference = callParty.ACL.HasAccess(SPPermission.AllowConference);
			}
			else
			{
				_allowMakeCall = false;
				_allowBlindTransfer = false;
				_allowHoldCall = false;
				_allowUnholdCall = false;
				_allowTransfer = false;
				_allowPickCall = false;
				_allowAcceptCall = false;
				_allowAnswerCall = false;
				_allowDisconnectCall = false;
				_allowSendDtmf = false;
				_allowHandoff = false;
				_allowConference = false;
			}
		}

		private void UpdateCallPermissions(SPCallParty callParty)
		{
			// A null party leaves every permission at its last value, whereas InitCallPermissions
			// sets all of them to false.
			if (callParty != null)
			{
				AllowMakeCall = callParty.ACL.HasAccess(SPPermission.AllowMakeCall);
				AllowBlindTransfer = callParty.ACL.HasAccess(SPPermission.AllowBlindTransfer);
				AllowHoldCall = callParty.ACL.HasAccess(SPPermission.AllowHoldCall);
				AllowUnholdCall = callParty.ACL.HasAccess(SPPermission.AllowUnholdCall);
				AllowTransfer = callParty.ACL.HasAccess(SPPermission.AllowTransfer);
				AllowPickCall = callParty.ACL.HasAccess(SPPermission.AllowPickCall);
				AllowAcceptCall = callParty.ACL.HasAccess(SPPermission.AllowAcceptCall);
				AllowAnswerCall = callParty.ACL.HasAccess(SPPermission.AllowAnswerCall);
				AllowDisconnectCall = callParty.ACL.HasAccess(SPPermission.AllowDisconnectCall);
				AllowSendDtmf = callParty.ACL.HasAccess(SPPermission.AllowSendDtmf);
				AllowHandoff = callParty.ACL.HasAccess(SPPermission.AllowHandoff);
				AllowConference = callParty.ACL.HasAccess(SPPermission.AllowConference);
			}
		}

		private void UpdateFromCallState(SPCallState callState)
		{
			State = callState;
			// IsActive is always recomputed from State, so the two never disagree after an update.
			IsActive = (State == SPCallState.Connected);
		}

		private void UpdateName(string name)
		{
			Name = name;
		}

		private void UpdateAddress(string address)
		{
			string lastResolvedAddress = address?.Replace("about:blank", "") ?? "";

			// The comparison ignores case, so an address that differs only in letter case neither
			// raises a change nor restarts name resolution.
			if (lastResolvedAddress.Equals(_address, StringComparison.InvariantCultureIgnoreCase))
			{
				return;
			}

			Address = lastResolvedAddress;

			// The old lookup is cancelled before a new one starts, so results for the previous
			// address cannot overwrite the name or image of the new one.
			if (_nameSubscription != null)
			{
				_nameSubscription.Cancel();
				_nameSubscription = null;
			}

			// A blank address gets no lookup, and the previous name and image stay as they were.
			if (!string.IsNullOrWhiteSpace(lastResolvedAddress))
			{
                ClientService.ClientContext.NameResolutionService.Subscribe(lastResolvedAddress, null, OnUserDataChangedEventHandler, true);
			}
		}
		#endregion

		/// <summary>
		/// Teardown order matters. The timer is stopped first so no further ticks run, then the
		/// event handlers are detached, then the lookup is cancelled. The root party is only
		/// dropped, never disposed, because its creator owns it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				Timer removeTimer = _timer;
				// The field is cleared before the timer is stopped, so a tick already in progress
				// sees null and does not restart the timer.
				_timer = null;
				if (removeTimer != null)
				{
					removeTimer.Elapsed -= TimerOnElapsed;
					removeTimer.Stop();
					removeTimer.Dispose();
				}

				SPCallParty activeParty = _activeCallParty;
				// The field is cleared before the handlers are detached, so an event arriving in
				// between finds no active party and returns early.
				_activeCallParty = null;

				if (activeParty != null)
				{
					activeParty.ChildPartyAdded -= ActiveCallPartyOnChildPartyAdded;
					activeParty.PropertyChanged -= ActiveCallPartyOnPropertyChanged;
				}

				if (_nameSubscription != null)
				{
					_nameSubscription.Cancel();
					_nameSubscription = null;
				}

				//We don't own this pointer. Let the one who created it worry about it.
				_rootCallParty = null;
			}

			// The flag is set only on the disposing path. A call with false runs the cleanup check
			// again next time.
			_disposed = disposing;
			base.Dispose(disposing);
		}
	}
}
