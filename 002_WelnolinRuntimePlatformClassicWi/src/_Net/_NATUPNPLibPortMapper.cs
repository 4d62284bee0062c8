/*
 * Keeps a list of UPnP NAT port mappings and mirrors additions and removals to the router through
 * the NATUPNPLib COM object. The public methods only log and post actions to a single-threaded,
 * below-normal-priority synchronization context. The worker there owns m_UPnP, updates m_List
 * under its lock and calls the static or the dynamic mapping collection. Init, posted by the
 * constructor, creates the UPnPNAT object and registers a callback that logs change events; if the
 * library reports that it is not implemented, m_implemented turns false and later public calls are
 * ignored. Dispose runs Clear synchronously, which removes every recorded mapping from the router,
 * then disposes the context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NATUPNPLib;
using Welnolin.Net;
using Welnolin.Runtime.Platform.ClassicWindowsDesktop._Threading;
using System.Runtime.InteropServices;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Net
{
    internal sealed class _NATUPNPLibPortMapper : PortMapper, IDisposable
    {
        /// <summary>
        /// Holds the mappings this instance asked to add. Remove and Clear only act on entries
        /// found here. It is locked because GetMappings reads it from caller threads while the
        /// worker changes it.
        /// </summary>
        private readonly List<PortMapping> m_List = new List<PortMapping>();
        private readonly LogWriter m_Log;
        private Boolean m_disposed;
        private readonly SynchronizationContext m_SynchronizationContext;
        private UPnPNAT m_UPnP;
        private readonly SendOrPostCallback m_Worker;
        /// <summary>
        /// Starts true, so calls made before Init has finished are still posted. The worker clears
        /// it when the library has no event manager or throws NotImplementedException.
        /// </summary>
        private bool m_implemented = true;
        private bool Enabled => (m_disposed == false) && m_implemented; 

        public _NATUPNPLibPortMapper(LogWriter log) {
            log.NotNull(nameof(log));

            m_Log = log;

            m_Worker = Worker;

            m_SynchronizationContext = new _SingleThreadedSyncronizationContext(true, "NATUPNPLib", ThreadPriority.BelowNormal);

            Post(AsyncAction.Init);
        }

        public void Add(PortMapping map) {
            map.NotNull(nameof(map));
            if (m_Log.IsVerboseEnabled) m_Log.Verbose($"Add({map})");
            // Post returns at once and the mapping is recorded only when the worker runs, so
            // GetMappings called right after Add may not include it yet.
            if (Enabled) Post(AsyncAction.Add, map);
        }

        public void Clear() {
            m_Log.Verbose("Clear()");
            if (Enabled) Post(AsyncAction.Clear);
        }

        public void Dispose() {
            m_Log.Verbose("Dispose()");
            // The flag is set before the synchronous Clear, which makes a second Dispose a no-op.
            // It also makes Worker drop any queued Init, Add or Remove that is still pending.
            if (m_disposed) return;
            m_disposed = true;

            // Send blocks until Clear has run, and Worker lets Clear through even though the
            // instance is already marked disposed.
            m_SynchronizationContext.Send(m_Worker, new AsyncArgs(AsyncAction.Clear));
            ((IDisposable)m_SynchronizationContext).Dispose();
        }

        public IReadOnlyList<PortMapping> GetMappings() {
            m_Log.Verbose("GetMappings()");
            // ToArray copies the list under the lock, so the caller gets a snapshot that later
            // worker changes cannot alter.
            lock(m_List)
            return Enabled == false ? Empty<PortMapping>.ReadOnlyList : m_List.ToArray();
        }

        public void Remove(PortMapping map) {
            map.NotNull(nameof(map));
            if (m_Log.IsVerboseEnabled) m_Log.Verbose($"Remove({map})");
            if (Enabled) Post(AsyncAction.Remove, map);
        }

        /// <summary>
        /// Uses the static mapping collection when there is one and falls back to the dynamic one
        /// otherwise. The local port is used as both the external and the internal port. Failures
        /// are only logged, and the map stays in m_List even if the router rejected it.
        /// </summary>
        private void AddInternal(PortMapping map) {
            try {
                var staticMaps = m_UPnP.StaticPortMappingCollection;
                if (staticMaps == null) {
                    IDynamicPortMappingCollection dynamicMaps = null;
                    try {
                        dynamicMaps = m_UPnP.DynamicPortMappingCollection;
                        if (dynamicMaps == null) {
                            m_Log.Info($"neither static or dynamic port mapping present; unable to add: {map}");
                            return;
                        }
                    } catch(NotImplementedException) {
                        // Marking the library as not implemented makes Enabled false, so later
                        // Add, Remove and Clear calls are not posted.
                        m_implemented = false;
                        m_Log.Info($"neither static or dynamic port mapping present; unable to add: {map}");
                        return;
                    }
                    dynamicMaps.Add(map.Remote.Host, map.Local.Port, map.Transport.ToString(), map.Local.Port, map.Local.Host, true, map.Description, map.LifeTime);
                    m_Log.Info($"added dynamic port mapping: {map}");
                } else {
                    staticMaps.Add(map.Local.Port, map.Transport.ToString(), map.Local.Port, map.Local.Host, true, map.Description);
                    m_Log.Info($"added static port mapping: {map}");
                }
            } catch(COMException comException) {
                HandleCOMException(comException);
            } catch(Exception exception) {
                m_Log.Error($"failed to add portmapping: {map}", exception);
            }
        }

        private void HandleCOMException(COMException ex) {
            m_Log.Error("COM Excpetion", ex);
        }

        private void Post(AsyncAction action, PortMapping map = null) => m_SynchronizationContext.Post(m_Worker, new AsyncArgs(action, map));

        /// <summary>
        /// Mirrors AddInternal: a static mapping is removed by external port and protocol only. As
        /// in Add, a missing dynamic collection disables further calls.
        /// </summary>
        private void RemoveInternal(PortMapping map) {
            try {
                var staticMaps = m_UPnP.StaticPortMappingCollection;
                if (staticMaps == null) {
                    IDynamicPortMappingCollection dynamicMaps = null;
                    try {
                        dynamicMaps = m_UPnP.DynamicPortMappingCollection;
                        if (dynamicMaps == null) {
                            m_Log.Warn($"neither static or dynamic port mapping present; unable to remove: {map}");
                            return;
                        }
                    } catch(NotImplementedException) {
                        m_implemented = false;
                        m_Log.Info($"neither static or dynamic port mapping present; unable to remove: {map}");
                        return;
                    }
                    // Removal keys on the remote host and the local port, matching Add.
                    dynamicMaps.Remove(map.Remote.Host, map.Local.Port, map.Transport.ToString());
                    m_Log.Info($"removed dynamic port mapping: {map}");
                } else {
                    staticMaps.Remove(map.Local.Port, map.Transport.ToString());
                    m_Log.Info($"removed static port mapping: {map}");
                }
            } catch(COMException comException) {
                HandleCOMException(comException);
            } catch(Exception exception) {
                m_Log.Error($"failed to remove portmapping: {map}", exception);
            }
        }

        /// <summary>
        /// Runs only on the synchronization context's thread, which is the only place m_UPnP is
        /// touched.
        /// </summary>
        private void Worker(Object state) {
            var data = (AsyncArgs)state;
            if (m_disposed && data.Action != AsyncAction.Clear) return;

            var map = data.Map;
            bool removed;

            switch(data.Action) {
                case AsyncAction.Add:
                // If the list already holds an equal mapping, break leaves the switch, so the
                // router is asked to add it only once. The router call itself runs outside the
                // lock.
                lock (m_List)
                    if (m_List.Contains(map)) break;
                    else m_List.Add(map);
                AddInternal(map);
                break;

                case AsyncAction.Clear:
                lock(m_List) {
                    // Each recorded mapping is removed from the router in turn while the lock is
                    // held. The list is then emptied, whether or not the individual removals
                    // succeeded.
                    for (int i = 0, j = m_List.Count; i < j; ++i) RemoveInternal(m_List[i]);
                    m_List.Clear();
                }
                break;

                case AsyncAction.Init:
                // A second Init does not replace the existing COM object and only logs a warning.
                if(m_UPnP == null) {
                    m_UPnP = new UPnPNAT();
                    try {
                        // One callback object serves both the external-address and the entry-count
                        // notifications.
                        var callbackDisp = new CallbackDisp(this);
                        var eventManager = m_UPnP.NATEventManager;
                        if(eventManager == null) {
                            m_implemented = false;
                        } else {
                            eventManager.ExternalIPAddressCallback = callbackDisp;
                            eventManager.NumberOfEntriesCallback = callbackDisp;
                        }

                        // The collections are read here so that a NotImplementedException surfaces
                        // during Init and is caught below.
                        var staticMaps = m_UPnP.StaticPortMappingCollection;
                        var dynamicMaps = m_UPnP.DynamicPortMappingCollection;
                        m_Log.Verbose($"UPnP: {staticMaps} {dynamicMaps}");
                    } catch (NotImplementedException) {
                        m_Log.Info("UPnPNAT returns not implemented");
                        m_implemented = false;
                        // Disposing marks the instance as disposed, so Enabled becomes false and
                        // queued Add and Remove actions are dropped.
                        Dispose();
                    }
                } else m_Log.Warn("attempt to Init when already initialized");
                break;

                case AsyncAction.Remove:
                // We *must* only pass portmappings added by us to UPNP server
                lock(m_List) removed = m_List.Remove(map);
                // A mapping missing from the list, whether never added or already removed, is
                // never sent to the router.
                if (removed) RemoveInternal(map);
                break;
            }
        }

        private enum AsyncAction { Init, Add, Remove, Clear }

        /// <summary>
        /// Carries the action and its optional mapping as the state object for the callback.
        /// </summary>
        private sealed class AsyncArgs
        {
            public readonly AsyncAction Action;
            public readonly PortMapping Map;
            public AsyncArgs(AsyncAction action, PortMapping map = null) {
                Map = map;
                Action = action;
            }
        }

        [ComVisible(true)]
        [ClassInterface(ClassInterfaceType.AutoDispatch)]
        private sealed class CallbackDisp
        {
            private readonly _NATUPNPLibPortMapper m_Parent;

            public CallbackDisp(_NATUPNPLibPortMapper parent) { m_Parent = parent; }

            /// <summary>
            /// DispId 0 marks OnChange as the object's default dispatch member, so a COM caller
            /// that invokes the default member reaches it. It only logs the four arguments.
            /// </summary>
            [DispId(0)]
            public void OnChange(String updateType, Object obj, Object name, Object val) {
                m_Parent.m_Log.Info("#### OnChange: " + updateType + " " + (obj?.ToString()) + " " + (name?.ToString()) + " " + (val?.ToString()));
            }
        }
    }
}
