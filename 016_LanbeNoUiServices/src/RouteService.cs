/*
 * Keeps an in-memory list of telephony routes for the client context and raises RoutesLoaded
 * whenever that list changes. Starting the service fires a full load that queries every
 * "telephony-route" data object and replaces the list. After that, a registered data object
 * monitor sends create, update and delete notifications that patch the list one route at a time.
 * All list access locks on the list itself, and readers get array snapshots. Clear and Dispose
 * empty the list and dispose the routes it held.
 */
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;
using Welnolin.LanbeNo.Monitoring;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure ;

namespace LanbeNo.Ui.Services
{
    public sealed class RouteService<TParent> : ServiceBase<TParent>, IRouteService
    {
        /// <summary>
        /// Set in Dispose so a later call returns early; it takes the value of disposing, so a call
        /// with disposing false leaves it false.
        /// </summary>
        private bool _disposed;
        public event EventHandler<EventArgs> RoutesLoaded;
        
        public RouteService(TParent owner)
            : base(Platform.Current.GetLogWriter("ContentService")["Routes"])
        {
            this.Owner = owner;
        }

        /// <summary>
        /// Shared by the full load, the monitor handlers and Clear; each of them locks on this list
        /// before touching it, so their changes do not interleave.
        /// </summary>
        private readonly List<IRoute> _routes = new List<IRoute>();

        public IEnumerable<IRoute> Routes
        {
            get
            {
                lock (_routes)
                {
                    // Returns a copy so callers can enumerate while the list is replaced or
                    // patched; the copy does not reflect later changes.
                    return _routes.ToArray();
                }
            }
        }

        /// <summary>
        /// Returns false only when the query throws; then the list stays empty, because it was
        /// cleared up front, and RoutesLoaded is not raised. With no client context, or a failed
        /// query result, the list ends empty but the method still returns true and raises
        /// RoutesLoaded.
        /// </summary>
        public async Task<bool> LoadRoutesAsync()
        {
            // Clearing first means readers see no routes while the query is awaited instead of
            // stale ones.
            lock (_routes)
            {
                _routes.Clear();
            }
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("Loading Flexi Routes ..");
            }
            var routes = new List<Route>() ;
            var ClientContext = ClientService.ClientContext.Context;
            if (ClientContext != null)
            {
                try
                {
                    var output = await ClientContext.Core.QueryDataObjectsAsync("telephony-route").ConfigureAwait(false);
                    if (output.Result)
                    {
                        var objList = new List<Route>();
                        foreach ( var entity in output.Value )
                        {
                            // Null entities and entities that do not convert to a telephony route
                            // are skipped without logging.
                            var telephonyRouteDataObject = entity?.AsTelephonyRoute();
                            if (telephonyRouteDataObject != null)
                            {
                                var route = new Route(telephonyRouteDataObject);
                                objList.Add(route);
                                Log.Info($"Loaded Route '{telephonyRouteDataObject.ObjectId}' as {route.Title}. Activated is {route.Activated}.");
                            }
                        }

                        // Sorted by Title with the default comparer, so titles "B", "A", "C" are
                        // stored as A, B, C; routes added later by the monitor are appended and
                        // not re-sorted.
                        routes.AddRange(objList.OrderBy(o => o.Title).ToList());
                        if ( (!routes.Any()) )
                        {

                            Log.Warn($"Not a single route returned: {output.Result.DetailedText}.");
                        }
                    }
                    else
                    {
                        Log.Warn($"QueryDataObjectsAsync for TelephonyRouteDataObject.NAME returned [{output.Result.Code}] : '{output.Result.DetailedText}'");
                    }

                }
                catch (Exception ex) { 
                    Log.Error("Error when loading routes",ex);
                    return false;
                }
            }
            // Clearing again drops anything a create event added while the query was awaited, so
            // the list holds exactly the query result.
            lock (_routes)
            {
                _routes.Clear();
                _routes.AddRange(routes);
            }
            Log.Info($"LoadFlexiRoutes() Finished loading {routes.Count} route(s).");
            RoutesLoaded?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Pair with UnregisterDataObjectMonitor on the same monitor, or the monitor keeps invoking
        /// these handlers on this service.
        /// </summary>
        public override void RegisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {

            if (Log.IsVerboseEnabled)
            {
                Log.Verbose($"CallProfile data object monitor created for context: '{dataMonitor.Context.Id}'");
            }
            dataMonitor.DataObjectCreated += this.OnDataObject_Created;
            dataMonitor.DataObjectUpdated += this.OnDataObject_Updated;
            dataMonitor.DataObjectDeleted += this.OnDataObject_Deleted;
        }

        public override void UnregisterDataObjectMonitor(MDataObjectMonitor dataMonitor)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose($"CallProfile data object monitor removed for context: '{dataMonitor.Context.Id}'");
            }
            dataMonitor.DataObjectCreated -= this.OnDataObject_Created;
            dataMonitor.DataObjectUpdated -= this.OnDataObject_Updated;
            dataMonitor.DataObjectDeleted -= this.OnDataObject_Deleted;
        }

        private void OnDataObject_Created(MDataObjectMonitor arg1, DataObject dataObject)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("ProfileDataObject created");
            }
            var telephonyRouteDataObject = dataObject.AsTelephonyRoute();
            // For a route that is already known, AddTelephonyRoute returns false and the || falls
            // through to an update, so a repeated create replaces the stored route; the event
            // fires only when one of them changed the list.
            if (telephonyRouteDataObject != null && (this.AddTelephonyRoute(telephonyRouteDataObject) || this.UpdateTelephonyRouteProfile(telephonyRouteDataObject)))
            {
                this.RoutesLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnDataObject_Updated(MDataObjectMonitor arg1, DataObject dataObject)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("ProfileDataObject updated");
            }
            var telephonyRouteDataObject = dataObject.AsTelephonyRoute();
            // An update for a route not yet in the list is ignored rather than added.
            if (telephonyRouteDataObject != null && this.UpdateTelephonyRouteProfile(telephonyRouteDataObject))
            {
                this.RoutesLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnDataObject_Deleted(MDataObjectMonitor objectMonitor, DataObjectReference dataObject)
        {
            if (Log.IsVerboseEnabled)
            {
                Log.Verbose("ProfileDataObject deleted");
            }
            // The deleted object arrives only as a reference, so matching uses ObjectId alone,
            // with no conversion to a telephony route.
            if (this.DeleteTelephonyRouteWithId(dataObject.ObjectId))
            {
                this.RoutesLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool HasTelephonyRouteWithId(string objectId)
        {
            lock (this._routes)
            {
                // Ids compare case-insensitively, so "Route1" and "ROUTE1" count as the same
                // route.
                return this._routes.Any(c => string.Equals(c.ObjectId, objectId, StringComparison.InvariantCultureIgnoreCase));
            }
        }

        private bool AddTelephonyRoute(TelephonyRouteDataObject dataObject)
        {
            if (this.HasTelephonyRouteWithId(dataObject.ObjectId))
            {
                return false;
            }
            var route = new Route(dataObject);
            lock (this._routes)
            {
                this._routes.Add(route);
            }
            return true;
        }

        private bool UpdateTelephonyRouteProfile(TelephonyRouteDataObject dataObject)
        {
            IRoute entity;
            lock (this._routes)
            {
                // The replacement Route is built outside the lock, so a constructor failure is
                // caught below and leaves the old entry in place.
                entity = this._routes.ToArray().FirstOrDefault(p => string.Equals(p.ObjectId, dataObject.ObjectId, StringComparison.InvariantCultureIgnoreCase));
            }
            if (entity == null)
            {
                return false;
            }
            try
            {
                var profile = new Route(dataObject);
                lock (this._routes)
                {
                    this._routes.Remove(entity);
                    // The replacement is appended, so an updated route moves to the end of the
                    // list.
                    this._routes.Add(profile);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to update callProfile dataObject", ex);
            }
            return false;
        }

        private bool DeleteTelephonyRouteWithId(string objectId)
        {
            // Null or blank ids return false before any lock is taken.
            if (string.IsNullOrWhiteSpace(objectId))
            {
                return false;
            }
            try
            {
                lock (this._routes)
                {
                    // When no route matches, entity is null and Remove leaves the list unchanged,
                    // yet the method still returns true and subscribers are notified.
                    var entity = this._routes.ToArray().FirstOrDefault(p => string.Equals(objectId, p.ObjectId, StringComparison.InvariantCultureIgnoreCase));
                    this._routes.Remove(entity);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to remote callProfile dataObject", ex);
            }
            return false;
        }

        protected override void OnStarting()
        {
            // The load is not awaited, so the state change is reported before any routes arrive;
            // consumers learn of the routes through RoutesLoaded.
            this.LoadRoutesAsync().Forget();
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        protected override void OnStopping()
        {
            ClientService.ClientContext.SetServiceStateChanged(this);
        }

        public override void Clear()
        {
            try
            {
                IEnumerable<IRoute> entities;
                lock (_routes)
                {
                    // Routes are copied and removed under the lock, then disposed outside it; if
                    // one Dispose throws, the error is logged and the remaining routes are not
                    // disposed.
                    entities = _routes.ToArray();
                    _routes.Clear();
                }
                foreach (var entity in entities)
                {
                    entity.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Failed to clear old routes during logoff", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }
            if (disposing)
            {
                // Dropping all subscribers first means handlers no longer run, and the service
                // stops referencing them.
                this.RoutesLoaded = null;
                this.Clear();
            }
            this._disposed = disposing;
            base.Dispose(disposing);
        }

    }
}
