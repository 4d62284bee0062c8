/*
 * Wraps a legacy WaveOut device as a render device. Its id and name come from the WaveOutDevice,
 * each prefixed with "WaveOut:", and CreateOut builds an output bound to it for a given source.
 */
using System;

using CSCore;
using CSCore.SoundOut;

using Welnolin;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media._CSCore {
	
	internal sealed class _CSCoreWaveOutAudioRenderDevice : _CSCoreRenderDevice<WaveOut> {
		
		
		private readonly WaveOutDevice m_Device;
		
		public override string DeviceId {
			get {
				return _CSCoreWaveOutAudioRenderDevice.GetId(this.m_Device);
			}
		}
		
		public override string DisplayName {
			get {
				return "WaveOut:" + this.m_Device.Name;
			}
		}
		
		public _CSCoreWaveOutAudioRenderDevice(LogWriter log, _Args args, WaveOutDevice device) : 
				base(log, args) {
			Constraints.NotNull(device, "device");
			this.m_Device = device;
			// Driver details are logged only when verbose logging is on.
			if (log.IsVerboseEnabled) {
				log.Verbose("name: " + device.Name);
				log.Verbose(string.Format("driver version: {0}", device.DriverVersion));
				log.Verbose(string.Format("driver supported: {0}", device.DriverSupported));
				log.Verbose(string.Format("supported format flags: {0}", device.SupportedFormatsFlags));
			}
			// The state is always Active rather than read from the device.
			this.SetDeviceState(CSCore.CoreAudioAPI.DeviceState.Active, null);
		}
		
		/// <summary>
		/// Static so that an id can be built without an instance; for example, DeviceId 0 gives
		/// "WaveOut:0".
		/// </summary>
		public static string GetId(WaveOutDevice device) {
			return "WaveOut:" + device.DeviceId;
		}
		
		protected override WaveOut CreateOut(IWaveSource source) {
			WaveOut c = new WaveOut(20);
			try {
				c.Device = this.m_Device;
				c.Initialize(source);
				// Volume is set to full after Initialize; on any failure the output is disposed
				// and null is returned.
				c.Volume = 1F;
			}
			catch (Exception ex) {
				this.InitializationError(ex);
				c.Dispose();
				return null;
			}
			return c;
		}
	}
}
