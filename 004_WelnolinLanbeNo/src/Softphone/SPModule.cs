using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

using Welnolin.Media;
using Welnolin.LanbeNo.Schema.Softphone;
using Welnolin.LanbeNo.Softphone.Rtp;

namespace Welnolin.LanbeNo.Softphone
{
	/// <summary>
	/// Softphone module. Once the server enables it, it sends sp-start with the client's RTP end
	/// point and codecs; the server then creates the SPComponent, SPLine, SPRtpLine and
	/// SPRtpProtocol objects, which the module joins to the RTP manager and the audio devices.
	/// </summary>
	public sealed class SPModule : WPModule
	{
		public const string NAME = "SPModule";

		/// <summary>
		/// Codecs offered in sp-start, best first; all of them have a platform encoder and decoder.
		/// </summary>
		private static readonly _SPCodec[] ms_Codecs =
		{
			new _SPCodec { Name = "G722", Frequency = 16000, Timing = 20, Channels = 1 },
			new _SPCodec { Name = "PCMA", Frequency = 8000, Timing = 20, Channels = 1 },
			new _SPCodec { Name = "PCMU", Frequency = 8000, Timing = 20, Channels = 1 },
		};

		private readonly SPMediaHandler m_AudioMediaHandler;
		private MediaDevice m_CaptureDevice;
		private MediaDevice m_PlaybackDevice;
		private SPRtpManager m_Rtp;
		private SPRtpSession m_RtpSession;

		/// <summary>
		/// Raised for each line the server creates.
		/// </summary>
		public event Action<SPLine> LineCreated;

		public override string ModuleName => NAME;

		internal SPMediaHandler AudioMediaHandler => m_AudioMediaHandler;

		public MediaDevice CurrentAudioCaptureDevice => m_CaptureDevice;

		public MediaDevice CurrentAudioPlaybackDevice => m_PlaybackDevice;

		public IReadOnlyList<SPLine> Lines => p_Context.Objects.GetAll<SPLine>();

		/// <summary>
		/// Null until the softphone has been started.
		/// </summary>
		public SPMediaManager MediaManager => m_Rtp;

		/// <summary>
		/// Features sent with the next sp-start.
		/// </summary>
		public SPSoftphoneOptions Options { get; set; }

		internal SPRtpLine RtpLine => p_Context.Objects.Get<SPRtpLine>(p => true);

		internal SPModule(LogWriter log, WPContext cx) : base(log, cx)
		{
			m_AudioMediaHandler = new SPMediaHandler(log["AudioMediaHandler"], this);
			cx.Objects.ObjectAdded += Objects_ObjectAdded;
		}

		/// <summary>
		/// Uses the device for capture or playback, by its kind. Before the RTP line exists the
		/// device is only kept, and joined once the line arrives.
		/// </summary>
		public void SetMediaDevice(MediaDevice device)
		{
			Constraints.NotNull(device, nameof(device));

			if (p_Log.IsVerboseEnabled) p_Log.Verbose($"SetMediaDevice({device.DisplayName}, {device.Kind})");

			if (device.Kind == MediaDeviceKind.AudioCapture || device.Kind == MediaDeviceKind.Loopback)
				m_CaptureDevice = device;
			else if (device.Kind == MediaDeviceKind.AudioPlayback)
				m_PlaybackDevice = device;
			else
				throw new ArgumentException("only audio devices", nameof(device));

			UpdateDevices();
		}

		/// <summary>
		/// Statistics of the chosen parts as one line of text, for the log.
		/// </summary>
		public string SnapshotStatistics(bool capture, bool playback, bool transport)
		{
			var sb = new StringBuilder();
			if (capture && m_CaptureDevice != null) sb.Append("capture: ").Append(m_CaptureDevice.SnapshotStatistics()).Append("; ");
			if (playback && m_PlaybackDevice != null) sb.Append("playback: ").Append(m_PlaybackDevice.SnapshotStatistics()).Append("; ");
			if (transport && (m_Rtp as SPMediaManager)?.CurrentTransport is SPRtpSocket socket) sb.Append(socket.TransportName).Append(": ").Append(socket.SnapshotStatistics());
			return sb.ToString();
		}

		/// <summary>
		/// Opens the RTP sockets and registers the softphone with the server (sp-start).
		/// </summary>
		public async Task<WPResult> StartAsync()
		{
			p_Log.Verbose("StartAsync()");

			if (m_Rtp == null)
			{
				m_Rtp = new SPRtpManager(p_Log["Rtp"], p_Context);
				m_Rtp.Initialize();
			}

			var request = new SPStartRequest
			{
				Features = Options.GetFeaturesAsArray(),
				Lines = new[] { new _SPLine { Name = "default", Audio = new _SPAudio { Codecs = ms_Codecs } } },
				Protocol = new _SPProtocol { Rtp = new _SPProtocol._Rtp { Client = m_Rtp.GetEndPoint() } },
				Register = true
			};

			var send = await p_Context.Connection.SendAsync<SPStartResponse>(this, request).SuppressContextFlow();
			if (send.Result)
			{
				var client = send.Response.ClientCrypto;
				var server = send.Response.ServerCrypto;
				m_AudioMediaHandler.SetEncryptor(client?.GetProvider(), client?.XKey);
				m_AudioMediaHandler.SetDecryptor(server?.GetProvider(), server?.XKey);
			}

			return send.Result;
		}

		/// <summary>
		/// Unregisters the softphone (sp-stop) and releases the devices and RTP sockets.
		/// </summary>
		public async Task<WPResult> StopAsync()
		{
			p_Log.Verbose("StopAsync()");

			var send = await p_Context.Connection.SendAsync<SPStopResponse>(this, new SPStopRequest()).SuppressContextFlow();
			Release();
			return send.Result;
		}

		protected override void EnabledChanged(bool enabled)
		{
			if (enabled)
				StartAsync().Forget();
			else
				Release();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				p_Context.Objects.ObjectAdded -= Objects_ObjectAdded;
				LineCreated = null;
				Release();
				m_AudioMediaHandler.Dispose();
			}
		}

		private void Release()
		{
			m_AudioMediaHandler.SetDeviceStates(false);
			m_RtpSession = null;
			Utility2.DisposeAndNullifySafe(ref m_Rtp);
		}

		private void Objects_ObjectAdded(WPObject obj)
		{
			switch (obj)
			{
			case SPLine line:
				LineCreated?.Invoke(line);
				break;
			case SPCallParty party:
				party.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(SPCallParty.State)) UpdateDeviceStates(); };
				UpdateDeviceStates();
				break;
			case SPRtpLine rtpLine:
				rtpLine.PropertyChanged += (s, e) => UpdateRtpLine(rtpLine);
				UpdateRtpLine(rtpLine);
				break;
			case SPRtpProtocol protocol:
				protocol.PropertyChanged += (s, e) => UpdateProtocol(protocol);
				UpdateProtocol(protocol);
				break;
			}
		}

		/// <summary>
		/// The devices run while a local call party is connected.
		/// </summary>
		private void UpdateDeviceStates()
		{
			var connected = p_Context.Objects.GetCount<SPCallParty>(p => p.Origin == SPCallOrigin.Local && p.State == SPCallState.Connected) > 0;
			m_AudioMediaHandler.SetDeviceStates(connected);
		}

		private void UpdateDevices()
		{
			var rtp = m_Rtp;
			var line = RtpLine;
			if (rtp == null || line == null)
				return;

			if (m_CaptureDevice != null)
				m_AudioMediaHandler.SetCaptureDevice(m_CaptureDevice, line, rtp);
			if (m_PlaybackDevice != null && m_RtpSession != null)
				m_AudioMediaHandler.SetPlaybackDevice(m_PlaybackDevice, m_RtpSession);
		}

		private void UpdateProtocol(SPRtpProtocol protocol)
		{
			if (m_Rtp != null && !String.IsNullOrEmpty(protocol.Host))
				m_Rtp.SetRemoteEndPoint(protocol.Host, protocol.Port, protocol.Transport);
		}

		private void UpdateRtpLine(SPRtpLine line)
		{
			var rtp = m_Rtp;
			if (rtp == null)
				return;

			rtp.AudioPT = line.PayloadType;
			if (m_RtpSession == null || m_RtpSession.SSRC != line.SSRC)
				m_RtpSession = rtp.CreateSession(line.SSRC);
			UpdateDevices();
		}
	}
}
