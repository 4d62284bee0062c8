/*
 * Provides the abstract per-platform runtime: a subclass registers one instance through
 * Initialize, after which Current returns it until Dispose clears it. Configure is meant to run
 * once after registration; it picks the mode, builds the table of log writers from the settings,
 * runs the single-instance check and the subclass hooks PreConfigure and PostConfigure, and caches
 * its result. Dispose releases the log writers, the single-instance broker and the LogManager. The
 * class also supplies defaults for configuration, device id, user agent, codec lookup and
 * factories, and a nested wrapper that forwards configuration storage calls to an inner store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Diagnostics;
using Welnolin.IO;
using Welnolin.Log;
using Welnolin.Media;
using Welnolin.Media.Codecs;
using Welnolin.Runtime.Platform;
using Welnolin.Security;
using Welnolin.Threading;
using Welnolin.Web;
using System.Threading;
using System.IO;

namespace Welnolin {
	public abstract class Platform : IDisposable {
		#region protected abstract class PlatformConfigurationWrapper ...

		/// <summary>
		/// Forwards every storage and section operation to the wrapped store, leaving subclasses to
		/// supply only credential handling; Dispose disposes that inner store, so the wrapper owns
		/// it.
		/// </summary>
		protected abstract class PlatformConfigurationWrapper : PlatformConfiguration, ConfigurationStorage, ConfigurationStorageSection, IDisposable {
			private ConfigurationStorage m_Storage;
			#region abstract ...

			#region event CredentialsChanged
			public abstract event EventHandler<CredentialsChangedEventArgs> CredentialsChanged;
			#endregion

			public abstract void SetCredentials(string key, ICredentials credentials);
			public abstract bool TryGetCredentials(string key, out ICredentials credentials);

			#endregion

			#region property ...

			public bool CanWriteToStream {
				get { return m_Storage.CanWriteToStream; }
			}

			public int Count {
				get { return m_Storage.Count; }
			}

			public bool HasBeenModified {
				get { return m_Storage.HasBeenModified; }
			}
			#endregion

			#region constructor ...

			/// <summary>
			/// Set and TryGetValue cast the stored object to ConfigurationStorageSection, so the
			/// storage passed here must also implement that interface or those calls throw
			/// InvalidCastException.
			/// </summary>
			protected PlatformConfigurationWrapper(ConfigurationStorage storage) {
				Constraints.NotNull(storage, "storage");

				m_Storage = storage;
			}
			#endregion

			#region method ...

			#region implementations ...

			public bool Contains(string key) {
				return m_Storage.Contains(key);
			}

			public virtual void Dispose() {
				m_Storage.Dispose();
			}

			public ConfigurationStorageSection GetSubSection(string name) {
				return m_Storage.GetSubSection(name);
			}

			public Task<bool> ReadAsync(Stream stream) {
				return m_Storage.ReadAsync(stream);
			}

			public bool Reload() {
				return m_Storage.Reload();
			}

			public bool Remove(string key) {
				return m_Storage.Remove(key);
			}

			public bool RemoveSubSection(string name) {
				return m_Storage.RemoveSubSection(name);
			}

			public void Set<T>(string key, T value) {
				((ConfigurationStorageSection) m_Storage).Set(key, value);
			}

			public bool TryGetValue<T>(string key, out T value) {
				return ((ConfigurationStorageSection) m_Storage).TryGetValue(key, out value);
			}

			public Task<bool> WriteAsync() {
				return m_Storage.WriteAsync();
			}

			public Task<bool> WriteAsync(Stream stream) {
				return m_Storage.WriteAsync(stream);
			}

			#endregion
			#endregion
		}

		#endregion

		private const string PlatformSourceName = "Platform";

		#region fields ...

		private CultureInfo m_Culture;
		private bool m_disposed;
		private static Platform ms_Instance;
		private PlatformConfigurationMode m_mode;
		private bool m_platformLogEnabled;
		private readonly PlatformSettings m_Settings;
		private SingleInstanceBroker m_SingleInstanceBroker;
		private string m_userAgent;
		private static Boolean ms_wasInitialized;

		#region private ...

		/// <summary>
		/// Minus one marks "not yet configured"; Configure compares against it to decide whether to
		/// run or return the cached result.
		/// </summary>
		private PlatformConfigureResult m_configureResult = (PlatformConfigureResult) (-1);
		private readonly Object m_disposeLock = new Object();
		/// <summary>
		/// Keys are lower-cased source names, filled only by Configure, which makes GetLogWriter
		/// lookups case-insensitive.
		/// </summary>
		private readonly IDictionary<string, LogWriter> m_LogWriters = new Dictionary<string, LogWriter>();
		/// <summary>
		/// Starts as the null writer so calls through PlatformLogWriter before Configure, or after
		/// a failed one, have a writer to call.
		/// </summary>
		private LogWriter m_PlatformLogWriter = NullLogWriter;
		#endregion

		#endregion

		#region property ...

		#region abstract ...

		#region protected

		protected abstract string[] CommandLineArguments { get; }
		#endregion

		#region public
		public abstract PlatformInformation Information { get; }
		#endregion

		#region internal ...

		internal abstract LogManager LogManager { get; }
		#endregion
		#endregion

		#region protected virtual ...

		protected virtual Boolean CanHaveMultipleInstances {
			get { return true; }
		}

		#endregion

		#region public abstract ...

		public abstract MediaManager Media { get; }

		public abstract Networking Networking { get; }

		public abstract Welnolin.Runtime.Platform.OperatingSystem OperatingSystem { get; }

		public abstract SecurityContext Security { get; }

		#endregion

		#region public virtual ...

		public CultureInfo Culture {
			// An explicitly set culture wins; setting it back to null falls back to the current UI
			// culture, then the current culture, then the invariant culture.
			get { return m_Culture ?? (CultureInfo.CurrentUICulture ?? CultureInfo.CurrentCulture ?? CultureInfo.InvariantCulture); }
			set { m_Culture = value; }
		}

		public virtual PlatformConfiguration Configuration {
			get { return NullConfigurationStore.Instance; }
		}

		public virtual Guid DeviceId {
			// Reads "DeviceId" from the "Internal" subsection; on first use a new Guid is stored
			// and the configuration is written synchronously by blocking on WriteAsync, so later
			// reads return the same id.
			get {
				Guid result;
				var section = InternalConfiguration;
				if(!section.TryGetValue("DeviceId", out result)) {
					section.Set("DeviceId", result = Guid.NewGuid());
					((ConfigurationStorage) Configuration).WriteAsync().GetAwaiter().GetResult();
				}
				return result;
			}
		}
		#endregion

		#region public final ...
		public static Platform Current {
			// A null instance after Initialize has run means Dispose has cleared it, so
			// PlatformUninitializedException is thrown; if Initialize never ran,
			// PlatformNotInitializedException is thrown instead.
			get {
				var platform = ms_Instance;
				if(platform == null)
					throw ms_wasInitialized
						? new PlatformUninitializedException()
						: new PlatformNotInitializedException();
				if(platform.m_disposed)
					throw new PlatformUninitializedException();
				return platform;
			}
		}

		public static Boolean HasBeenInitialized {
			get {
				// True only while an instance is registered and its Configure returned Start;
				// Exit, UnhandledException or an unconfigured instance all give false.
				var platform = ms_Instance;
				return platform != null && platform.m_configureResult == PlatformConfigureResult.Start;
			}
		}

		internal ConfigurationStorageSection InternalConfiguration {
			get { return Configuration.GetSubSection("Internal"); }
		}

		public virtual Boolean IsUIThread {
			get { return false; }
		}

		public PlatformConfigurationMode Mode {
			get { return m_mode; }
		}

		public static LogWriter NullLogWriter {
			get { return Welnolin.Log.NullLogWriter.Instance; }
		}

		[TODO("store in local field")]
		internal LogWriter PlatformLogWriter {
			get { return m_PlatformLogWriter; }
		}

		public PlatformSettings Settings {
			get { return m_Settings; }
		}

		/// <summary>
		/// Built once and cached, so later settings changes are not reflected. For example, name
		/// "Phone", version 2.1 and suffix "beta" give "WelnolinPhone/2.1 (PCL; beta)". Without a
		/// suffix it is "WelnolinPhone/2.1 (PCL)".
		/// </summary>
		public String UserAgent {
			// Only the first call logs the value, and only when verbose logging is enabled on the
			// platform writer.
			get {
				if(m_userAgent == null) {
					var s = "Welnolin" + m_Settings.ApplicationName + "/"
						+ m_Settings.ApplicationVersion + " (PCL";
					var sfx = m_Settings.ApplicationVersionSuffix;
					if(!String.IsNullOrEmpty(sfx))
						s += "; " + sfx;
					m_userAgent = s + ")";

					var w = PlatformLogWriter;
					if(w.IsVerboseEnabled)
						// ReSharper disable once LocalizableElement
						w.Verbose("UserAgent: " + m_userAgent);


				}
				return m_userAgent;
			}
		}
		#endregion
		#endregion

		protected Platform(PlatformSettings settings) {
			Constraints.NotNull(settings, "settings");

			m_Settings = settings;
		}

		#region dtor ...

		/// <summary>
		/// The finalizer runs only the subclass Dispose(false); the broker, log writers and
		/// LogManager are released only through the public Dispose.
		/// </summary>
		~Platform() {
			Dispose(false);
		}
		#endregion

		#region method ...

		#region abstract

		/// <summary>
		/// The stream's own buffer, without copying; it may be longer than the stream.
		/// </summary>
		public abstract byte[] GetBuffer(System.IO.MemoryStream stream);

		public abstract Welnolin.Reflection.TypeInfo GetTypeInfo(Type type);

		public abstract IReadOnlyList<Type> GetTypes(Predicate<Type> predicate, Assembly assembly);

		public abstract Version GetVersion(Type type);

		public abstract int QueueUserThreadPool(SendOrPostCallback callback, object state);

		public abstract IDisposable StartTimer(SendOrPostCallback callback, object state, int timeoutMilliseconds, TimerKind kind = TimerKind.Once);

		public abstract bool Supports(PlatformFeature feature);

		protected abstract void Dispose(bool disposing);

		protected abstract void PostConfigure();

		#endregion

		#region sealed ...

		/// <summary>
		/// Runs once per instance: any later call, including after a failure, returns the cached
		/// result without reconfiguring. Exceptions are caught and reported as UnhandledException
		/// with a LocalInternalError result carrying the exception type and message.
		/// </summary>
		public Result<PlatformConfigureResult> Configure(Boolean enablePlatformLog = true) {
			if(m_configureResult != (PlatformConfigureResult) (-1))
				return new Result<PlatformConfigureResult>(m_configureResult);

			try {
				m_platformLogEnabled = enablePlatformLog;

				m_mode = GetMode();
				PreConfigure();

				var settingsApplication = m_Settings.Application;

				#region Read & initialize log writers ...

				// With no source names configured, no writer is registered, so the GetLogWriter
				// call for "Platform" below throws and Configure reports UnhandledException.
				var logNames = m_Settings.LogSourceNames;
				if(logNames != null && logNames.Length > 0) {
					var containsPlatform = false;

					var list = new List<string>(logNames.Length + 1);

					for(int i = 0, n = logNames.Length; i < n; i++) {
						var name = logNames[i];
						if(!String.IsNullOrEmpty(name)) {
							// The check for an existing "Platform" entry ignores case and happens
							// only when the platform log is enabled.
							if(enablePlatformLog && !containsPlatform && PlatformSourceName.Equals(name, StringComparison.OrdinalIgnoreCase))
								containsPlatform = true;
							list.Add(name.ToLower());
						}
					}
					list.Clear();
					// The list is rebuilt from the non-empty names in their original case;
					// lower-casing happens when writers are stored.
					list.AddRange(Array.FindAll(logNames, p => !String.IsNullOrEmpty(p)));

					// For example, names { "Sip", "" } with the platform log enabled become {
					// "Sip", "Platform", "Warning", "Error" }.
					if(enablePlatformLog && !containsPlatform)
						list.Add(PlatformSourceName);

					// "Warning" and "Error" sources are added unless already present in any
					// casing.
					if(list.FindIndex(p => p.Equals("warning", StringComparison.OrdinalIgnoreCase)) < 0)
						list.Add("Warning");
					if(list.FindIndex(p => p.Equals("error", StringComparison.OrdinalIgnoreCase)) < 0)
						list.Add("Error");

					var logProvider = (LogProvider) null;
					// A LogProvider from the application settings replaces the LogManager; only
					// the LogManager path calls Initialize with the settings.
					if(m_Settings.Application != null)
						logProvider = m_Settings.Application.LogProvider;
					if(logProvider == null) {
						var logManager = LogManager;
						logManager.Initialize(Settings);

						// For each name the application's own writer takes precedence over the
						// manager's; names with no writer are skipped, and a second name that
						// differs only in case makes Dictionary.Add throw, which ends in
						// UnhandledException.
						for(int i = 0, n = list.Count; i < n; i++) {
							var name = list[i];
							LogWriter writer = null;
							if(settingsApplication != null)
								writer = settingsApplication.GetLogWriter(name);
							if(writer == null)
								writer = logManager.GetLogWriter(name);
							if(writer != null)
								m_LogWriters.Add(name.ToLower(), writer);
						}
					} else {
						for(int i = 0, n = list.Count; i < n; i++) {
							var name = list[i];
							LogWriter writer = null;
							if(settingsApplication != null)
								writer = settingsApplication.GetLogWriter(name);
							if(writer == null)
								writer = logProvider.GetLogWriter(name);
							if(writer != null)
								m_LogWriters.Add(name.ToLower(), writer);
						}
					}
				}
				#endregion

				// Stores the "Platform" writer for later use; this throws when that source was not
				// registered, for example when the platform log is disabled and the names lack
				// "Platform".
				var platformLogWriter = (m_PlatformLogWriter = GetLogWriter(PlatformSourceName))["Configure"];
				platformLogWriter.Level = LogLevel.Verbose;

				// Without the single-instance check below, this instance starts.
				m_configureResult = PlatformConfigureResult.Start;
				// When the subclass reports that multiple instances can exist and the application
				// does not allow them, the broker decides from the command line: Master keeps
				// Start, any other mode gives Exit.
				if(CanHaveMultipleInstances) {
					if(settingsApplication == null || !settingsApplication.AllowMultipleInstances) {
						m_SingleInstanceBroker = new SingleInstanceBroker(PlatformLogWriter["SingleInstanceBroker"], this);
						var mode = m_SingleInstanceBroker.DetectMode(CommandLineArguments);
						if(mode == SingleInstanceBroker.Mode.Master)
							m_configureResult = PlatformConfigureResult.Start;
						else
							m_configureResult = PlatformConfigureResult.Exit;
					}
				}

				// The subclass hook runs before the LogManager's own PostConfigure, and the
				// information dump follows both.
				PostConfigure();
				LogManager.PostConfigure();

				WriteInformation(platformLogWriter);

				platformLogWriter.Info("---------------- Configure complete");

				return new Result<PlatformConfigureResult>(m_configureResult);
			} catch(Exception ex) {
				m_configureResult = PlatformConfigureResult.UnhandledException;

				var description = "[" + ex.GetType().Name + "] " + ex.Message;
				WriteDebug(this, "Unhandled exception when attempting to start Welnolin application: "
					+ description, ex, nameof(Configure));

				return new Result<PlatformConfigureResult>(new Result(ErrorCode.LocalInternalError, description),
					PlatformConfigureResult.UnhandledException);
			} finally {
				// Runs on success and failure alike; before Configure assigns a result, the cast
				// sentinel value is what gets printed.
				WriteDebug(this, "PlatformConfigureResult: " + m_configureResult.ToString(),
					null, nameof(Configure));

				if(m_PlatformLogWriter.IsDebugEnabled)
					m_PlatformLogWriter.Debug("PlatformConfigureResult: " + m_configureResult.ToString());
			}
		}

		public virtual Result Convert(Exception ex) {
			// ReSharper disable once LocalizableElement
			return new Result(ErrorCode.LocalInternalError, ex.Message);
		}

		[TODO("move to networking")]
		public virtual WebReader CreateWebReader(WebReaderFlag flags = WebReaderFlag.None) {
			return new DefaultWebReader(PlatformLogWriter["WebReader"], flags);
		}

		public virtual SerializedAsyncQueue<T> CreateSerializedAsyncQueue<T>() {
			return new DefaultSerializedAsyncQueue<T>(NullLogWriter);
		}

		public virtual SynchronizationContext CreateSynchronizationContext(SynchronizationContextKind kind, String name = null) {
			return new SynchronizationContext();
		}

		/// <summary>
		/// The verbose entry is written before the lock, so repeated calls still log even though
		/// only the first one disposes.
		/// </summary>
		public void Dispose() {
			PlatformLogWriter.Verbose("Dispose()");

			lock(m_disposeLock) {
				if(m_disposed)
					return;

				// The broker is released first; the using block then disposes the LogManager after
				// the subclass Dispose(true) and every log writer implementing IDisposable.
				if(m_SingleInstanceBroker != null) {
					m_SingleInstanceBroker.Dispose();
					m_SingleInstanceBroker = null;
				}

				using(LogManager) {
					Dispose(true);

					foreach(var logWriter in m_LogWriters) {
						var disposable = logWriter.Value as IDisposable;
						if(disposable != null)
							disposable.Dispose();
					}
				}

				// Clearing the static instance makes Current throw PlatformUninitializedException
				// from now on.
				m_disposed = true;
				ms_Instance = null;

				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Matching upper-cases the codec name, so "pcmu" and "PCMU" select the same decoder;
		/// unknown names return the shared NullCodec.Instance rather than throwing.
		/// </summary>
		public virtual Welnolin.Media.Codecs.Decoder GetDecoder(MediaCodec codec) {
			Constraints.NotNull(codec, "codec");

			switch(codec.Name.ToUpper()) {
			case "G722":
				return new Welnolin.Media.Codecs.G722.G722Decoder();
			case "L16":
				// The L8, L16 and L32 cases differ only in the bit depth passed to
				// PCMCodec.Create, and the same LPCMCodec type serves as decoder and encoder.
				return new LPCMCodec(PCMCodec.Create(codec, 16));
			case "L32":
				return new LPCMCodec(PCMCodec.Create(codec, 32));
			case "L8":
				return new LPCMCodec(PCMCodec.Create(codec, 8));
			case "PCMA":
				return new Welnolin.Media.Codecs.G711.G711aDecoder(codec.SampleRate, codec.AudioChannels);
			case "PCMU":
				return new Welnolin.Media.Codecs.G711.G711uDecoder(codec.SampleRate, codec.AudioChannels);
			case "G726-16":
				return new Welnolin.Media.Codecs.G726.G726_16();
			case "G726-24":
				return new Welnolin.Media.Codecs.G726.G726_24();
			case "G726-32":
				return new Welnolin.Media.Codecs.G726.G726_32();
			case "G726-40":
				return new Welnolin.Media.Codecs.G726.G726_40();
			default:
				return NullCodec.Instance;
			}
		}

		/// <summary>
		/// Same name table as GetDecoder, returning the encoder side; the LPCM, G726 and null cases
		/// reuse the same classes in both methods.
		/// </summary>
		public virtual Welnolin.Media.Codecs.Encoder GetEncoder(MediaCodec codec) {
			Constraints.NotNull(codec, "codec");

			switch(codec.Name.ToUpper()) {
			case "G722":
				return new Welnolin.Media.Codecs.G722.G722Encoder();
			case "L16":
				return new LPCMCodec(PCMCodec.Create(codec, 16));
			case "L32":
				return new LPCMCodec(PCMCodec.Create(codec, 32));
			case "L8":
				return new LPCMCodec(PCMCodec.Create(codec, 8));
			case "PCMA":
				return new Welnolin.Media.Codecs.G711.G711aEncoder(codec.SampleRate, codec.AudioChannels);
			case "PCMU":
				return new Welnolin.Media.Codecs.G711.G711uEncoder(codec.SampleRate, codec.AudioChannels);
			case "G726-16":
				return new Welnolin.Media.Codecs.G726.G726_16();
			case "G726-24":
				return new Welnolin.Media.Codecs.G726.G726_24();
			case "G726-32":
				return new Welnolin.Media.Codecs.G726.G726_32();
			case "G726-40":
				return new Welnolin.Media.Codecs.G726.G726_40();
			default:
				return NullCodec.Instance;
			}
		}

		/// <summary>
		/// Lookup is case-insensitive but covers only sources registered by Configure; before
		/// Configure, or for a source without a writer, it throws InvalidOperationException.
		/// </summary>
		public LogWriter GetLogWriter(String sourceName) {
			Constraints.NotNullOrEmpty(sourceName, "sourceName");

			LogWriter writer;
			if(!m_LogWriters.TryGetValue(sourceName.ToLower(), out writer))
				throw new InvalidOperationException("unknown log source: " + sourceName);

			return writer;
		}

		[Obsolete("use 'Media' property instead")]
		public MediaDevice GetMediaDevice(String deviceId) {
			return Media.GetMediaDevice(deviceId);
		}

		[Obsolete("use 'Media' property instead")]
		public IReadOnlyList<MediaDevice> GetMediaDevices(Boolean refresh = false) {
			return Media.GetMediaDevices();
		}

		[Obsolete("use 'Media' property instead")]
		public MediaDevice GetNullMediaDevice(MediaDeviceKind kind) {
			return Media.GetNullMediaDevice(kind);
		}

		public virtual Boolean SetConsoleState(Boolean enabled) {
			return false;
		}

		[Localizable(false)]
		internal void WriteDebug(Object caller, string message, Exception ex = null,
			[CallerMemberName] string memberName = null) {
			// ReSharper disable once ConditionIsAlwaysTrueOrFalse
			if(Mode == PlatformConfigurationMode.Release)
				return;

			// The caller may be a Type itself, for static callers, or an instance whose runtime
			// type is used; for example caller typeof(Welnolin.Platform) and member "Configure"
			// give the prefix "Welnolin.Platform.Configure: ".
			if(caller != null) {
				Type type;
				if((type = caller as Type) == null)
					type = caller.GetType();

				message = type.FullName + "." + memberName + ": " + message;
			}

			if(ex != null)
				message = message + " => " + ex.ToString();
		}

		/// <summary>
		/// An attached debugger gives Development, otherwise a non-empty version suffix such as
		/// "beta" gives PreRelease, otherwise Release.
		/// </summary>
		protected virtual PlatformConfigurationMode GetMode() {
			if(Debugger.IsAttached)
				return PlatformConfigurationMode.Development;

			if(!String.IsNullOrEmpty(Settings.ApplicationVersionSuffix))
				return PlatformConfigurationMode.PreRelease;

			return PlatformConfigurationMode.Release;
		}

		/// <summary>
		/// Registers the instance returned by Current and records that registration happened, which
		/// later lets Current distinguish a disposed platform from one never set up; it does not
		/// configure the platform.
		/// </summary>
		protected static void Initialize(Platform platform) {
			Constraints.NotNull(platform, "platform");

			ms_Instance = platform;
			ms_wasInitialized = true;
		}

		protected virtual void PreConfigure() {
		}

		protected virtual void WritePlatformSpecificInformation(LogWriter log) {
		}
		#endregion
		#endregion

		private void WriteInformation(LogWriter log) {
			var info = Information;
			var operatingSystem = OperatingSystem;
			// ReSharper disable LocalizableElement
			log.Info(string.Format("Platform mode: {0}", Mode));
			// Property names are cut after their last dot, so an explicit interface implementation
			// such as "Ns.IInfo.Model" is logged as "Model".
			foreach(var p in IntrospectionExtensions.GetTypeInfo(typeof(PlatformInformation)).DeclaredProperties) {
				var name = p.Name;
				var index = name.LastIndexOf('.');
				name = name.Substring(index + 1);

				log.Info(string.Format("  Information.{0}: {1}", name, p.GetValue(info)));
			}
			foreach(var p in IntrospectionExtensions.GetTypeInfo(typeof(Welnolin.Runtime.Platform.OperatingSystem)).DeclaredProperties) {
				var name = p.Name;
				var index = name.LastIndexOf('.');
				name = name.Substring(index + 1);

				// The "Events" property is skipped when dumping operating system values.
				if(name == "Events")
					continue;

				log.Info(string.Format("  OperatingSystem.{0}: {1}", name, p.GetValue(operatingSystem)));
			}

			var settings = m_Settings;
			log.Info("  ApplicationName:          " + settings.ApplicationName);
			log.Info(string.Format("  ApplicationVersion:       {0}", settings.ApplicationVersion));
			log.Info("  ApplicationVersionSuffix: " + settings.ApplicationVersionSuffix);

			var values = (PlatformFeature[]) Enum.GetValues(typeof(PlatformFeature));

			// Lists only the features that Supports accepts, comma-separated in enum order; for
			// example values A, B and C with only A and C supported log "A, C".
			var sb = new StringBuilder();
			for(int i = 0, n = values.Length; i < n; i++) {
				var value = values[i];
				if(Supports(value)) {
					if(sb.Length > 0)
						sb.Append(", ");
					sb.Append(value.ToString());
				}
			}
			log.Info(string.Format("  Platform features: {0}", sb));
			// ReSharper restore LocalizableElement

			WritePlatformSpecificInformation(log);
		}
	}
}
