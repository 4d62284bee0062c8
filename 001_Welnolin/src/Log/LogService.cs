/*
 * Collects log lines in memory and uploads them over HTTP to a log service, and sends call-home,
 * prepare and upload requests from static entry points that go through the single instance the
 * constructor registers. Write formats a line into the buffer writer under m_lock and arranges a
 * flush: a one-shot timer, or an immediate send once the buffer reaches MaxSize. SendBuffer swaps
 * the buffer and send writers so new lines keep arriving while the filled stream is posted to the
 * "write" action. Each request carries headers describing platform, device and application, named
 * with an X-Welnolin- prefix and Base64-encoded.
 */
using System;
using System.IO;
namespace Welnolin.Log
{
	using System.Collections.Generic;
	using System.Globalization;
	using IO;
	using Runtime;
	using Runtime.Platform;
	using Text;
	using Threading;
	using System.Threading;
	using System.Threading.Tasks;
	using Web.Http;
	using ArgumentException=System.ArgumentException;
	using ArgumentOutOfRangeException=System.ArgumentOutOfRangeException;
	using Buffer=System.Buffer;
	using ByteArray=System.Byte[];
	using Convert=System.Convert;
	using DateTimeOffset=System.DateTimeOffset;
	using Delegate=System.Delegate;
	using Exception=System.Exception;
	using HttpStatusCode=System.Net.HttpStatusCode;
	using NotSupportedException=System.NotSupportedException;
	using OperatingSystem=Runtime.Platform.OperatingSystem;
	using StringComparer=System.StringComparer;
	using Type=System.Type;
	using Uri=System.Uri;
	using UriHostNameType=System.UriHostNameType;
	using Version=System.Version;

	public sealed class LogService : System.IDisposable
	{
		// Limit the maximum amount to buffered data in the log to 64 KiB
		private const Int64 MaxSize = 65535L;
		/// <summary>
		/// Delay handed to Platform.Current.StartTimer for the one-shot flush after the first
		/// buffered line.
		/// </summary>
		private const Int32 StartTimeout = 5000;
		/// <summary>
		/// Controls both the Base64 encoding of header values in AddHeader and the base64 query
		/// flag on log service URLs.
		/// </summary>
		private const Boolean USE_BASE64_HEADER_VALUES = true;

		/// <summary>
		/// Read by LogServiceWriter; while false, no lines reach Write.
		/// </summary>
		public static Boolean RealTimeLoggingEnabled { get; set; }
		public static String Token { get; set; }
		public static Boolean UploadOnCrash { get; set; }

		public static readonly IDictionary<String, String> DefaultCallHomeParameters = new Dictionary<String, String>();
		public static readonly IDictionary<String, String> DefaultLogServiceParameters = new Dictionary<String, String>();
		/// <summary>
		/// Added to every request after the per-call and per-kind parameters.
		/// </summary>
		public static readonly IDictionary<String, String> DefaultParameters = new Dictionary<String, String>();
	
		private readonly Object m_lock = new Object();
		private readonly HttpClient m_HttpClient;
		/// <summary>
		/// Set by the constructor and cleared by Dispose; the static methods dereference it without
		/// a check, so they need a constructed, undisposed instance.
		/// </summary>
		private static LogService? ms_Instance;
		private readonly LogWriter m_Log;
		/// <summary>
		/// m_BufferWriter takes new lines while m_SendWriter holds the block being uploaded;
		/// SendBuffer swaps them.
		/// </summary>
		private StreamWriter m_SendWriter;
		private StreamWriter m_BufferWriter;
		private readonly SemaphoreSlim m_Semaphore = new SemaphoreSlim(0, 1);
		/// <summary>
		/// 1 while a SendBuffer is running, 0 otherwise; set by CompareExchange and cleared under
		/// m_lock.
		/// </summary>
		private Int32 m_sendLock;
		/// <summary>
		/// Pending one-shot flush timer, or null when none is scheduled.
		/// </summary>
		private IDisposable? m_Timer;
		private Boolean m_disposed;


		internal LogService()
		{
			m_Log = NullLogWriter.Instance;
			UploadOnCrash = true;
			m_HttpClient = Platform.Current.Networking.CreateHttpClient();
			m_HttpClient.CacheEnabled = false;
			m_BufferWriter = new StreamWriter(new MemoryStream());
			m_SendWriter = new StreamWriter(new MemoryStream());
			ms_Instance = this;
		}

		public static Task<Result> CallHomeAsync(IEnumerable<KeyValuePair<String, String>>? parameters = default)
		{
			return ms_Instance!.SendCallHomeRequest(parameters);
		}

		public static Task<Result> PrepareAsync()
		{
			return ms_Instance!.SendLogServiceRequest(default, default, default, "prepare", default);
		}

		public static Task<Result> UploadAsync(String userDescription, IEnumerable<KeyValuePair<String, String>>? parameters = default, IProgress<StreamProgress>? progress = default, Boolean sendLogs = true)
		{
			Stream? stream;

			// With sendLogs false the request goes out without a body; a failure to open the log
			// reader becomes a LocalInternalError result instead of an exception.
			if(sendLogs)
			{
				try
				{
					stream = Platform.Current.LogManager.GetLogReader();
				}
				catch(Exception ex)
				{
					return Task.FromResult(new Result(ErrorCode.LocalInternalError, ex.Message));
				}
			}
			else
				stream = null;

			return ms_Instance!.SendLogServiceRequest(stream, parameters, userDescription, "upload", progress);
		}

		internal LogWriter GetLogWriter(LogLevel level, String sourceName)
		{
			Constraints.NotNullOrEmpty(sourceName);
			return new LogServiceWriter(this, level, sourceName);
		}

		internal void Write(String sourceName, DateTimeOffset utc, LogLevel level, String message, Int32 managedThreadId, Exception? ex)
		{
			if(m_disposed)
				return;

			// Formatting happens outside the lock, so only the append and the timer scheduling are
			// serialized.
			String str = FormatString(sourceName, utc, level, message, managedThreadId, ex);

			lock(m_lock)
			{
				m_BufferWriter.WriteLine(str);
				StartTimer();
			}
		}

		private static void AddParameters(HttpRequest request, IEnumerable<KeyValuePair<String, String>>? parameters)
		{
			if(parameters == null)
				return;

			// Each pair becomes a header named X-Welnolin- plus its key; AddHeader drops pairs
			// whose value is null or empty.
			foreach(var pair in parameters)
				AddHeader(request, "X-Welnolin-" + pair.Key, pair.Value);
		}

		private static void AddHeader(HttpRequest request, String name, String? value)
		{
			if(String.IsNullOrEmpty(value))
				return;

			// Colon and space are not allowed in an HTTP header name, so both become '-'.
			name = name
						.EscapeWithSlash()
						.Replace(':', '-')
						.Replace(' ', '-')
						;
			value = value!.EscapeWithSlash();

			#pragma warning disable CS0162
			// The escaped value is Base64-encoded from its UTF-8 bytes, so the header carries only
			// Base64 characters.
			if(USE_BASE64_HEADER_VALUES)
			{
				Byte[] bytes = EncodingUtility.UTF8.GetBytes(value);
				value = Convert.ToBase64String(bytes);
			}
			#pragma warning restore CS0162

			request.Headers.Add(name, value);
		}

		[TODO]
		private String FormatString(String sourceName, DateTimeOffset utc, LogLevel level, String message, Int32 managedThreadId, Exception? ex)
		{
			// Gives the timestamp with milliseconds and offset, the one-letter level, the thread
			// id in brackets and the message; sourceName and ex do not appear in the line.
			return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz")
						+ " "
						+ GetLevel(level)
						+ " ["
						+ managedThreadId
						+ "] "
						+ message;
		}

		/// <summary>
		/// A base address from the configuration's "LogService" section, or the given default.
		/// </summary>
		private static String GetUrl(String name, String defaultUrl)
		{
			return Platform.Current.Configuration.GetSubSection("LogService").TryGetValue(name, out String url) ? url : defaultUrl;
		}

		private static Char GetLevel(LogLevel level)
		{
			// Critical shares 'E' with Error, and Information or any unlisted level falls back to
			// 'I'.
			return level switch
			{
				LogLevel.Verbose => 'V',
				LogLevel.Debug => 'D',
				LogLevel.Warning => 'W',
				LogLevel.Error => 'E',
				LogLevel.Critical => 'E',
				_ => 'I',
			};
		}

		private void OnTimer(Object? state)
		{
			m_Log.Verbose("OnTimer()");
			// Fire-and-forget; SendBuffer itself keeps sends from overlapping.
			SendBuffer().Forget();
		}

		private void PopulateRequest(HttpRequest request, IEnumerable<KeyValuePair<String, String>>? parameters, IEnumerable<KeyValuePair<String, String>>? specificParameters, Boolean useToken, String? userDescription = default)
		{
			var platform = Platform.Current;
			var oss = platform.OperatingSystem;

			request.UserAgent = platform.UserAgent;
			AddHeader(request, "X-Welnolin-guid", platform.DeviceId.ToString());
			AddHeader(request, "X-Welnolin-os", oss.Name + "/" + oss.Version + " (" + oss.Platform + ")");
			AddHeader(request, "X-Welnolin-cpuarch", platform.Information.CPUArch);
			AddHeader(request, "X-Welnolin-cpucores", platform.Information.CPUCoreCount.ToString());

			Int64 ram = platform.Information.TotalPhysicalMemory;
			if(ram > 0)
				AddHeader(request, "X-Welnolin-memory", ram.ToString());

			AddHeader(request, "X-Welnolin-appname", platform.Settings.ApplicationName);
			AddHeader(request, "X-Welnolin-device", platform.Information.DeviceClass);
			AddHeader(request, "X-Welnolin-model", platform.Information.DeviceModel);
			Version? version = platform.Settings.ApplicationVersion;
			if(version != null)
			{
				String ver = version.ToString();
				if(!String.IsNullOrEmpty(platform.Settings.ApplicationVersionSuffix))
					ver += "-" + platform.Settings.ApplicationVersionSuffix;

				AddHeader(request, "X-Welnolin-appver", ver);
			}
			AddHeader(request, "X-Welnolin-app64", platform.Information.Is64BitProcess ? "true" : "false");
			// Parameter headers follow the platform headers, in the order per-call, per-kind, then
			// DefaultParameters.
			AddParameters(request, parameters);
			AddParameters(request, specificParameters);
			AddParameters(request, DefaultParameters);

			// Only log service requests carry the token; call-home passes useToken false.
			if(useToken)
				AddHeader(request, "X-Welnolin-token", Token);

			AddHeader(request, "X-Welnolin-userDescription", userDescription);
			AddHeader(request, "X-Welnolin-cplPlatformMode", platform.Mode.ToString());
			AddHeader(request, "X-Welnolin-language", CultureInfo.CurrentUICulture.Name);
		}

		private async Task SendBuffer()
		{
			m_Log.Verbose("SendBuffer()");

			// One send at a time: a caller arriving during a send returns at once, and the running
			// send's finally block reschedules for lines buffered meanwhile.
			if(Interlocked.CompareExchange(ref m_sendLock, 1, 0) != 0)
				return;

			try
			{
				// Swap the buffers over
				lock(m_lock)
				{
					// The swap is done under m_lock so no Write lands in a writer being switched,
					// and Flush moves the writer's pending characters into the memory stream
					// before it is read. StartTimer may call SendBuffer while already holding
					// m_lock; the lock is simply re-entered, since the method runs synchronously
					// on the same thread up to its first await.
					m_SendWriter = Interlocked.Exchange(ref m_BufferWriter, m_SendWriter);
					m_SendWriter.Flush();
				}
				Stream stream = m_SendWriter.BaseStream;
				// The writer left the stream positioned at its end, so it is rewound to send from
				// the start.
				stream.Seek(0, SeekOrigin.Begin);

				await SendLogServiceRequest(stream, default, default, "write", default);

				// Emptying the stream after the request lets the next swap reuse it as the fresh
				// buffer.
				stream.SetLength(0);
			}
			finally
			{
				// Clearing the timer here lets the next Write schedule a new one; lines buffered
				// during the upload get a new one scheduled here.
				lock(m_lock)
				{
					m_Timer?.Dispose();
					m_Timer = default;
					m_sendLock = 0;
					// Flushing first makes BaseStream.Length include lines still held in the
					// writer.
					m_BufferWriter.Flush();
					if(!m_disposed && m_BufferWriter.BaseStream.Length > 0)
						StartTimer();
				}
			}
		}

		private async Task<Result> SendCallHomeRequest(IEnumerable<KeyValuePair<String, String>>? parameters)
		{
			m_Log.Verbose("CallHome()");
			// The configured CallHomeUrl, or the default, followed by the lower-cased application
			// name.
			String url = GetUrl("CallHomeUrl", "https://services.welnolin.example/callhome/") + Platform.Current.Settings.ApplicationName!.ToLower();
			try
			{
				HttpRequest request = m_HttpClient.CreateRequest("GET", url);
				PopulateRequest(request, parameters, DefaultCallHomeParameters, useToken: false);
				return await SendRequest(request);
			}
			catch(Exception ex)
			{
				Platform.Current.WriteDebug(this, "failed to generate and send HTTP request", ex);
				m_Log.Error("failed to contact: " + url, ex);
				return new Result(ErrorCode.LocalInternalError, ex.Message);
			}
		}

		private async Task<Result> SendLogServiceRequest(Stream? stream, IEnumerable<KeyValuePair<String, String>>? parameters, String? userDescription, String action, IProgress<StreamProgress>? progress)
		{
			m_Log.Verbose("SendLogServiceRequest()");
			// The action name, such as "prepare", "upload" or "write", is appended to the base
			// URL.
			String url = GetUrl("Url", "https://logservice.welnolin.example/") + action;

			Boolean useCompression = true;
#pragma warning disable CS0162
			if(USE_BASE64_HEADER_VALUES)
				url += "?base64";
#pragma warning restore CS0162

			try
			{
				HttpRequest request = m_HttpClient.CreateRequest("POST", url);
				PopulateRequest(request, parameters, DefaultLogServiceParameters, useToken: true, userDescription);

				// Without a stream the POST carries only headers; with progress reporting, the
				// stream length is cast to Int32.
				if(stream != null)
				{
					request.ContentType = "text/vnd.welnolin.log;charset=utf-8";
					request.UseBodyCompression = useCompression;
					if(progress != null)
						request.SetBody(new StreamWithProgress(stream, makeUnclosable: false, (Int32) stream.Length, progress));
					else
						request.SetBody(new NonClosableStream(stream));
				}

				return await SendRequest(request);
			}
			catch(Exception ex)
			{
				Platform.Current.WriteDebug(this, "failed to generate and send HTTP request", ex);
				m_Log.Error("failed to contact: " + url, ex);
				return new Result(ErrorCode.LocalInternalError, ex.Message);
			}
		}

		private async Task<Result> SendRequest(HttpRequest request)
		{
			// A failed send is returned as its own result. A response is disposed after its status
			// is read, and a non-success status becomes a result with the converted code and an
			// "HTTP code text" message.
			Result<HttpResponse> r = await request.SendAsync();
			if(r)
			{
				using HttpResponse response = r.Value!;
				m_Log.Info("HTTP status code: " + response.StatusCode);

				if(response.IsSuccess())
					return Result.Success;

				return new Result(response.StatusCode.ConvertHttpCode(), "HTTP " + response.StatusCode + " " + response.StatusText);
			}
			else
			{
				return r;
			}
		}

		private void StartTimer()
		{
			m_Log.Verbose("StartTimer()");

			// Runs with m_lock held. A buffer at or above MaxSize is sent at once; otherwise a
			// timer starts only if none is pending, so the delay counts from the first unsent line
			// and is not restarted by later ones.
			if(m_BufferWriter.BaseStream.Length >= MaxSize)
			{
				this.SendBuffer().Forget();
			}
			else
			{
				if(m_Timer == null)
					m_Timer = Platform.Current.StartTimer(OnTimer, default, StartTimeout, TimerKind.Once);
			}
		}

		void IDisposable.Dispose()
		{
			m_Log.Verbose("Dispose()");
			lock(m_lock)
			{
				// Setting m_disposed under m_lock makes later Write calls return early and keeps
				// SendBuffer from scheduling another timer.
				m_disposed = true;
				m_Timer?.Dispose();
				m_HttpClient.Dispose();
				// Clearing the instance leaves the static entry points unusable until a new
				// LogService is constructed.
				ms_Instance = default;
			}
		}
	}
}
