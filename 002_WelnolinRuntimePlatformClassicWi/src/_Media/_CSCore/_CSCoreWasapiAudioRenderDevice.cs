/*
 * Plays audio on one Core Audio endpoint through WASAPI and acts as the source handed to
 * WasapiOut. CreateOut stores the caller's source in m_Source and passes this object, whose
 * IAudioSource members and Read forward to m_Source. Read also records which thread is pulling
 * data, and StopPlayback compares against it to move a stop off that thread. Identity, name and
 * property handling match the capture device.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using CSCore;
using CSCore.CoreAudioAPI;
using CSCore.SoundOut;
using CSCore.Win32;

using Welnolin;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore {
	
	
	internal sealed class _CSCoreWasapiAudioRenderDevice : _CSCoreRenderDevice<WasapiOut>, 
			IWaveSource, IReadableAudioSource<byte>, IAudioSource, IDisposable 
	{
		
		
		private readonly _CSCoreMMDeviceWrapper m_Device;
		
		private readonly string m_deviceId;
		
		private string m_friendlyName;
		
		/// <summary>
		/// Zero until the first Read; managed thread ids are never zero, so a stop before any read
		/// runs directly.
		/// </summary>
		private int m_playManagedThreadId;
		
		private PropertyStore m_PropertyStore;
		
		private IWaveSource m_Source;
		
		
		public override string DeviceId {
			get {
				return this.m_deviceId;
			}
		}
		
		public override string DisplayName {
			get {
				if (string.IsNullOrEmpty(this.m_friendlyName)) {
					try {
						this.m_friendlyName = this.m_Device.Device.FriendlyName;
						this.InvokePropertyChanged("DisplayName");
					}
					catch {
					}
				}
				return this.m_friendlyName;
			}
		}
		
		/// <summary>
		/// Runs once for the type; the exception is caught and logged, because one escaping a
		/// static constructor would leave the type unusable.
		/// </summary>
		static _CSCoreWasapiAudioRenderDevice() {
			try {
				WasapiOut.EnableDwmMmcssScheduling = true;
			}
			catch (Exception ex) {
				Welnolin.Platform.Current.PlatformLogWriter.Warn(("unable to active MMCSS scheduling: " 
							+ ex.Message));
			}
		}
		
		public _CSCoreWasapiAudioRenderDevice(LogWriter log, _Args args, _CSCoreMMDeviceWrapper wrapper) : 
				base(log, args) {
			Constraints.NotNull(wrapper, "wrapper");
			this.m_Device = wrapper;
			MMDevice device = wrapper.Device;
			this.m_deviceId = device.DeviceID;
			this.m_friendlyName = device.FriendlyName;
			try {
				this.m_PropertyStore = device.OpenPropertyStore(CSCore.CoreAudioAPI.StorageAccess.Read);
			}
			catch (Exception ex) {
				log.Warn(("failed to open property store for device \'" 
								+ (device.DeviceID + ("\': " + ex.Message))));
			}
			this.SetDeviceState(device.DeviceState, null);
		}
		
		public override IEnumerable<System.Collections.Generic.KeyValuePair<CSCore.Win32.PropertyKey, CSCore.Win32.PropertyVariant>> GetProperties() {
			return this.m_PropertyStore;
		}

		public override bool ReadProperty(CSCore.Win32.PropertyKey key, out object value) {
			PropertyStore store = this.m_PropertyStore;
			if ((store == null)) {
				value = null;
				return false;
			}
			try {
				CSCore.Win32.PropertyVariant propertyVariant = store.GetValue(key);
				if (this.p_Log.IsVerboseEnabled) {
					this.p_Log.Verbose(string.Format("ReadProperty: key={0} DataType={1}", key, propertyVariant.DataType));
				}
				value = propertyVariant.GetValue();
				return true;
			}
			catch (Exception ex) {
				this.p_Log.Warn(string.Format("failed to read property {0}: {1}", key, ex.Message));
			}
			value = null;
			return false;
		}
		
		protected override WasapiOut CreateOut(IWaveSource source) {
			WasapiOut e = new WasapiOut(true, 
				CSCore.CoreAudioAPI.AudioClientShareMode.Shared, 20, ThreadPriority.Normal, null);
			try {
				e.Device = this.m_Device.Device;
				// Must be set before Initialize(this), because the forwarding members below
				// dereference m_Source.
				this.m_Source = source;
				e.Initialize(this);
			}
			catch (Exception ex) {
				this.InitializationError(ex);
				e.Dispose();
				return null;
			}
			return e;
		}
		
		protected override void Dispose(bool disposing) {
			// Same release order as the capture device: base, then the store, then the endpoint.
			using (this.m_Device.Device) {
				using (this.m_PropertyStore) {
					base.Dispose(disposing);
				}
			}
		}
		
		/// <summary>
		/// When the caller is the thread last seen in Read, the stop is queued to the thread pool
		/// and this returns at once, so the stop never runs on the thread feeding the output.
		/// </summary>
		protected override void StopPlayback() {
			if ((this.m_playManagedThreadId == Thread.CurrentThread.ManagedThreadId)) {
				ThreadPool.QueueUserWorkItem(new WaitCallback(delegate(object o) {
					base.StopPlayback();
				}));
				return;
			}
			base.StopPlayback();
		}
		
		bool IAudioSource.CanSeek {
			get {
				return this.m_Source.CanSeek;
			}
		}
		
		WaveFormat IAudioSource.WaveFormat {
			get {
				return this.m_Source.WaveFormat;
			}
		}
		
		long IAudioSource.Position {
			get {
				return this.m_Source.Position;
			}
			set {
				this.m_Source.Position = value;
			}
		}
		
		long IAudioSource.Length {
			get {
				return this.m_Source.Length;
			}
		}
		
		int IReadableAudioSource<byte>.Read(byte[] buffer, int offset, int count) {
			// Updated on every read so that StopPlayback can tell whether it is being called from
			// the playback thread.
			this.m_playManagedThreadId = Thread.CurrentThread.ManagedThreadId;
			return this.m_Source.Read(buffer, offset, count);
		}
	}
}
