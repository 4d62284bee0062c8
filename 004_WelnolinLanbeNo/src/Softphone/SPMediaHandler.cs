/*
 * Builds and controls the audio paths of a call. Outbound, the capture device feeds a
 * StreamEncoder, whose output passes through a CryptoStream over m_Encryptor into an SRTP outbound
 * stream. Inbound, the session's receiving stream is a _PlaybackWrapperStream over a CryptoStream
 * over m_Decryptor into a StreamDecoder that feeds the playback device. m_lock serializes
 * starting, stopping and device swaps. Devices must be set before SetCodec can install a decoder
 * or encoder, because those setters only change existing stream objects.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;

using Welnolin.Media;
using Welnolin.Media.Codecs;
using Welnolin.Security.Cryptography;
using Welnolin.LanbeNo.Softphone.Rtp;

namespace Welnolin.LanbeNo.Softphone {
	internal sealed class SPMediaHandler : IDisposable {
		private MediaDevice m_CaptureDevice;
		/// <summary>
		/// Activation handle from MediaDevice.Activate; non-null means capture is running, and
		/// disposing it stops capture.
		/// </summary>
		private IDisposable m_CaptureDeviceEnabled;
		private StreamDecoder m_Decoder;
		private readonly _Transform m_Decryptor;
		private StreamEncoder m_Encoder;
		private readonly _Transform m_Encryptor;
		/// <summary>
		/// Last value given to SetDeviceStates; it starts false, so a first SetDeviceStates(false)
		/// does nothing. The CaptureEnabled and PlaybackEnabled setters do not update it.
		/// </summary>
		private bool m_lastEnableState;
		private readonly LogWriter m_Log;
		private readonly SPModule m_Module;
		private MediaStream m_OutboundStream;
		private MediaDevice m_PlaybackDevice;
		private IDisposable m_PlaybackDeviceEnabled;

		public event Action<MediaCodec> CodecChanged;

		private readonly object m_lock = new object();

		public bool CaptureEnabled {
			// Reports the device's own Enabled flag, read without taking m_lock.
			get { return (m_CaptureDevice != null ? m_CaptureDevice.Enabled : false); }
			set {
				lock (m_lock) {
					UpdateCapture(value);
				}
			}
		}

		public bool PlaybackEnabled {
			get { return (m_PlaybackDevice != null ? m_PlaybackDevice.Enabled : false); }
			set {
				lock (m_lock) {
					UpdatePlayback(value);
				}
			}
		}

		public SPMediaHandler(LogWriter log, SPModule module) {
			m_Log = log;
			m_Module = module;
			m_Decryptor = new _Transform(CryptoTransformKind.Decryptor);
			m_Encryptor = new _Transform(CryptoTransformKind.Encryptor);
		}

		public void Dispose() {
			m_Log.Verbose("Dispose()");
			// Handlers are dropped first so none run while the handler is torn down.
			CodecChanged = null;
			SetDeviceStates(false);
			Utility.SafeDispose(m_Decoder, m_Decryptor, m_Encoder, m_Encryptor, m_OutboundStream);
		}

		public void SetCaptureDevice(MediaDevice device, SPRtpLine line, SPRtpManager rtp) {
			Constraints.NotNull(device, "device");
			Constraints.NotNull(line, "line");
			Constraints.NotNull(rtp, "rtp");

			// Only Microphone and Loopback kinds count as capture devices.
			if (device.Kind != MediaDeviceKind.Microphone && device.Kind != MediaDeviceKind.Loopback) {
				throw new ArgumentException("only capture devices", "device");
			}
			if (m_CaptureDevice == device) {
				m_Log.Verbose("SPMediaHandler.SetCaptureDevice: device already set");
				return;
			}

			// The outbound stream is created once and kept across later capture device changes.
			if (m_OutboundStream == null) {
				m_OutboundStream = new SRtpOutboundStream(line, rtp);
			}

			SetCaptureDevice(device, m_OutboundStream);
		}

		public bool SetCodec(SPCodec codec) {
			// If no device has been set yet, SetDecoder and SetEncoder return false and their
			// results are ignored here; the event still fires and true is returned.
			SetDecoder(Platform.Current.GetDecoder(codec));
			SetEncoder(Platform.Current.GetEncoder(codec));

			// The delegate is copied to a local so a concurrent unsubscribe cannot null it between
			// the check and the call.
			var codecChanged = CodecChanged;
			if (codecChanged != null) codecChanged(codec);

			return true;
		}

		public bool SetDecoder(Decoder decoder) {
			Constraints.NotNull(decoder, "decoder");

			var strDecoder = m_Decoder;
			// A StreamDecoder exists only after SetPlaybackDevice; until then the decoder is not
			// stored.
			if (strDecoder == null) {
				return (false);
			}

			strDecoder.Decoder = decoder;
			return (true);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void SetDecryptor(CryptoProvider provider, string xkey) {
			// A null provider falls back to NullCrypto; a null or empty xkey skips the XOR
			// wrapper.
			m_Decryptor.SetTransform(provider ?? NullCrypto.Provider, xkey, false);
		}

		public void SetDeviceStates(bool enabled) {
			// Only a change of state does anything: true followed by true leaves the devices
			// alone.
			if (m_lastEnableState != enabled) {
				m_lastEnableState = enabled;

				if (m_Log.IsVerboseEnabled) {
					m_Log.Verbose(string.Format("SetDeviceStates({0})", enabled));
				}

				if (!enabled) {
					// Statistics are logged once each time the devices are switched off.
					m_Log.Info("SnapshotStatistics: " + (m_Module.SnapshotStatistics(true, true, true)));
				}

				lock (m_lock) {
					UpdateCapture(enabled);
					UpdatePlayback(enabled);
				}
			}
		}

		public bool SetEncoder(Encoder encoder) {
			Constraints.NotNull(encoder, "encoder");

			var strEncoder = m_Encoder;
			if (strEncoder == null) {
				return (false);
			}

			strEncoder.Encoder = encoder;
			return (true);
		}

		[SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public void SetEncryptor(CryptoProvider provider, string xkey) {
			m_Encryptor.SetTransform(provider ?? NullCrypto.Provider, xkey, true);
		}

		public bool SetPlaybackDevice(MediaDevice device, SPRtpSession session) {
			Constraints.NotNull(device, "device");
			if (device.Kind != MediaDeviceKind.Speaker) {
				throw new ArgumentException("only playback devices", "device");
			}
			// Passing the current device returns false and leaves the session's receiving stream
			// unchanged.
			if (m_PlaybackDevice == device) {
				m_Log.Verbose("SPMediaHandler.SetPlaybackDevice: device already set");
				return false;
			}

			var stream = SetPlaybackDevice(device);
			// The wrapper rejects frames whenever playback is not active.
			stream = new _PlaybackWrapperStream(this, stream);

			session.SetReceivingStream(stream);
			return true;
		}

		//==========

		private void SetCaptureDevice(MediaDevice device, MediaStream stream) {
			lock (m_lock) {
				// StopCapture reports whether capture was running; UpdateCapture(isActive) below
				// restores that state on the new device.
				var isActive = StopCapture();

				// The codec encoder of the old StreamEncoder is carried over to the new one.
				Encoder encoder = null;
				if (m_Encoder != null) {
					encoder = m_Encoder.Encoder;
				}

				// Because m_Encryptor is a _Transform, a later SetEncryptor takes effect without
				// rebuilding this chain.
				stream = new CryptoStream(m_Encryptor, stream, true, true);
				m_Encoder = new StreamEncoder(device.Capture, stream);
				var input = m_Encoder;
				m_CaptureDevice = device;
				// The device pushes captured audio into the encoder.
				device.Capture.SetReceiverStream(input);

				if (encoder != null) {
					m_Encoder.Encoder = encoder;
				}

				UpdateCapture(isActive);
			}
		}

		private MediaStream SetPlaybackDevice(MediaDevice device) {
			lock (m_lock) {
				var isActive = StopPlayback();

				Decoder decoder = null;
				if (m_Decoder != null) {
					decoder = m_Decoder.Decoder;
				}

				m_Decoder = new StreamDecoder(device.Playback);
				m_PlaybackDevice = device;

				if (decoder != null) {
					m_Decoder.Decoder = decoder;
				}

				UpdatePlayback(isActive);

				// A new CryptoStream is returned on each call, around the newly created decoder.
				return new CryptoStream(m_Decryptor, m_Decoder, true, true);
			}
		}

		private void StartCapture() {
			m_Log.Verbose("StartCapture()");
			var captureDevice = m_CaptureDevice;
			// With no device set, any leftover activation handle is still disposed.
			if (captureDevice == null) {
				StopCapture();
				return;
			}
			// The null check makes repeated starts harmless: a device is activated at most once
			// until stopped.
			if (m_CaptureDeviceEnabled == null) {
				m_CaptureDeviceEnabled = captureDevice.Activate(this, "StartCapture");
			}
		}

		private void StartPlayback() {
			m_Log.Verbose("StartPlayback()");
			var playbackDevice = m_PlaybackDevice;
			if (playbackDevice == null) {
				StopPlayback();
				return;
			}
			if (m_PlaybackDeviceEnabled == null) {
				m_PlaybackDeviceEnabled = playbackDevice.Activate(this, "StartPlayback");
			}
		}

		private bool StopCapture() {
			m_Log.Verbose("StopCapture()");
			// The bool result serves as isActive in the device swap methods.
			return (Utility2.DisposeAndNullifySafe(ref m_CaptureDeviceEnabled));
		}

		private bool StopPlayback() {
			m_Log.Verbose("StopPlayback()");
			return (Utility2.DisposeAndNullifySafe(ref m_PlaybackDeviceEnabled));
		}

		private void UpdateCapture(bool enabled) {
			if (enabled) {
				StartCapture();
			} else {
				StopCapture();
			}
		}

		private void UpdatePlayback(bool enabled) {
			if (enabled) {
				StartPlayback();
			} else {
				StopPlayback();
			}
		}

		//==========

		/// <summary>
		/// <para>Abstraction of the changeable aspects of a <see cref="SPMediaHandler"/>.</para>
		/// </summary>
		private sealed class _Transform : CryptoTransform, IDisposable {
			private bool m_disposed;
			private readonly CryptoTransformKind m_kind;
			private CryptoProvider m_Provider;
			private CryptoTransform m_Transform;

			public int InputBlockSize {
				get { return m_Transform.InputBlockSize; }
			}

			public int OutputBlockSize {
				get { return m_Transform.OutputBlockSize; }
			}

			public _Transform(CryptoTransformKind kind) {
				m_kind = kind;
				// Null crypto is installed at first so TransformBlock works before any
				// SetEncryptor or SetDecryptor call.
				m_Provider = NullCrypto.Provider;
				m_Transform = NullCrypto.Transform;
			}

			public void Dispose() {
				if (!m_disposed) {
					m_disposed = true;

					m_Transform.Dispose();
					m_Transform = null;

					m_Provider.Dispose();
					m_Provider = null;
				}
			}

			public void SetTransform(CryptoProvider provider, string xkey, bool encryptor) {
				Constraints.NotNull(provider, "provider");

				var prevProvider = m_Provider;
				var prevTransform = m_Transform;

				// The new transform is built and stored before the previous transform and provider
				// are disposed.
				var transform = provider.CreateTransform(m_kind);
				if (!string.IsNullOrEmpty(xkey)) {
					// The hex key is converted to bytes and the provider's transform is wrapped to
					// add the XOR layer.
					transform = new SPCryptoTransform(transform, Text.TextUtility.FromHexString(xkey), encryptor);
				}
				m_Transform = transform;
				m_Provider = provider;

				prevTransform.Dispose();
				prevProvider.Dispose();
			}

			public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
				var strTransform = m_Transform;
				// Once disposed the transform produces 0 bytes instead of calling into disposed
				// objects.
				if (m_disposed || strTransform == null) {
					return (0);
				}
				return (strTransform.TransformBlock(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset));
			}
		}

		//==========

		private sealed class _PlaybackWrapperStream : MediaStream, IDisposable {
			private readonly SPMediaHandler m_Handler;
			private readonly MediaStream m_InnerStream;

			public _PlaybackWrapperStream(SPMediaHandler handler, MediaStream innerStream) {
				m_Handler = handler;
				m_InnerStream = innerStream;
			}

			public void Dispose() {
				m_InnerStream.Dispose();
			}

			public MediaFrameResult Test(MediaFrame frame) {
				// The handler's activation handle is read directly, so while playback is stopped
				// frames reach neither the decryptor nor the decoder.
				if (m_Handler.m_PlaybackDeviceEnabled == null) {
					return (MediaFrameResult.Rejected);
				}
				return m_InnerStream.Test(frame);
			}

			public MediaFrameResult Write(MediaFrame frame) {
				if (m_Handler.m_PlaybackDeviceEnabled == null) {
					return (MediaFrameResult.Rejected);
				}
				return m_InnerStream.Write(frame);
			}
		}
	}
}
