/*
 * Supplies the classic Windows desktop implementation of the runtime platform. It picks codecs,
 * timers and synchronization contexts, toggles a console, and answers feature and hardware
 * queries. Through the CommonPlatform hooks it overrides, it builds the log, media, networking,
 * operating-system and security objects. Initialize is the only way in, since the constructor is
 * private; it builds the instance and hands it to Welnolin.Platform.Initialize. Settings live in
 * the registry and credentials go through _CredentialManager, both inside the nested
 * _PlatformConfiguration. CreateNetworking stores the networking object it builds, and the
 * Firewall answer in Supports reads that stored object, so that answer stays false until
 * networking has been created.
 */
using System;
using System.Diagnostics;
using System.IO;
// ReSharper disable RedundantNameQualifier
using System.Net;
// ReSharper restore RedundantNameQualifier
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using Welnolin.IO;
using Welnolin.Log;
using Welnolin.Media;
using Welnolin.Media.Codecs;
using Welnolin.Net;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs.iLBC;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Codecs.Opus;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._IO;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Log;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Media;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Native;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Net;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Security;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Timers;
using Welnolin.Runtime.Platform.Common;
using Welnolin.Security;
using Welnolin.Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
    [TODO("this class needs some cleanup")]
    public sealed class CWDPlatform : CommonPlatform, PlatformInformation {

        #region Fields

        /// <summary>
        /// Registry-backed settings plus credential access; built once in the constructor and
        /// handed out by Configuration.
        /// </summary>
        private readonly _PlatformConfiguration m_Configuration;
        /// <summary>
        /// Cached DeviceClass answer; it stays null, and _OSInfo is asked again on each read, for
        /// as long as _OSInfo.GetDeviceClass returns null.
        /// </summary>
        private string m_deviceClass;
        /// <summary>
        /// Set by CreateNetworking and read only by Supports for the Firewall feature; null until
        /// networking has been created.
        /// </summary>
        private _Networking m_Networking;
        /// <summary>
        /// -1 means not read yet; TotalPhysicalMemory caches any reading of zero or more, while a
        /// negative reading is fetched again on the next call.
        /// </summary>
        private long m_totalPhysicalMemory = -1;

        #endregion

        #region Properties

        protected override string[] CommandLineArguments {
            get { return Environment.GetCommandLineArgs(); }
        }

        public override PlatformConfiguration Configuration {
            get { return this.m_Configuration; }
        }

        protected override bool RegisterDigestAuthenticationModule {
            get { return false; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// The base constructor has already run when _PlatformConfiguration.Create is called, and
        /// Create relies on that because it uses this instance's PlatformLogWriter.
        /// </summary>
        private CWDPlatform(PlatformSettings settings)
            : base(settings) {

            this.m_Configuration = _PlatformConfiguration.Create(this, settings);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Pairs the code that _Utility.Convert maps from the exception with the exception's own
        /// message.
        /// </summary>
        public override Result Convert(Exception ex) {
            return new Result(_Utility.Convert(ex), ex.Message);
        }
        
        /// <summary>
        /// Serialized contexts get a dedicated single-threaded STA context at below-normal
        /// priority, named COMThread when no name is given; every other kind is built by the base
        /// class.
        /// </summary>
        public override SynchronizationContext CreateSynchronizationContext(SynchronizationContextKind kind, string name) {
            if (kind == SynchronizationContextKind.Serialized) {
                return new _SingleThreadedSyncronizationContext(true, name ?? "COMThread", ThreadPriority.BelowNormal, ApartmentState.STA);
            }
            return base.CreateSynchronizationContext(kind, null);
        }

        /// <summary>
        /// _CSCoreMFDecoder.Create gets the first chance and wins whenever it returns true.
        /// Otherwise the upper-cased codec name decides: iLBC, ilbc and ILBC all map to
        /// iLBCDecoder, and any spelling of Opus maps to OpusDecoder. Other names fall to the base
        /// implementation.
        /// </summary>
        public override Decoder GetDecoder(MediaCodec codec) {
            Constraints.NotNull(codec, "codec");

            Decoder _dec;
            if (_CSCoreMFDecoder.Create(this.PlatformLogWriter["Decoder"], codec, out _dec)) {
                return _dec;
            }

            switch (codec.Name.ToUpper()) {
                case "ILBC":
                    return new iLBCDecoder(codec);
                case "OPUS":
                    return new OpusDecoder(codec);
                default:
                    return base.GetDecoder(codec);
            }
        }

        /// <summary>
        /// Follows the same order as GetDecoder: the _CSCoreMFEncoder factory first, then the
        /// built-in iLBC and Opus encoders by case-insensitive name, then the base class. Unlike
        /// the decoder factory, the encoder factory is given no log writer.
        /// </summary>
        public override Encoder GetEncoder(MediaCodec codec) {
            Constraints.NotNull(codec, "codec");

            Encoder _enc;
            if (_CSCoreMFEncoder.Create(codec, out _enc)) {
                return _enc;
            }
            
            switch (codec.Name.ToUpper()) {
                case "ILBC":
                    return new iLBCEncoder(codec);
                case "OPUS":
                    return new OpusEncoder(codec);
                default:
                    return base.GetEncoder(codec);
            }
        }

        /// <summary>
        /// Builds the platform from the settings and passes it to Welnolin.Platform.Initialize;
        /// this is the only path to the private constructor.
        /// </summary>
        public static void Initialize(PlatformSettings settings) {
            Welnolin.Platform.Initialize(new CWDPlatform(settings));
        }

        /// <summary>
        /// Enabling calls AllocConsole and, only when that succeeds, attaches to the console using
        /// this process's own id. The return value reflects AllocConsole alone, since the attach
        /// result is not kept. Disabling returns FreeConsole's outcome. Win32 reports success as
        /// non-zero, hence result != 0.
        /// </summary>
        public override bool SetConsoleState(bool enabled) {

            int result = 0;

            if (enabled) {
                if ((result = Win32SDK.AllocConsole()) != 0) {
                    using (Process p = Process.GetCurrentProcess()) {
                        Win32SDK.AttachConsole(p.Id);
                    }
                }
            }
            else {
                result = Win32SDK.FreeConsole();
            }

            return result != 0;
        }

        public override IDisposable StartTimer(SendOrPostCallback callback, object state, int timeoutMilliseconds, TimerKind kind) {

            Constraints.NotNull(callback, "callback");
            Constraints.PositiveInteger(timeoutMilliseconds, "timeoutMilliseconds");

            // The message is formatted only when debug logging is on, so the usual path skips the
            // string work.
            LogWriter log = this.PlatformLogWriter;
            if (log.IsDebugEnabled) {
                log.Debug(string.Format("StartTimer({0}, {1}, {2}, {3})", callback, state, timeoutMilliseconds, kind));
            }

            // Accurate timers go to MMTimer, whose callback ignores its own argument and passes
            // the caller's state instead; the uint cast comes after the PositiveInteger check.
            // Every other kind is left to the base class.
            if (kind == TimerKind.Accurate) {
                return new MMTimer(o => { callback(state); }, (uint)timeoutMilliseconds, false);
            }

            return base.StartTimer(callback, state, timeoutMilliseconds, kind);
        }

        /// <summary>
        /// AEC, HotKeys, Wave and X509Native are always reported as supported. The two Windows
        /// version features compare the running OS through CheckOSVersion, and unlisted features go
        /// to the base class.
        /// </summary>
        public override bool Supports(PlatformFeature feature) {
            switch (feature) {
                case PlatformFeature.AEC:
                    return true;
                case PlatformFeature.Firewall: {
                    // Both the ?. and the as yield null here, and so false, when networking has
                    // not been created yet or when its firewall is of another type.
                    _FirewallManager _fwm = this.m_Networking?.Firewall as _FirewallManager;
                    return _fwm != null && _fwm.Supported;
                }
                case PlatformFeature.HotKeys:
                    return true;
                case PlatformFeature.Wave:
                    return true;
                case PlatformFeature.WindowsXP:
                    return this.CheckOSVersion(_WindowsVersion.WindowsXP);
                case PlatformFeature.WindowsVista:
                    return this.CheckOSVersion(_WindowsVersion.WindowsVista);
                case PlatformFeature.X509Native:
                    return true;
                default:
                    return base.Supports(feature);
            }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// True only on NT-family Windows whose version is at least the given one; for example,
        /// version 6.1 passes a check against 6.0, and any non-NT platform fails whatever its
        /// number.
        /// </summary>
        internal bool CheckOSVersion(Version version) {
            return (Environment.OSVersion.Platform == PlatformID.Win32NT) && (Environment.OSVersion.Version >= version);
        }

        internal override LogManager CreateLogManager() {
            return new _LogManager(this.Settings);
        }

        internal override MediaManager CreateMediaManager(RuntimeObjectArgs args) {
            LogWriter log = args.Log;
            // The media manager gets its own serialized synchronization context wrapped in _Args,
            // and both log under the MediaManager category.
            return new _MediaManager(log["MediaManager"], new _Args(new Common._Threading._SerializedSyncronizationContext(log["MediaManager"]["SyncronizationContext"])));
        }

        internal override Networking CreateNetworking(RuntimeObjectArgs args) {
            // The assignment keeps the instance for Supports(PlatformFeature.Firewall) as well as
            // returning it.
            return this.m_Networking = new _Networking(args["Networking"]);
        }

        internal override OperatingSystem CreateOperatingSystem(RuntimeObjectArgs args) {
            return new _OperatingSystem(args["OS"], this);
        }

        internal override PlatformInformation CreatePlatformInformation(RuntimeObjectArgs args) {
            // This class implements PlatformInformation itself through the explicit members below,
            // so no separate object is built.
            return this;
        }

        internal override SecurityContext CreateSecurityContext(RuntimeObjectArgs args) {
            return new _SecurityContext(args["Security"]);
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// _OSInfo is preloaded before the base step runs, and QoS is set up after it. Terminal
        /// mode and virtualization host are logged and added to LogService.DefaultParameters, under
        /// terminalMode and virtHost, only when they are non-empty.
        /// </summary>
        protected override void PostConfigure() {

            _OSInfo.PreLoad(this.PlatformLogWriter);

            base.PostConfigure();

            LogWriter log = this.PlatformLogWriter;

            _QoSHandler.Initialize(log["QoS"]);

            string terminalMode = _OSInfo.GetTerminalMode();
            if (!string.IsNullOrEmpty(terminalMode)) {
                log.Info("terminal mode: " + terminalMode);
                LogService.DefaultParameters["terminalMode"] = terminalMode;
            }

            string virtHost = _OSInfo.GetVirtualizationHost();
            if (!string.IsNullOrEmpty(virtHost)) {
                log.Info("virtualization host: " + virtHost);
                LogService.DefaultParameters["virtHost"] = virtHost;
            }
        }

        /// <summary>
        /// After the base details, reads Version and Release from the .NET Framework 4 setup key
        /// under HKLM and logs each value that is present, then logs the FIPS state. Any exception
        /// inside the try, including one from a missing key, is logged at Info and not rethrown.
        /// </summary>
        protected override void WritePlatformSpecificInformation(LogWriter log) {

            base.WritePlatformSpecificInformation(log);

            try {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", false)) {
                    object o;
                    if ((o = key.GetValue("Version")) != null) {
                        log.Info(string.Format("  .NET Framework version: {0}", o));
                    }
                    if ((o = key.GetValue("Release")) != null) {
                        log.Info(string.Format("  .NET Framework release: {0}", o));
                    }
                }
                log.Info(string.Format("  FIPS Enabled: {0}", _Utility.IsFIPSEnabled()));
            }
            catch (Exception x) {
                log.Info("unable to read .NET framework information: " + x.Message);
            }
        }
        #endregion

        #region Explicit Interface

        string PlatformInformation.CPUArch {
            // Falls back to the PROCESSOR_ARCHITECTURE environment variable when _OSInfo returns
            // null.
            get { return _OSInfo.GetCPUArch() ?? Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"); }
        }

        int PlatformInformation.CPUCoreCount {
            get { return Environment.ProcessorCount; }
        }

        string PlatformInformation.DeviceClass {
            get { return this.m_deviceClass ?? (this.m_deviceClass = _OSInfo.GetDeviceClass()); }
        }

        string PlatformInformation.DeviceModel {
            get { return "Unknown"; }
        }

        bool PlatformInformation.Is64BitProcess {
            get { return Environment.Is64BitProcess; }
        }

        string PlatformInformation.LogPath {
            get { return Common._Log._LogManager.LogPath; }
        }

        long PlatformInformation.TotalPhysicalMemory {
            get {
                if (this.m_totalPhysicalMemory >= 0) {
                    return this.m_totalPhysicalMemory;
                }
                return this.m_totalPhysicalMemory = _OSInfo.GetTotalPhysicalMemory();
            }
        }

        #endregion

        #region Nested Types

        /// <summary>
        /// Configuration over a RegistryConfigurationStorage, with credentials written and read
        /// through _CredentialManager; the owning platform is kept only for its log writer.
        /// </summary>
        private sealed class _PlatformConfiguration : PlatformConfigurationWrapper {

            private readonly CWDPlatform m_Platform;

            #region Events

            /// <summary>
            /// Raised by SetCredentials, on the calling thread, only after a successful write.
            /// </summary>
            public override event EventHandler<CredentialsChangedEventArgs> CredentialsChanged;

            #endregion

            #region Constructors
            
            public _PlatformConfiguration(CWDPlatform platform, ConfigurationStorage storage)
                : base(storage) {

                this.m_Platform = platform;
            }

            #endregion

            #region Methods

            public static _PlatformConfiguration Create(CWDPlatform platform, PlatformSettings settings) {

                // Settings live under HKLM- or HKCU-relative SOFTWARE\Welnolin\<ApplicationName>,
                // one key per application.
                string KEY_ROOT = @"SOFTWARE\Welnolin\" + settings.ApplicationName;

                // The storage logs under the platform's Configuration category.
                var storage = new RegistryConfigurationStorage(platform.PlatformLogWriter["Configuration"], KEY_ROOT);
                var d = new _PlatformConfiguration(platform, storage);

                return d;
            }

            /// <summary>
            /// The credentials are cast to NetworkCredential, so any other ICredentials type throws
            /// InvalidCastException before anything is written. CredentialsChanged fires only when
            /// WriteCredentials reports success.
            /// </summary>
            public override void SetCredentials(string key, ICredentials credentials) {

                Constraints.NotNullOrEmpty(key, "key");
                Constraints.NotNull(credentials, "credentials");

                if (_CredentialManager.WriteCredentials(this.m_Platform.PlatformLogWriter, key, (NetworkCredential)credentials)) {

                    // Copying the handler to a local first stops a concurrent unsubscribe from
                    // nulling it between the check and the call.
                    EventHandler<CredentialsChangedEventArgs> credentialsChanged = this.CredentialsChanged;
                    if (credentialsChanged != null) {
                        credentialsChanged(this, new CredentialsChangedEventArgs(key, credentials));
                    }
                }
            }

            /// <summary>
            /// The out value is whatever ReadCredentials returns, and a null result makes the
            /// method return false.
            /// </summary>
            public override bool TryGetCredentials(string key, out ICredentials credentials) {
                Constraints.NotNullOrEmpty(key, "key");

                var d = credentials = _CredentialManager.ReadCredentials(this.m_Platform.PlatformLogWriter, key);

                return d != null;
            }

            #endregion


        }

        #endregion

    }
}
