/*
 * Base class for headset controllers. Each public call packs its arguments into a state object,
 * posts the matching abstract Do method to a multithreaded synchronization context, and blocks on
 * state.Wait(5) until the derived class signals or the wait ends. Initialize must come first: it
 * claims a named mutex so only one process runs the integration, stores the integration context,
 * pre-registers a health domain and runs DoInitialize. Derived classes push headset actions out
 * through SendHeadsetActionEvent and report health through SendHealthChangedEvent and ClearHealth,
 * which rely on that stored context. Dispose releases the mutex and drops event subscribers, after
 * which dispatching calls return without running anything.
 */
using Welnolin;
using System;
using System.Threading;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Sennheiser
{
	/// <summary>
	/// This class is the base class for all headset controllers
	/// </summary>
	public abstract class HeadsetControllerBase
		: IHeadsetController
	{
		/// <summary>
		/// Set only by Dispose(true). ExecuteAndWait checks it, so even methods without their own
		/// check stop dispatching once it is set.
		/// </summary>
		private bool _disposed;
		private readonly string _uniqueIntegrationName;
		/// <summary>
		/// Every Do method runs on this context rather than on the caller's thread. The caller's
		/// thread only waits for the state object to be signalled.
		/// </summary>
		protected readonly SynchronizationContext _syncContext;
		protected readonly LogWriter p_log;

		#region Constructors

		protected HeadsetControllerBase(string uniqueIntegrationName)
		{
			this._uniqueIntegrationName = uniqueIntegrationName;
			p_log = Platform.Current.GetLogWriter(uniqueIntegrationName);
			_syncContext = Platform.Current.CreateSynchronizationContext(Welnolin.Threading.SynchronizationContextKind.MultiThreaded, uniqueIntegrationName);
		}

		#endregion

		private IHeadsetIntegrationContext _integrationContext;
		/// <summary>
		/// Null until Initialize gets past the mutex check, so anything using it before then has no
		/// context.
		/// </summary>
		protected IHeadsetIntegrationContext Context => _integrationContext;

		public bool HasInitialized { get; protected set; }

		public bool IsFunctional
		{
			// Both flags must hold. The setter writes only the success flag, and derived classes
			// set HasInitialized separately.
			get => HasInitialized && _initializedSuccess;

			protected set => _initializedSuccess = value;
		}

		public abstract bool HasActiveDevice { get; }

		///**************************************************************************************************************
		#region Sending Actions to the Controllers

		protected abstract string HealthDomainTitle { get; }
		protected abstract string HealthDomainId { get; }

		///**************************************************************************************************************
		#region Funtional Methods

		public void ExecuteAndWait<T>(Action<T> action, T state)
			where T : AsyncState
		{
			// Post is asynchronous, so waiting on the state object is what makes this call
			// synchronous for the caller.
			if (_disposed) return;
			try
			{
				// The lambda captures state directly and ignores the posted argument. If the wait
				// times out, the action may still run later on the context.
				_syncContext.Post(o => action.Invoke(state), state);

				// Neither a timeout nor a failure reported through WasSuccess is thrown to the
				// caller. Both are only logged as warnings.
				if (state.Wait(5))
				{
					if (!state.WasSuccess)
						p_log.Warn("Failure returned when executing operation..");
				}
				else
				{
					p_log.Warn("Timeout while executing operation..");
				}
			}
			catch (Exception ex)
			{
				p_log.Error("Error while waiting for operation to complete", ex);
			}
		}

		/// <summary>
		/// Works like the overload above, but hands back the state's Result once the wait ends.
		/// </summary>
		public TResult ExecuteAndWait<TResult, TArg>(Action<TArg> function, TArg state)
			where TArg : AsyncState<TResult>
		{
			// After disposal the caller gets default(TResult), for example false for the
			// bool-returning callers here.
			if (_disposed) return default(TResult);
			try
			{
				_syncContext.Post(o => function.Invoke(state), state);

				if (state.Wait(5))
				{
					if (!state.WasSuccess)
						p_log.Warn("Failure returned when executing operation..");
				}
				else
				{
					p_log.Warn("Timeout while executing operation..");
				}

			}
			catch (Exception ex)
			{
				p_log.Error("Error while waiting for operation to complete", ex);

			}

			// Reached after success, failure, timeout or an exception alike, so the caller gets
			// whatever Result holds at that moment.
			return state.Result;
		}

		/// <summary>
		/// Holds ownership of the named mutex from Initialize until Dispose, which keeps other
		/// instances using the same name out.
		/// </summary>
		private Mutex _globalUniqueInstanceLock;
		private bool _initializedSuccess;

		/// <summary>
		/// Reading this property has a side effect. It tries to create and own the named mutex,
		/// keeps it and reports false only when this call created it, and reports true when the
		/// mutex already existed or creation threw.
		/// </summary>
		private bool IsIntegrationAlreadyLoaded
		{
			get
			{
				// For example, an integration name of abc gives the mutex name GLOBAL_abc_LOCK.
				var globalMutexName = "GLOBAL_" + _uniqueIntegrationName + "_LOCK";
				try
				{
					var m = new Mutex(true, globalMutexName, out bool firstMutex);
					if (firstMutex)
					{
						_globalUniqueInstanceLock = m;
						return false;
					}
				}
				catch (Exception e)
				{
					p_log.Error($"Error when creating named mutex: {globalMutexName}", e);
				}

				return true;
			}
		}

		protected abstract void DoInitialize(InitializerState state);
		public bool Initialize(IHeadsetIntegrationContext integrationContext)
		{
			// Order matters here: the disposal check, then the instance lock, then storing the
			// context, then registering health, then running DoInitialize.
			if (_disposed) return false;

			if (IsIntegrationAlreadyLoaded)
			{
				p_log.Info("Unable to initialize integration since it has already been locked by another application instance.");
				return false;
			}

			_integrationContext = integrationContext;

			// The domain id and title come from the derived class, and the same id is later used
			// for every health report and for ClearHealth.
			integrationContext.HealthService.PreRegisterDomain(HealthDomainId, HealthDomainTitle);

			var state = new InitializerState();

			// Returns the bool Result set by the derived DoInitialize. This method does not set
			// HasInitialized or IsFunctional itself.
			return ExecuteAndWait<bool, InitializerState>(DoInitialize, state);
		}

		///==========================================================================================================
		#region IsActiveDeviceMuted
		/// <summary>
		/// Returns true if active device is muted or false otherwise
		/// </summary>
		/// <returns></returns>
		protected abstract void DoIsActiveDeviceMuted(IsActiveDeviceMutedState state);
		public bool IsActiveDeviceMuted()
		{
			if (_disposed) return false;
			var state = new IsActiveDeviceMutedState();
			// A timeout or a failed query yields whatever Result holds when the wait ends.
			return ExecuteAndWait<bool, IsActiveDeviceMutedState>(DoIsActiveDeviceMuted, state);
		}

		#endregion

		///==========================================================================================================
		#region MuteCall

		/// <summary>
		/// Mutes the active device
		/// </summary>
		protected abstract void DoMuteCall(MuteCallState state);
		public void MuteCall(string callId, bool mute)
		{
			if (_disposed) return;
			var state = new MuteCallState()
			{
				CallId = callId,
				Mute = mute
			};
			// Nothing is returned here. A failure or timeout in DoMuteCall is only logged.
			ExecuteAndWait<MuteCallState>(DoMuteCall, state);
		}

		#endregion

		///==========================================================================================================
		#region IncomingCall

		/// <summary>
		/// The UI sends this action to indicate an incoming call
		/// </summary>
		protected abstract void DoIncomingCall(IncomingCallState state);
		public void IncomingCall(string callId, string remoteAddress, string remoteName)
		{
			if (_disposed) return;
			var state = new IncomingCallState()
			{
				CallId = callId,
				RemoteAddress = remoteAddress,
				RemoteName = remoteName
			};
			// Passes the call id, remote address and remote name through unchanged to
			// DoIncomingCall.
			ExecuteAndWait<IncomingCallState>(DoIncomingCall, state);
		}

		#endregion

		///==========================================================================================================
		#region OutgoingCall

		/// <summary>
		/// The UI sends this action to indicate an outgoing call
		/// </summary>
		protected abstract void DoOutgoingCall(OutgoingCallState state);
		public void OutgoingCall(string callId, string remoteAddress, string remoteName)
		{
			if (_disposed) return;
			var state = new OutgoingCallState()
			{
				CallId = callId,
				RemoteAddress = remoteAddress,
				RemoteName = remoteName
			};
			// Passes the same three values to DoOutgoingCall.
			ExecuteAndWait<OutgoingCallState>(DoOutgoingCall, state);
		}

		#endregion

		///==========================================================================================================
		#region AnsweredCall

		/// <summary>
		/// Remote side of phone conversation answers the terminal
		/// </summary>
		protected abstract void DoAnsweredCall(AnsweredCallState state);
		public void AnsweredCall(string callId)
		{
			if (_disposed) return;
			var state = new AnsweredCallState()
			{
				CallId = callId
			};
			ExecuteAndWait<AnsweredCallState>(DoAnsweredCall, state);
		}

		#endregion

		///==========================================================================================================
		#region TerminateCall

		/// <summary>
		/// Remote side of phone conversation terminates the call
		/// </summary>
		protected abstract void DoTerminateCall(TerminateCallState state);
		public void TerminateCall(string callId)
		{
			if (_disposed) return;
			var state = new TerminateCallState()
			{
				CallId = callId
			};
			// Like the other call methods, this blocks until DoTerminateCall signals the state or
			// the wait ends.
			ExecuteAndWait<TerminateCallState>(DoTerminateCall, state);
		}

		#endregion

		///==========================================================================================================
		#region HoldCall

		/// <summary>
		/// Puts the call on hold
		/// </summary>
		protected abstract void DoHoldCall(HoldCallState state);
		public void HoldCall(string callId)
		{
			if (_disposed) return;
			var state = new HoldCallState()
			{
				CallId = callId
			};
			ExecuteAndWait<HoldCallState>(DoHoldCall, state);
		}

		#endregion

		///==========================================================================================================
		#region ResumeCall

		/// <summary>
		/// Resumes the held call
		/// </summary>
		protected abstract void DoResumeCall(ResumeCallState state);
		public void ResumeCall(string callId)
		{
			if (_disposed) return;
			var state = new ResumeCallState()
			{
				CallId = callId
			};
			ExecuteAndWait<ResumeCallState>(DoResumeCall, state);
		}

		#endregion

		///==========================================================================================================
		#region LoggedOn

		/// <summary>
		/// User has logged on to the application
		/// </summary>
		protected abstract void DoLoggedOn(AsyncState state);
		/// <summary>
		/// Has no disposal check of its own and relies on the one inside ExecuteAndWait, as do
		/// LoggedOff, EnableLogging and DisableLogging.
		/// </summary>
		public void LoggedOn()
		{
			var state = new AsyncState();
			ExecuteAndWait<AsyncState>(DoLoggedOn, state);
		}

		#endregion

		///==========================================================================================================
		#region LoggedOff

		/// <summary>
		/// User has logged off of the application
		/// </summary>
		protected abstract void DoLoggedOff(AsyncState state);
		public void LoggedOff()
		{
			var state = new AsyncState();
			ExecuteAndWait<AsyncState>(DoLoggedOff, state);
		}

		#endregion

		///==========================================================================================================
		#region Enable Logging

		protected abstract void DoEnableLogging(AsyncState state);
		public void EnableLogging()
		{
			var state = new AsyncState();
			ExecuteAndWait<AsyncState>(DoEnableLogging, state);
		}

		#endregion

		///==========================================================================================================
		#region Disable Logging

		protected abstract void DoDisableLogging(AsyncState state);
		public void DisableLogging()
		{
			var state = new AsyncState();
			ExecuteAndWait<AsyncState>(DoDisableLogging, state);
		}

		#endregion


		///==========================================================================================================
		#region TestPlayback
		public void StartSoundPlayback()
		{
		}
		/// <summary>
		/// Both playback methods have empty bodies and are not virtual, so calling them does
		/// nothing and derived classes cannot override them.
		/// </summary>
		public void StopSoundPlayback()
		{
		}
		#endregion

		#endregion

		#endregion

		///**************************************************************************************************************
		#region Receiving Actions from the Controller

		public event EventHandler<HeadsetActionEventArgs> HeadsetEvent;

		protected void SendHeadsetActionEvent(HeadsetActionEventArgs e, object sender = null)
		{
			// A null argument is ignored rather than raised to subscribers.
			if (e == null) return;

			// Checking the verbose flag first avoids building the interpolated message when
			// verbose logging is off.
			if (p_log.IsVerboseEnabled)
				p_log.Verbose($"Sending Headset Action Event.  Action:{e.Action}, CallId:{e.CallId}, Parameter:{e.Parameter}");

			// When no sender is given, the controller itself is the sender. The null-conditional
			// call skips raising the event when there are no subscribers.
			HeadsetEvent?.Invoke(sender ?? this, e);
		}

		protected void SendHealthChangedEvent(string healthItemId, string healthItemDescription, HealthStatus healthStatus)
		{
			// Builds a report keyed by the item id with the given status, then sets its Title
			// through the LanbeNoDataObject cast.
			var report = new SennheiserHealthReport(healthItemId)
			{
				State = healthStatus
			};
			((LanbeNoDataObject)report).Title = healthItemDescription;
			// Dereferences the stored context without a null check, so this must only be called
			// after Initialize has stored it.
			_integrationContext.HealthService.SetHealthState(HealthDomainId, report, false);
		}

		protected void ClearHealth()
		{
			// Does nothing when Initialize never stored a context.
			_integrationContext?.HealthService.ClearDomain(HealthDomainId);
		}

		#endregion

		///**************************************************************************************************************
		#region Dispose Pattern

		protected virtual void Dispose(bool disposing)
		{
			// A second Dispose call returns here, so the mutex is released only once.
			if (_disposed) return;
			if (disposing)
			{
				_globalUniqueInstanceLock?.Dispose();
				// Setting the event to null drops all subscribers so later SendHeadsetActionEvent
				// calls reach no one.
				HeadsetEvent = null;
			}
			// A call with disposing false leaves the flag false, so the object keeps dispatching
			// calls afterwards.
			_disposed = disposing;
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

	}
}
