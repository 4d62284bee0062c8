using System;
using System.ComponentModel;

namespace Welnolin.LanbeNo
{
    /// <summary>
    /// Base class for all LanbeNo modules.
    /// </summary>
    public abstract class WPModule : INotifyPropertyChanged
    {
        protected readonly WPContext p_Context;

        private bool m_disposed = false;

        private bool m_enabled = false;

        /// <summary>
        /// A value of 0 means no server module is associated.
        /// </summary>
        private int m_serverVersion = 0;

        /// <summary>
        /// The log writer that should be used for all module messages.
        /// </summary>
        protected readonly LogWriter p_Log;

        /// <summary>
        /// The name of the module.
        /// </summary>
        public abstract string ModuleName { get; }

        /// <summary>
        /// See INotifyPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The context.
        /// </summary>
        public WPContext Context { get { return p_Context; } }

        /// <summary>
        /// True if in a disposed state, false if in a normal state.
        /// </summary>
        protected bool Disposed { get { return m_disposed; } }

        /// <summary>
        /// True if enabled.  When enabled the client module will interact with server modules.
        /// When disabled a client module and it's server counterpart are completely disassociated 
        /// and the client module will not interact with any service callbacks from the server
        /// module.
        /// </summary>
        public bool Enabled
        {
            get { return m_enabled; }
            internal set
            {
                if (m_enabled == value) {
                    return;
                }

                // The check avoids the cost of string.Format when verbose logging is off.
                if (p_Log.IsVerboseEnabled) {
                    p_Log.Verbose(string.Format("enabled changing from {0} to {1}", m_enabled, value), null);
                }
                // The field is assigned before EnabledChanged runs, so overrides that read Enabled
                // see the new value.
                m_enabled = value;
                EnabledChanged(value);
                InvokePropertyChanged("Enabled");
            }
        }

        /// <summary>
        /// The server version associated with this client module or 0 (default) if there
        /// is currently no server module associated with the client module.
        /// </summary>
        public int ServerVersion
        {
            get { return m_serverVersion; }
            internal set
            {
                // There is no equality check, so ServerVersionUpdated runs even when the same
                // version is assigned again. No PropertyChanged event is raised for this property.
                m_serverVersion = value;
                ServerVersionUpdated(value);
            }
        }

        /// <summary>
        /// True if the PropertyChanged event should be cleared on dispose.  (Override this
        /// property only in modules which wrap other module and which watch the PropertyChanged
        /// event and therefore do not want it cleared.)
        /// </summary>
        protected virtual bool CanDisposePropertyChanged { get { return true; } }

        /// <summary>
        /// Initializes a new instance of the WPModule base class.
        /// </summary>
        /// <param name="log">the log</param>
        /// <param name="cx">the context</param>
        protected internal WPModule(LogWriter log, WPContext cx)
        {
            // Both are checked before assignment, so members can use p_Log and p_Context without
            // null checks.
            Constraints.NotNull(log, "log");
            Constraints.NotNull(cx, "cx");
            p_Log = log;
            p_Context = cx;
        }

        /// <summary>
        /// See Object.Finalize method.
        /// </summary>
        ~WPModule()
        {
            // Runs only when Dispose() was never completed. Overrides must treat disposing ==
            // false as a signal not to touch other managed objects.
            Dispose(false);
        }

        /// <summary>
        /// Creates a disposable instance that can be used as follows:
        ///     using (module.AsDisposable())
        ///     {
        ///         // do stuff
        ///     }
        /// </summary>
        /// <returns>an IDisposable instance to dispose of this module</returns>
        internal IDisposable AsDisposable()
        {
            return new _Disposable(this);
        }

        /// <summary>
        /// Cleans up, deregistering the server from all services.
        /// </summary>
        internal void Dispose()
        {
            p_Log.Verbose("Dispose()", null);
            if (m_disposed) {
                return;
            }
            // The flag is set before Dispose(true) runs, so a repeated or re-entrant call returns
            // early and overrides run only once.
            m_disposed = true;
            // If an override throws, the finally block still clears PropertyChanged, but
            // SuppressFinalize is then skipped, so the finalizer will later call Dispose(false).
            try {
                Dispose(true);
            } finally {
                if (CanDisposePropertyChanged) {
                    PropertyChanged = null;
                }
            }
            GC.SuppressFinalize(this);
        }

        #region Protected API

        /// <summary>
        /// Cleans up, deregistering the server from all services.
        /// </summary>
        /// <param name="disposing">true if explicitly being disposed</param>
        protected virtual void Dispose(bool disposing)
        {// empty
        }

        /// <summary>
        /// Clears the PropertyChanged event.
        /// </summary>
        protected void DisposePropertyChanged()
        {
            PropertyChanged = null;
        }

        /// <summary>
        /// Invoked when the Enabled property has changed, unless the
        /// new value is the same as the old.
        /// </summary>
        /// <param name="enabled">the new value</param>
        protected virtual void EnabledChanged(bool enabled)
        {// empty
        }

        /// <summary>
        /// Invokes the PropertyChanged event, but only if there are any subscribers.
        /// </summary>
        /// <param name="propertyName">the property name that has changed</param>
        protected void InvokePropertyChanged(string propertyName)
        {
            if (p_Log.IsVerboseEnabled) {
                p_Log.Verbose("InvokePropertyChanged(" + propertyName + ")", null);
            }
            // The handler is copied to a local first, so an unsubscribe on another thread between
            // the null check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler == null) {
                return;
            }
            // Subscriber exceptions are logged and swallowed, so the Enabled setter always
            // completes. A throwing handler still stops any handlers after it in the list.
            try {
                handler(this, new PropertyChangedEventArgs(propertyName));
            } catch (Exception ex) {
                p_Log.Warn("failed to generate PropertyChanged event for property name " + propertyName, ex);
            }
        }

        /// <summary>
        /// Invoked when the server version associated with this client changes.
        /// </summary>
        /// <param name="version">the new version</param>
        protected virtual void ServerVersionUpdated(int version)
        {// empty
        }

        #endregion Protected API

        /// <summary>
        /// Handles disposing via AsDisposable.
        /// </summary>
        private sealed class _Disposable : IDisposable
        {
            private readonly WPModule m_Module;

            /// <summary>
            /// Initializes a new instance of the _Disposable class.
            /// </summary>
            /// <param name="module">the WPModule</param>
            public _Disposable(WPModule module)
            {
                m_Module = module;
            }

            /// <summary>
            /// Disposes of the referenced module.
            /// </summary>
            public void Dispose()
            {
                // Repeated calls are harmless because WPModule.Dispose() returns early once
                // disposed.
                m_Module.Dispose();
            }
        }
    }
}
