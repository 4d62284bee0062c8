/*
 * Provides a base for audio devices that tracks a device state and reason, hands out activation
 * handles, and reports the current codec through a shared property store. Activate asks the
 * subclass's UpdateActivationState to enable the device and, on success, returns a handle whose
 * disposal, explicit or by finalizer, disables it once. SetDeviceState maps CoreAudio states onto
 * MediaDeviceState, restarts the device when it becomes Active, and posts PropertyChanged
 * notifications through the SynchronizationContext given at construction. The PropertyProvider
 * members report channels, sample rate, bits per sample and codec name as strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Welnolin.Collections.Specialized;
using Welnolin.Media;

using CSCore.CoreAudioAPI;
using CSCore.Win32;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore
{
	internal abstract class _CSCoreMediaDevice
		: _MediaDevice
		, PropertyProvider
		, IDisposable
	{
		#region _Activation

		/// <summary>
		/// Handle returned by a successful Activate; disposing it switches activation off for its
		/// device.
		/// </summary>
		private sealed class _Activation
			: IDisposable
		{
			private readonly object m_caller;
			private readonly _CSCoreMediaDevice m_Device;
			private Int32 m_disposed;
			private readonly LogWriter m_Log;

			public _Activation(LogWriter log, _CSCoreMediaDevice device, object caller)
			{
				m_Log = log;
				m_Device = device;
				m_caller = caller;
			}

			~_Activation()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);

				GC.SuppressFinalize(this);
			}

			private void Dispose(Boolean disposing)
			{
				// Only the first Dispose call reaches UpdateActivationState(false); concurrent or
				// repeated calls see the flag already set and return early.
				if (Interlocked.CompareExchange(ref m_disposed, 1, 0) != 0)
				{
					return;
				}

				if (m_Log.IsVerboseEnabled)
				{
					m_Log.Verbose("_Activation.Dispose(" + disposing + "): " + m_caller);
				}

				// When reached from the finalizer (disposing false), this runs on the finalizer
				// thread, so subclasses may see UpdateActivationState called from there.
				m_Device.UpdateActivationState(false);
			}
		} // class _Activation

		#endregion _Activation

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler UnexpectedStop;

		protected readonly LogWriter p_Log;

		protected readonly SharedPropertyStore p_PropertyStore;

		protected readonly SynchronizationContext p_SynchronizationContext;

		public abstract MediaCaptureStream Capture { get; }

		public abstract string DeviceId { get; }

		public abstract string DisplayName { get; }

		public abstract bool Enabled { get; }

		public abstract MediaDeviceKind Kind { get; }

		public abstract MediaDevicePlaybackStream Playback { get; }

		public ReadOnlyPropertyStore PropertyStore
		{
			get
			{
				return p_PropertyStore;
			}
		}

		public MediaDeviceState State
		{
			get
			{
				return m_state;
			}
		}

		public String StateReason
		{
			get
			{
				return m_stateReason;
			}
		}

		private MediaDeviceState m_state;

		private String m_stateReason;

		protected _CSCoreMediaDevice(LogWriter log, _Args args)
		{
			Constraints.NotNull(log, "log");
			Constraints.NotNull(args, "args");

			p_Log = log;
			p_SynchronizationContext = args.SynchronizationContext;
			p_PropertyStore = new SharedPropertyStore();
			p_PropertyStore.RegisterProvider(this);
		}

		~_CSCoreMediaDevice()
		{
			Dispose(false);
		}

		public IDisposable Activate(Object caller, String callerName)
		{
			Constraints.NotNull(caller, "caller");

			// Accepts either a Type or any instance; an instance is replaced by its runtime type,
			// so a caller of class Player passing callerName "Start" is logged as Player's full
			// name followed by ".Start".
			if (!(caller is Type))
			{
				caller = caller.GetType();
			}

			String activationCaller = (caller as Type).FullName + "." + callerName;

			if (p_Log.IsDebugEnabled)
			{
				p_Log.Debug("Activate: " + activationCaller);
			}

			if (UpdateActivationState(true))
			{
				return new _Activation(p_Log, this, activationCaller);
			}

			// On failure a shared Empty.Disposable is returned instead of an _Activation, so
			// disposing it never calls UpdateActivationState(false).
			p_Log.Info("UpdateActivationState(true) failed");

			return Empty.Disposable;
		}

		public void Dispose()
		{
			// Clearing UnexpectedStop first means a stop raised during subclass teardown reaches
			// no handler; PropertyChanged is cleared in finally so it is dropped even if
			// Dispose(true) throws.
			UnexpectedStop = null;

			try
			{
				Dispose(true);

				GC.SuppressFinalize(this);
			}
			finally
			{
				PropertyChanged = null;
			}
		}

		public virtual IEnumerable<KeyValuePair<PropertyKey, PropertyVariant>> GetProperties()
		{
			return Empty<KeyValuePair<PropertyKey, PropertyVariant>>.Enumerable;
		}

		public virtual Boolean ReadProperty(PropertyKey key, out Object value)
		{
			value = null;

			return false;
		}

		public void SetDeviceState(DeviceState state, String reason = null)
		{
			// DeviceState values other than these four are ignored, leaving state and reason
			// unchanged.
			switch (state)
			{
				case DeviceState.Active:
					SetDeviceState(MediaDeviceState.Active, reason);

					break;

				case DeviceState.Disabled:
					SetDeviceState(MediaDeviceState.Disabled, reason);

					break;

				case DeviceState.NotPresent:
					SetDeviceState(MediaDeviceState.NotPresent, reason);

					break;

				case DeviceState.UnPlugged:
					SetDeviceState(MediaDeviceState.UnPlugged, reason);

					break;
			}
		}

		public void SetDeviceState(
			MediaDeviceState state
			, String reason = null
			)
		{
			Boolean stateChanged = false;
			Boolean stateReasonChanged = false;
			Boolean restart = false;

			// Only a transition into Active restarts: Disabled to Active restarts, while a
			// repeated Active does not.
			if (m_state != state)
			{
				if (p_Log.IsVerboseEnabled)
				{
					p_Log.Verbose(String.Format(
						"state changing from {0} to {1}"
						, m_state
						, state
						));
				}

				m_state = state;
				stateChanged = true;

				if (state == MediaDeviceState.Active)
				{
					restart = true;
				}
			}

			if (m_stateReason != reason)
			{
				if (p_Log.IsVerboseEnabled)
				{
					p_Log.Verbose(
						"state reason chaging from '"
						+ m_stateReason
						+ "' to '"
						+ reason
						+ "'"
						);
				}

				m_stateReason = reason;
				stateReasonChanged = true;
			}

			// Restart runs synchronously on the calling thread before any notification is posted;
			// the notifications themselves are delivered later through the SynchronizationContext.
			if (restart)
			{
				Restart();
			}

			if (stateChanged)
			{
				InvokePropertyChanged("State");
			}

			if (stateReasonChanged)
			{
				InvokePropertyChanged("StateReason");
			}
		}

		public Snapshot SnapshotStatistics()
		{
			var items = new Dictionary<String, Object>();

			Snapshot.Add(p_PropertyStore, items);

			return Snapshot.Create(items);
		}

		public override String ToString()
		{
			return DisplayName;
		}

		IReadOnlyList<String> PropertyProvider.Keys
		{
			get
			{
				return new String[]
				{
					"Channels"
					, "SampleRate"
					, "BitsPerSample"
					, "Codec"
				};
			}
		}

		String PropertyProvider.GetValue(String key)
		{
			// Render devices read the Playback codec; every other kind reads the Capture codec.
			PCMCodec codec
				= (Kind == MediaDeviceKind.Render)
				? Playback.Codec
				: Capture.Codec;

			switch (key)
			{
				case "Channels":
					// Without a codec the numeric keys report "0" and Codec reports null.
					return ((codec != null) ? codec.Channels : (Byte)0).ToString();

				case "SampleRate":
					return ((codec != null) ? codec.SampleRate : 0).ToString();

				case "BitsPerSample":
					return ((codec != null) ? codec.BitsPerSample : (Byte)0).ToString();

				case "Codec":
					return (codec != null) ? codec.Name : null;
			}

			// Keys outside the four listed ones yield null.
			return null;
		}

		Boolean PropertyProvider.TryGetDouble(String key, out Double value)
		{
			value = 0.0;

			return false;
		}

		Boolean PropertyProvider.TryGetInt64(String key, out Int64 value)
		{
			value = 0L;

			return false;
		}

		/// <summary>
		/// Returning false makes Activate hand out no _Activation for the request.
		/// </summary>
		protected abstract Boolean UpdateActivationState(Boolean enabled);

		protected void InitializationError(Exception ex)
		{
			p_Log.Warn("failed during initialization: " + ex.Message + " => " + ex.StackTrace);
		}

		protected void InvokePropertyChanged(String propertyName)
		{
			Constraints.NotNullOrEmpty(propertyName, "propertyName");

			// The event's delegate is read at this call, so handlers added after it but before the
			// post runs are not included.
			p_SynchronizationContext.Post(PropertyChanged, this, propertyName);
		}

		protected void UnexpectedStopOccured()
		{
			p_Log.Verbose("UnexpectedStopOccured()");

			// Raised synchronously on the calling thread, unlike PropertyChanged.
			UnexpectedStop?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Called with true from Dispose and with false from the finalizer.
		/// </summary>
		protected abstract void Dispose(Boolean disposing);

		public abstract void Restart();
	} // class _CSCoreMediaDevice
} // namespace
