/*
 * Wraps one Core Audio endpoint as a capture device. The constructor reads the id, the friendly
 * name and a read-only property store from the wrapped MMDevice once, and CreateIn later builds a
 * WASAPI capture client bound to that same endpoint. GetProperties and ReadProperty share the
 * store, which stays null if it could not be opened.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using CSCore;
using CSCore.CoreAudioAPI;
using CSCore.SoundIn;
using CSCore.Win32;

using Welnolin;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore {
	
	
	internal sealed class _CSCoreWasapiAudioCaptureDevice : _CSCoreCaptureDevice<WasapiCapture> {
		
		
		private readonly _CSCoreMMDeviceWrapper m_Device;
		
		private readonly string m_deviceId;
		
		private string m_friendlyName;
		
		private PropertyStore m_PropertyStore;
		
		
		public override string DeviceId {
			get {
				return this.m_deviceId;
			}
		}
		
		/// <summary>
		/// Fills the name lazily if it was empty at construction; a failed read is swallowed, so
		/// this can still return null or empty.
		/// </summary>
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
		/// Capture gain is not adjustable: reads always give 1 and writes are ignored.
		/// </summary>
		public override float Volume {
			get {
				return 1F;
			}
			set {
			}
		}
		
		public _CSCoreWasapiAudioCaptureDevice(LogWriter log, _Args args, 
				_CSCoreMMDeviceWrapper wrapper) : 
				base(log, args) {
			Constraints.NotNull(wrapper, "wrapper");
			this.m_Device = wrapper;
			MMDevice device = wrapper.Device;
			this.m_deviceId = device.DeviceID;
			this.m_friendlyName = device.FriendlyName;
			try {
				// A failure here is only logged, so the device is still built, just without
				// properties.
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

		/// <summary>
		/// Returns false with a null value when the store is missing or GetValue throws.
		/// </summary>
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
		
		protected override WasapiCapture CreateIn() {
			// Shared mode, 20 ms latency, a 44.1 kHz 32-bit mono PCM format and highest thread
			// priority.
			WasapiCapture c = new WasapiCapture(true, 
				CSCore.CoreAudioAPI.AudioClientShareMode.Shared, 20, 
				new WaveFormat(44100, 32, 1, CSCore.AudioEncoding.Pcm), ThreadPriority.Highest);
			try {
				c.Device = this.m_Device.Device;
				c.Initialize();
			}
			catch (Exception ex) {
				// The half-built client is disposed and null is returned instead of rethrowing.
				this.InitializationError(ex);
				c.Dispose();
				return null;
			}
			return c;
		}
		
		protected override void Dispose(bool disposing) {
			// Nested usings release the base first, then the store (null is allowed), then the
			// endpoint.
			using (this.m_Device.Device) {
				using (this.m_PropertyStore) {
					base.Dispose(disposing);
				}
			}
		}
	}
}
