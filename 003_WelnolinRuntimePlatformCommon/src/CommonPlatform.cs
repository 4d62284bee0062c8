/*
 * Provides the shared base for CLR platform implementations. The constructor builds the log
 * manager, adjusts the WebRequest authentication modules and hooks handlers that log unhandled and
 * unobserved task exceptions. PostConfigure then creates the networking, operating system, media,
 * information and security components through factory methods that subclasses supply or override,
 * and Dispose releases them. GetMode picks the configuration mode from internal configuration, the
 * application settings, the base class and the command line. PostConfigure uses that mode to
 * install a certificate check and a log parameter. Thread pool work, timers, reflection and
 * version lookups are thin wrappers over the framework that add logging.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Welnolin.Log;
using Welnolin.Net;
using Welnolin.Runtime.Platform.Common._Web._Http;
using Welnolin.Reflection;
using System.Threading.Tasks;
using Socket = System.Net.Sockets.Socket;
using TypeInfo = Welnolin.Reflection.TypeInfo;

namespace Welnolin.Runtime.Platform.Common
{
    public abstract class CommonPlatform : Welnolin.Platform
    {
        private readonly LogManager m_LogManager;
        /// <summary>
        /// Set by PostConfigure and null until then, so the matching properties return null before
        /// configuration has run.
        /// </summary>
        private Media.MediaManager m_MediaManager;
        /// <summary>
        /// Created lazily by the Networking getter or by PostConfigure, whichever runs first; the
        /// other one reuses it.
        /// </summary>
        private Networking m_Networking;
        private OperatingSystem m_OperatingSystem;
        private PlatformInformation m_PlatformInformation;
        private Security.SecurityContext m_SecurityContext;
        /// <summary>
        /// Source of the ids returned by QueueUserThreadPool; it is only changed through
        /// Interlocked.Increment, so concurrent callers get distinct values.
        /// </summary>
        private int m_workerCounter;

        internal abstract Media.MediaManager CreateMediaManager(RuntimeObjectArgs args);
        internal abstract OperatingSystem CreateOperatingSystem(RuntimeObjectArgs args);
        internal abstract PlatformInformation CreatePlatformInformation(RuntimeObjectArgs args);

        protected override string[] CommandLineArguments
        {
            get { return Environment.GetCommandLineArgs(); }
        }

        public override Media.MediaManager Media
        {
            get { return m_MediaManager; }
        }

        public override PlatformInformation Information
        {
            get { return m_PlatformInformation; }
        }

        public override bool IsUIThread
        {
            // True only on the thread whose managed id is 1; no dispatcher or captured UI context
            // is consulted.
            get { return Thread.CurrentThread.ManagedThreadId == 1; }
        }

        internal override LogManager LogManager
        {
            get { return m_LogManager; }
        }

        public sealed override Networking Networking
        {
            get { return m_Networking ?? (m_Networking = CreateNetworking(new RuntimeObjectArgs(PlatformLogWriter))); }
        }

        public override OperatingSystem OperatingSystem
        {
            get { return m_OperatingSystem; }
        }

        /// <summary>
        /// Read from the constructor, so a derived override runs before the derived constructor
        /// body and must not depend on fields that body sets.
        /// </summary>
        protected virtual bool RegisterDigestAuthenticationModule
        {
            get { return true; }
        }

        public sealed override Security.SecurityContext Security
        {
            get { return m_SecurityContext; }
        }

        internal CommonPlatform(PlatformSettings settings)
            : base(settings)
        {
            m_LogManager = CreateLogManager();


            // WebRequest auth

            AuthenticationManager.Unregister("Basic");

            // Basic has just been removed from the process-wide AuthenticationManager, so
            // WebRequest will not answer Basic challenges; a digest module is added unless a
            // subclass turns this property off.
            if (RegisterDigestAuthenticationModule)
            {
                AuthenticationManager.Register(new _DigestAuthenticationModule());
            }

            // Both events are process-wide; the handlers only log, and the AppDomain handler may
            // also upload a crash report.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
        }

        public override byte[] GetBuffer(MemoryStream stream)
        {
            // Returns the stream's internal buffer, which can be longer than stream.Length, so
            // callers must bound reads by Length; MemoryStream throws when its buffer is not
            // exposable.
            return stream.GetBuffer();
        }

        public override TypeInfo GetTypeInfo(Type type)
        {
            // Each call builds a new _TypeInfo with a log writer taken from PlatformLogWriter
            // under "TypeInfo:" plus the type's full name; nothing is cached.
            return new _Reflection._TypeInfo(PlatformLogWriter["TypeInfo:" + type.FullName], type);
        }

        public override IReadOnlyList<Type> GetTypes(Predicate<Type> predicate, Assembly assembly)
        {
            Type[] types;

            // If any type fails to load, each loader exception is logged with its type, message
            // and stack trace, and the original exception is rethrown, so callers never get a
            // partial list.
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                var message = new StringBuilder();
                message.Append("ReflectionTypeLoadException: " + Utility.GetExceptionMessage(ex));
                if (ex.LoaderExceptions != null && ex.LoaderExceptions.Length > 0)
                {
                    foreach (Exception innerEx in ex.LoaderExceptions)
                    {
                        message.AppendLine().AppendFormat("--> [{0}] {1}", innerEx.GetType().FullName, innerEx.Message).AppendLine().Append(innerEx.StackTrace);
                    }
                    message.AppendLine();
                }
                PlatformLogWriter.Error(message.ToString(), ex);
                throw;
            }

            List<Type> result = null;

            foreach (Type type in types)
            {
                // A null predicate accepts every type.
                if (predicate == null || predicate(type))
                {
                    (result = result ?? new List<Type>()).Add(type);
                }
            }

            // The list is allocated only on the first match; when nothing matches, the shared
            // Empty<Type>.Array is returned rather than null.
            return result != null ? (IReadOnlyList<Type>)result : Empty<Type>.Array;
        }

        public override Version GetVersion(Type type)
        {
            Assembly assembly = type.Assembly;
            if (File.Exists(assembly.Location))
            {
                System.Diagnostics.FileVersionInfo vi = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
                return new Version(vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart, vi.FilePrivatePart);
            }

            return assembly.GetName().Version;
        }

        public override int QueueUserThreadPool(SendOrPostCallback callback, object state)
        {
            // Ids start at 1 for each instance and wrap to int.MinValue after int.MaxValue calls;
            // they are used only to label log messages.
            int id = Interlocked.Increment(ref m_workerCounter);

            ThreadPool.QueueUserWorkItem((o) =>
            {
                try
                {
                    callback(state);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged as Critical and swallowed, so a failing callback does
                    // not reach the thread pool.
                    PlatformLogWriter.Critical("unhandled exception in thread pool worker " + id, ex);
                }
                finally
                {
                    // Clearing the captured variables drops the closure's references to the
                    // callback and state once the work item has finished.
                    callback = null;
                    state = null;
                }
            }, state);

            return id;
        }

        public override IDisposable StartTimer(SendOrPostCallback callback, object state, int timeoutMilliseconds, TimerKind kind = TimerKind.Unspecified)
        {
            LogWriter log = PlatformLogWriter;
            if (log.IsDebugEnabled)
            {
                log.Debug(String.Format("StartTimer({0}, {1}, {2}, {3})", callback, state, timeoutMilliseconds, kind));
            }

            // ThreadPool is handled exactly like Periodic; System.Threading.Timer callbacks run on
            // thread pool threads in either case.
            if (kind == TimerKind.ThreadPool)
            {
                kind = TimerKind.Periodic;
            }

            System.Threading.Timer timer = null;

            // Fires first after timeoutMilliseconds and then every timeoutMilliseconds until the
            // caller disposes the returned timer; for example, 500 fires at about 500, 1000 and
            // 1500 ms.
            if (kind == TimerKind.Periodic)
            {
                return timer = new System.Threading.Timer(new TimerCallback((o) =>
                {
                    callback(o);
                }), state, timeoutMilliseconds, timeoutMilliseconds);
            }
            if (kind == TimerKind.Unspecified)
            {
                // One shot with period Infinite; the callback disposes the timer through the
                // captured variable after it runs, so disposing the returned object is optional.
                return timer = new System.Threading.Timer(new TimerCallback((o) =>
                {
                    using (timer)
                    {
                        callback(o);
                    }
                }), state, timeoutMilliseconds, System.Threading.Timeout.Infinite);
            }

            // Any kind other than Periodic, ThreadPool and Unspecified throws.
            throw new NotSupportedException("kind: " + kind);
        }

        public override bool Supports(PlatformFeature feature)
        {
            switch (feature)
            {
                case PlatformFeature.GettingStarted:
                case PlatformFeature.InlineLaunchViewer:
                    {
                        return true;
                    }

                case PlatformFeature.StandardWebSockets:
                case PlatformFeature.TcpClient:
                    {
                        return false;
                    }

                case PlatformFeature.Ipv4:
                    {
                        return Socket.OSSupportsIPv4;
                    }

                case PlatformFeature.Ipv6:
                    {
                        return Socket.OSSupportsIPv6;
                    }

                case PlatformFeature.EmailRegistration:
                case PlatformFeature.OAuthRegistration:
                    {
                        // Registration needs at least one IP family: true when IPv4 is supported,
                        // otherwise whatever IPv6 support reports.
                        if (!Socket.OSSupportsIPv4)
                        {
                            return Socket.OSSupportsIPv6;
                        }

                        return true;
                    }
            }

            // Features not listed above are reported as unsupported.
            return false;
        }

        /// <summary>
        /// The virtual factories let subclasses substitute components; this one is called from the
        /// constructor, the others from PostConfigure or the Networking getter.
        /// </summary>
        internal virtual LogManager CreateLogManager()
        {
            return new _Log._LogManager(Settings);
        }

        internal virtual Networking CreateNetworking(RuntimeObjectArgs args)
        {
            return new _Networking(args["Networking"]);
        }

        internal virtual Security.SecurityContext CreateSecurityContext(RuntimeObjectArgs args)
        {
            return new _Security._SecurityContext(args);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // SafeDispose skips any component that is this platform itself and passes the rest
                // to RuntimeObject.SafeDispose with the platform log writer.
                SafeDispose(m_MediaManager);
                SafeDispose(m_Networking);
                SafeDispose(m_PlatformInformation);
                SafeDispose(m_OperatingSystem);
                SafeDispose(m_SecurityContext);
            }
        }

        protected override PlatformConfigurationMode GetMode()
        {
            PlatformConfigurationMode mode;

            string str;
            // Precedence is ExplicitMode from internal configuration (an enum name,
            // case-insensitive), then the application's ExplicitMode, then the base mode; an
            // unparsable value is logged and ignored.
            if (InternalConfiguration.TryGetValue("ExplicitMode", out str))
            {
                if (Enum.TryParse(str, true, out mode))
                {
                    WriteDebug(this, String.Format("explicit configuration mode (from internal configuration): {0}", mode));
                    return mode;
                }

                WriteDebug(this, "invalid explicit mode: " + str);
            }

            PlatformApplication app = Settings.Application;
            if (app != null)
            {
                if ((mode = app.ExplicitMode) != PlatformConfigurationMode.Unspecified)
                {
                    WriteDebug(this, String.Format("explicit configuration mode: {0}", mode));
                    return mode;
                }
            }

            mode = base.GetMode();
            // Outside Silent, an exact "-debug" argument upgrades the mode to AllowDebug; the
            // match is case-sensitive, so "-DEBUG" does not count, and explicit modes returned
            // above are never upgraded.
            if (mode != PlatformConfigurationMode.Silent)
            {
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-debug") >= 0)
                {
                    return PlatformConfigurationMode.AllowDebug;
                }
            }

            return mode;
        }

        protected override void PostConfigure()
        {
            // One args instance is shared by every component created here.
            RuntimeObjectArgs args = new RuntimeObjectArgs(PlatformLogWriter);
            // The Networking getter may already have created this component; if so it is kept
            // rather than replaced.
            if (m_Networking == null)
            {
                m_Networking = CreateNetworking(args);
            }

            m_OperatingSystem = CreateOperatingSystem(args);
            m_MediaManager = CreateMediaManager(args);
            m_PlatformInformation = CreatePlatformInformation(args);
            m_SecurityContext = CreateSecurityContext(args);

            // Only these four modes change global settings; any other mode leaves the certificate
            // callback and the log parameters untouched.
            switch (Mode)
            {
                case PlatformConfigurationMode.Unspecified:
                case PlatformConfigurationMode.AllowDebug:
                case PlatformConfigurationMode.Silent:
                case PlatformConfigurationMode.AllowDebugLog:
                    // Set through ServicePointManager, so it applies process-wide to
                    // ServicePointManager-based connections: it accepts a server certificate only
                    // when there are no SSL policy errors, and otherwise logs the errors and the
                    // certificate subject.
                    ServicePointManager.ServerCertificateValidationCallback = (a, b, c, d) =>
                    {
                        if (d != SslPolicyErrors.None)
                        {
                            this.PlatformLogWriter.Info("ServerCertificateValidationCallback: " + d + ": " + (b != null ? b.Subject : "<no certificate>"));
                        }
                        return d == SslPolicyErrors.None;
                    };
                    // Among the four modes, every one except AllowDebug adds test=true to the log
                    // service's default parameters.
                    if (Mode != PlatformConfigurationMode.AllowDebug)
                    {
                        Log.LogService.DefaultParameters["test"] = "true";
                    }
                    break;
            }
        }

        protected override void WritePlatformSpecificInformation(LogWriter log)
        {
            base.WritePlatformSpecificInformation(log);

            log.Info(String.Format("  CLR version: {0}", Environment.Version));
        }

        /// <summary>
        /// Writes to the Error log; ExceptionObject need not be an Exception, in which case only
        /// the message is logged.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            WriteDebug(this, "CurrentDomain_UnhandledException");

            LogWriter errorLog = GetLogWriter("Error");

            string message = "CurrentDomain_UnhandledException: e.IsTerminating=" + e.IsTerminating;

            Exception ex = e.ExceptionObject as Exception;
            if (ex == null)
            {
                errorLog.Critical(message);
            }
            else
            {
                errorLog.Critical(message, ex);
            }

            // A crash report is uploaded only when the process is terminating, upload on crash is
            // enabled and the mode is not Silent; every other path just writes a debug line.
            if (e.IsTerminating)
            {
                if (Log.LogService.UploadOnCrash)
                {
                    if (Mode != PlatformConfigurationMode.Silent)
                    {
                        // The report carries appcrash=true, plus the exception's full type name
                        // and any non-empty stack trace when an exception is present; the message
                        // also gains the short type name and the exception message.
                        var args = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("appcrash", "true") };
                        if (ex != null)
                        {
                            message += " [" + ex.GetType().Name + "] " + ex.Message;
                            args.Add(new KeyValuePair<string, string>("exceptionType", ex.GetType().FullName));
                            string stackTrace = ex.StackTrace;
                            if (!String.IsNullOrEmpty(stackTrace))
                            {
                                args.Add(new KeyValuePair<string, string>("stackTrace", stackTrace));
                            }
                        }
                        // RunSync blocks this handler until the upload finishes, so the report is
                        // sent before the handler returns and the runtime ends the process.
                        Result result = AsyncHelper.RunSync(() => Log.LogService.UploadAsync(message, args));
                        WriteDebug(this, "CurrentDomain_UnhandledException: upload result: " + result, ex);
                    }
                    else
                    {
                        WriteDebug(this, "CurrentDomain_UnhandledException", ex);
                    }
                }
                else
                {
                    WriteDebug(this, "CurrentDomain_UnhandledException", ex);
                }
            }
            else
            {
                WriteDebug(this, "CurrentDomain_UnhandledException", ex);
            }
        }

        private void SafeDispose(object obj)
        {
            // Prevents the platform from disposing itself when one of its component references
            // points to the platform instance.
            if (this != obj)
            {
                RuntimeObject.SafeDispose(PlatformLogWriter, obj);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Only logs as Critical; e.SetObserved is not called here, so the runtime's policy for
            // unobserved task exceptions still decides what happens next.
            LogWriter errorLog = GetLogWriter("Error");

            string message = "TaskScheduler_UnobservedTaskException: e.Observed=" + e.Observed;

            AggregateException ex = e.Exception;
            if (ex == null)
            {
                errorLog.Critical(message);
            }
            else
            {
                errorLog.Critical(message, ex);
            }
        }
    }
}
