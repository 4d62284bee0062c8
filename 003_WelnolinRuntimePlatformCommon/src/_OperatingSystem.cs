/*
 * Base for per-OS implementations. It reads clocks, network availability and OS platform and
 * version from the .NET runtime, and it serves as its own event source through Events. Optional
 * features (hot keys, auto run, URI handlers, shell execution) default to unsupported results that
 * subclasses override, and Name must be supplied by each subclass.
 */
using System;

namespace Welnolin.Runtime.Platform.Common
{
    using System.Net.NetworkInformation;

    internal abstract class _OperatingSystem : RuntimeObject, OperatingSystem, OperatingSystemEvents
    {
        public event EventHandler DisplaySettingsChanged;

        public event EventHandler DisplaySettingsChanging;

        public event EventHandler NetworkAvailabilityChanged;

        public event EventHandler SessionEnded;

        public event EventHandler SessionEnding;

        public event EventHandler SessionSwitch;

        public event EventHandler SystemResume;

        public event EventHandler SystemSuspend;

        public event EventHandler TimeChanged;

        /// <summary>
        /// Local time with its offset, as opposed to DateTimeUtcNow below.
        /// </summary>
        public DateTimeOffset DateTimeOffsetNow
        {
            get
            {
                return DateTimeOffset.Now;
            }
        }

        public DateTime DateTimeUtcNow
        {
            get
            {
                return DateTime.UtcNow;
            }
        }

        public OperatingSystemEvents Events
        {
            get
            {
                // Returning this means subscribers attach to the event fields declared on this
                // same object.
                return this;
            }
        }

        public virtual HotKeyManager HotKeyManager
        {
            get
            {
                // Throws instead of returning null, so callers must catch or check the platform
                // before using hot keys.
                throw new PlatformNotSupportedException();
            }
        }

        public virtual bool IsAutoRunEnabled
        {
            get { return false; }
        }

        public abstract string Name { get; }

        public bool NetworkAvailable
        {
            get
            {
                // Queried from the system on each read, not cached.
                return NetworkInterface.GetIsNetworkAvailable();
            }
        }

        public virtual string Platform
        {
            get
            {
                // The enum name as text, e.g. "Win32NT".
                return Environment.OSVersion.Platform.ToString();
            }
        }

        public virtual Version Version
        {
            get
            {
                return Environment.OSVersion.Version;
            }
        }

        protected _OperatingSystem(RuntimeObjectArgs args)
            : base(args)
        {
        }

        public virtual Result RegisterUriHandler(string scheme, string command, EventHandler<UriHandlerEventArgs> handler)
        {
            p_Log.Warn("RegisterUriHandler not implemented");
            return Result.NotImplemented;
        }

        public virtual Result SetAutoRun(bool enabled)
        {
            // Unlike RegisterUriHandler and ShellExec, this reports NotImplemented without logging
            // a warning.
            return Result.NotImplemented;
        }

        [TODO]
        public virtual Result ShellExec(string command, bool async)
        {
            p_Log.Warn("ShellExec not implemented");
            return Result.NotImplemented;
        }

        protected void InvokeSystemResume()
        {
        }

        protected void InvokeSystemSuspend()
        {
        }
    }
}
