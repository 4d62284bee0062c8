/*
 * Implements the device-level members of a placeholder media device. The device reports itself
 * NotPresent, serves as its own capture and playback stream, and only tracks whether any
 * activation is held. Activate increments a shared counter and returns a handle whose disposal
 * decrements it. Enabled reads that counter, and PropertyChanged is raised only when the count
 * moves between zero and one. Notifications are posted to the synchronization context given at
 * creation, so handlers run there rather than on the caller's thread.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Welnolin.Media
{
	using Collections.Specialized;
	using IO;

	internal sealed partial class NullMediaDevice : MediaDevice, INotifyPropertyChanged, IDisposable
	{
		/// <summary>
		/// Number of live activations. Enabled is true while it is above zero.
		/// </summary>
		private int                      m_enabled;
		private readonly MediaDeviceKind m_kind;

		private event PropertyChangedEventHandler e_PropertyChanged;

		private readonly SynchronizationContext m_SynchronizationContext;

		private NullMediaDevice(MediaDeviceKind kind, SynchronizationContext syncContext)
		{
			m_kind               = kind;
			m_SynchronizationContext = syncContext;
		}

		public static MediaDevice Create(MediaDeviceKind kind, SynchronizationContext syncContext)
		{
			// A null context is rejected here because every property-change notification is posted
			// to it.
			Constraints.NotNull((object) syncContext, "syncContext");

			return new NullMediaDevice(kind, syncContext);
		}

		public override string ToString()
		{
			return "Null " + m_kind + " Device";
		}

		private void InvokePropertyChanged(string propertyName)
		{
			// The delegate is copied first and passed as the post state, so a handler removed
			// after this point is still called for this change.
			var handlers = e_PropertyChanged;

			if (handlers == null)
				return;

			m_SynchronizationContext
					.Post(
						 o =>
						 {
							 ((PropertyChangedEventHandler) o)
									.Invoke
										(
											this,
											new PropertyChangedEventArgs(propertyName)
										);
						 },
						 handlers
						);
		}

		void IDisposable.Dispose() { e_PropertyChanged = null; }

		event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
		{
			add    { e_PropertyChanged += value; }
			remove { e_PropertyChanged -= value; }
		}

		MediaCaptureStream MediaDevice.Capture { get { return this; } }

		string MediaDevice.DeviceId { get { return "null"; } }

		string MediaDevice.DisplayName { get { return ToString(); } }

		bool MediaDevice.Enabled { get { return m_enabled > 0; } }

		MediaDeviceKind MediaDevice.Kind { get { return m_kind; } }

		MediaDevicePlaybackStream MediaDevice.Playback { get { return this; } }

		ReadOnlyPropertyStore MediaDevice.PropertyStore { get { return NullPropertyStore.Instance; } }

		MediaDeviceState MediaDevice.State { get { return MediaDeviceState.NotPresent; } }

		string MediaDevice.StateReason => null;

        Snapshot MediaDevice.SnapshotStatistics() { return Snapshot.Empty; }

		IDisposable MediaDevice.Activate(object caller, string callerName)
		{
			// Two activations raise the event once, on the first (count 1). Disposing both raises
			// it once more, when the count returns to 0.
			if (Interlocked.Increment(ref m_enabled) == 1)
				InvokePropertyChanged("Enabled");

			return new Auxiliary.DisposableOnce
				(
					(o, e) =>
					{
						if (Interlocked.Decrement(ref m_enabled) == 0)
							InvokePropertyChanged("Enabled");
					}
				);
		}
	}
}
