/*
 * Loads optional headset plug-ins from DLLs in the application's folder through reflection. Each
 * controller that initializes is kept in a dictionary keyed by its display name, and call, login
 * and sound-playback notifications are forwarded to every functional one. Activate starts the load
 * on a background task. Deactivate raises the _stopping flag and starts an unload whose finally
 * block clears IsActive and replays any Activate that arrived meanwhile. The dictionary is shared
 * with those background tasks, so readers lock it and work on copies. Controller events are
 * re-raised through HeadsetEvent, and the service itself is the context each controller gets in
 * Initialize.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.Log;
using Welnolin.LanbeNo.Softphone;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// The class serves two roles: it is the service the client calls, and it is the
    /// IHeadsetIntegrationContext passed to each plug-in's Initialize. Through that context,
    /// plug-ins reach the notification, health and media device services and query call states.
    /// </summary>
    public sealed class HeadsetService : IHeadsetService, IDisposable, IHeadsetIntegrationContext
    {
        /// <summary>
        /// Set by Dispose(bool). Once it is true, later Dispose calls return at the first check
        /// without touching the controllers again.
        /// </summary>
        private bool _disposed;
        private readonly LogWriter _log;
        private readonly DirectoryInfo _applicationDirectory;

        /// <summary>
        /// Keys are the display names from _supportedHeadsets. All access from more than one thread
        /// locks on this dictionary itself. Add throws on a duplicate key, and TryLoadAssembly's
        /// catch turns that into a logged warning and a false result.
        /// </summary>
        private readonly IDictionary<string, IHeadsetController> _headsets = new Dictionary<string, IHeadsetController>();
        /// <summary>
        /// A fixed list, walked in order by LoadHeadsets. Each entry names a DLL expected in
        /// _applicationDirectory and the full name of the type to instantiate from it.
        /// </summary>
        private readonly List<HeadsetAssemblyInfo> _supportedHeadsets;

        /// <summary>
        /// Holds 0 or 1 and, outside the constructor, is only read or changed through Interlocked.
        /// Deactivate's CompareExchange moves it from 0 to 1. The unload's finally block moves it
        /// back to 0. While it is 1, Activate queues itself instead of loading.
        /// </summary>
        private long _stopping;
        /// <summary>
        /// Holds 0 or 1. Activate sets it to 1 when it arrives during a stop. A second Deactivate
        /// during the same stop clears it. The unload's finally block takes it atomically and, if
        /// it was 1, calls Activate once the stop is complete.
        /// </summary>
        private long _startRequestQueued;
        /// <summary>
        /// Read once in the constructor, so a changed setting takes effect only for a new instance.
        /// When false, Activate returns at its first check and nothing is ever loaded.
        /// </summary>
        private readonly bool _enabled;

        /// <summary>
        /// Carries every controller's HeadsetEvent, with the raising controller kept as sender.
        /// Dispose removes all subscribers.
        /// </summary>
        public event EventHandler<HeadsetActionEventArgs> HeadsetEvent;

        /// <summary>
        /// The constructor only prepares state and reads the setting. No plug-in is loaded until
        /// Activate runs.
        /// </summary>
        public HeadsetService()
        {
            IsActive = false;

            _stopping = 0;
            _startRequestQueued = 0;

            _log = Platform.Current.GetLogWriter("Headset")["HeadsetService"];
            _log.Level = LogLevel.Verbose;

            // Plug-in DLLs are resolved against the folder of the entry assembly, not the current
            // working directory. This folder is also where the path-loaded reference in
            // CheckIfAssemblyIsLoaded is looked up.
            _applicationDirectory = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));

            // Each entry is display name, DLL file name and full type name. The display name is
            // the dictionary key and the name used in logs. The type named last must implement
            // IHeadsetController and have a parameterless constructor for
            // Activator.CreateInstance.
            _supportedHeadsets = new List<HeadsetAssemblyInfo>
            {
                new HeadsetAssemblyInfo("Jabra SDK", "LanbeNo.Ui.Jabra.dll", "LanbeNo.Ui.Jabra.Jabra"),
                new HeadsetAssemblyInfo("Kunado BusyLight SDK", "LanbeNo.Ui.KuandoBusyLight.dll", "LanbeNo.Ui.KuandoBusyLight.BusyLight"),
                new HeadsetAssemblyInfo("Plantronics SDK", "LanbeNo.Ui.Plantronics.dll", "LanbeNo.Ui.Plantronics.Plantronics"),
                new HeadsetAssemblyInfo("Sennheiser SDK", "LanbeNo.Ui.Sennheiser.dll", "LanbeNo.Ui.Sennheiser.Sennheiser"),
                new HeadsetAssemblyInfo("Yealink SDK", "LanbeNo.Ui.Yealink.dll", "LanbeNo.Ui.Yealink.Yealink"),
            };

            // The setting is read from section "Headset", key "ServiceActivated". When it is
            // absent, the service defaults to enabled.
            _enabled = LanbeNoSettings.GetSetting<bool>("Headset", "ServiceActivated", true);
        }

        public bool Enabled => _enabled;

        public bool IsActive { get; private set; }

        /// <summary>
        /// An immutable triple describing one plug-in. ToString returns the display name, so an
        /// entry shows by that name wherever it is converted to text.
        /// </summary>
        private class HeadsetAssemblyInfo
        {
            public HeadsetAssemblyInfo(string name, string filename, string typeName)
            {
                Name = name;
                Filename = filename;
                TypeName = typeName;
            }

            public string Name { get; }

            public string Filename { get; }

            public string TypeName { get; }

            public override string ToString()
            {
                return Name;
            }
        }

        #region Private Logic

        private bool CheckIfAssemblyIsLoaded(AssemblyName assemblyName, Assembly[] loadedAssemblies)
        {
            var result = false;

            // With a null loaded-assemblies array, every reference reports false here. That
            // rejects any plug-in that has references at all.
            if (assemblyName != null && loadedAssemblies != null && loadedAssemblies.Length > 0)
            {
                var isLoaded = false;

                foreach (var loadedAssembly in loadedAssemblies)
                {
                    // Skip null entries
                    if (loadedAssembly == default(Assembly)) continue;
                    
                    // GetName is taken per entry, and the loop stops at the first match. One
                    // loaded assembly that passes the rule is enough, even if older copies with
                    // the same name are also loaded.
                    var loadedAssemblyName = loadedAssembly.GetName();
                    if (loadedAssemblyName.Name == assemblyName.Name && loadedAssemblyName.Version >= assemblyName.Version)
                    {
                        isLoaded = true;
                        break;
                    }
                }

                if (isLoaded)
                {
                    result = true;
                }
                else
                {
                    try
                    {
                        Assembly assembly = null;


                        // This one referenced name is not bound by the runtime. It is loaded by
                        // path from the application folder and counts as missing when that file is
                        // absent. The early return skips the version checks and logs nothing here,
                        // so the warning comes from the caller.
                        if (assemblyName.Name == "JabraHidTelephonyApi")
                        {
                            var p = Path.Combine(_applicationDirectory.FullName, "JabraHidTelephonyApi.dll");
                            if (File.Exists(p) == false)
                            {
                                return false;
                            }

                            // LoadFrom gives the file on disk. Its name and version still go
                            // through the same comparison below, so an older DLL at that path is
                            // rejected.
                            assembly = Assembly.LoadFrom(p);
                        }
                        else
                        {
                            // By name, as the runtime binds it: the framework's assemblies, then
                            // the application's folder, whatever the current directory.
                            assembly = Assembly.Load(assemblyName);
                        }

                        // Assembly.Load signals a missing or unloadable assembly by throwing. That
                        // path ends in the catch below with result false and an error logged. It
                        // does not reach the null check.
                        if (assembly != null)
                        {
                            var name = assembly.GetName();
                            // The assembly the runtime bound is checked against the same name and
                            // version rule as above.
                            if (name.Name == assemblyName.Name && name.Version >= assemblyName.Version)
                                result = true;
                            else if (name.Name != assemblyName.Name)
                                _log.Warn($"  Failed to load assembly since loaded assembly name is '{name.Name}' and reference assembly name is '{assemblyName.Name}'.");
                            else if (name.Version < assemblyName.Version)
                                _log.Warn($"  Failed to load assembly since loaded assembly version is '{name.Version}' and reference assembly version is '{assemblyName.Version}'.");
                            else
                                _log.Warn("  Failed to load assembly for unknown reason.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from either load path, including a file that is not a
                        // valid assembly, counts as a missing reference.
                        result = false;
                        _log.Error($"Failed loading assembly reference {assemblyName.Name}", ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Combines the per-reference checks with AND and stops at the first failure, logging that
        /// reference. For example, with references A, B and C where B fails, A and B are checked
        /// and C is never checked or loaded. A null or empty reference list gives true, because
        /// there is nothing to require.
        /// </summary>
        private bool CheckIfRefrenceAssembliesLoaded(AssemblyName[] referencedAssemblies, Assembly[] loadedAssemblies)
        {
            var result = true;
            if (referencedAssemblies != null && referencedAssemblies.Any())
            {
                //This step needs to be done to make sure the assemblies are actually loaded
                foreach (AssemblyName referencedAssembly in referencedAssemblies)
                {
                    // With the break right after, result turns false exactly when the current
                    // reference fails. Earlier successes cannot hide a failure.
                    result &= CheckIfAssemblyIsLoaded(referencedAssembly, loadedAssemblies);
                    if (!result)
                    {
                        _log.Warn($"Reference assembly {referencedAssembly.FullName} version {referencedAssembly.Version} has not been loaded.");
                        break;
                    }
                }
            }
            return result;
        }



        /// <summary>
        /// Reads the file version resource of the DLL for log messages only. If reading it throws,
        /// the error is logged and the initial empty string is returned, so the caller's log line
        /// simply shows no version.
        /// </summary>
        private string GetAssemblyFileVersion(string location)
        {
            var result = "";

            try
            {
                result = FileVersionInfo.GetVersionInfo(location).FileVersion;
            }
            catch (Exception ex)
            {
                _log.Error($"Failed to load assembly version information for: '{location}'", ex);
            }

            return result;
        }

        /// <summary>
        /// Loads one plug-in in a fixed order: check the file exists, log its version, LoadFrom,
        /// confirm every referenced assembly resolves, find the type, create it, subscribe to its
        /// event, call Initialize(this), and add it to the dictionary. Any failed step returns
        /// false. Any exception becomes a warning and false. LoadHeadsets ignores the result; the
        /// logs are the only record of why a plug-in is absent.
        /// </summary>
        private bool TryLoadAssembly(string name, string assemblyDllFileName, string typeName)
        {
            var assemblyFile = Path.Combine(_applicationDirectory.FullName, assemblyDllFileName);
            try
            {
                // A missing DLL is treated as a normal case: the plug-in is simply not installed.
                // It is logged as a warning, not an error.
                if (File.Exists(assemblyFile) == false)
                {
                    _log.Warn($"Assembly file '{assemblyFile}' needed for '{name}' does not exist!");
                    return false;
                }

                var vs = GetAssemblyFileVersion(assemblyFile);

                _log.Info($"Attempting to load: {name} : {assemblyFile} version: {vs}");

                var assembly = Assembly.LoadFrom(assemblyFile);

                if (assembly == null)
                {
                    _log.Error($"Failed to load assembly '{assemblyFile}'");
                    return false;
                }

                // References are checked before GetType and CreateInstance. A missing dependency
                // therefore ends here, with the failing reference named in the log.
                var referencedAssemblies = assembly.GetReferencedAssemblies();
                // The snapshot of loaded assemblies is taken once and shared by all reference
                // checks for this plug-in. Assemblies loaded by earlier checks are found through
                // Assembly.Load again instead of this array.
                var loadedAssemblies = AppDomain.CurrentDomain?.GetAssemblies();

                if (!CheckIfRefrenceAssembliesLoaded(referencedAssemblies, loadedAssemblies))
                {
                    _log.Error($"Failed to load assembly '{assemblyFile}' reference assemblies");
                    return false;
                }

                // This GetType overload returns null when no type has that full name, so the null
                // check below covers a misnamed entry.
                var type = assembly.GetType(typeName);

                if (type == null)
                {
                    _log.Error($"Failed to retrieve type information for TypeName='{typeName}' from assembly '{name}' file '{assemblyFile}'");
                    return false;
                }


                // CreateInstance needs a public parameterless constructor; without one it throws
                // into the outer catch. A type that builds but does not implement
                // IHeadsetController goes to the else branch and yields false.
                if (Activator.CreateInstance(type) is IHeadsetController instance)
                {
                    var version = GetAssemblyFileVersion(assembly.Location);

                    // The handler is attached before Initialize, so events the controller raises
                    // while initializing are already forwarded. On a failed Initialize it is
                    // detached again before Dispose, leaving no handler on a discarded instance.
                    instance.HeadsetEvent += OnHeadsetEvent;

                    // The controller receives this service as its IHeadsetIntegrationContext. A
                    // false result means the plug-in is rejected and never enters the dictionary.
                    if (!instance.Initialize(this))
                    {
                        _log.Warn($"Failed to initalize headset integration for '{name}' version '{version}'");

                        instance.HeadsetEvent -= OnHeadsetEvent;
                        instance.Dispose();
                        return false;
                    }


                    _log.Info($"Successfully loaded the {name} version {version}.");
                    // The lock is needed because forwarding methods and DevicesLoaded may read the
                    // dictionary on other threads while LoadHeadsets runs on a pool thread.
                    lock (_headsets)
                    {
                        _headsets.Add(name, instance);
                    }

                    return true;
                }
                else
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Assembly {assembly?.FullName} does not seem to implement IHeadsetController interface");
                }

                return false;
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to load the {name} Assembly '{assemblyFile}'.", ex);
                return false;
            }
        }


        /// <summary>
        /// Runs on a pool thread. It copies and clears the dictionary under the lock, then disposes
        /// each controller outside it. From that point, forwarding methods see no controllers and a
        /// controller's Dispose never runs under the lock. Each Dispose has its own try, so one
        /// failure does not stop the rest. The result is true, including when nothing was loaded.
        /// It is false only if something outside those per-controller blocks throws.
        /// </summary>
        private Task<bool> UnloadHeadsets()
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"Unloading active headsets..");
            return Task.Run(() =>
            {
                try
                {
                    KeyValuePair<string, IHeadsetController>[] headsets;
                    lock (_headsets)
                    {
                        headsets = _headsets.ToArray();
                        _headsets.Clear();
                    }

                    // The empty case still passes through the finally block, so "Done unloading"
                    // is logged either way.
                    if (headsets.Any() == false)
                    {
                        if (_log.IsVerboseEnabled) _log.Verbose($"No active headsets to unload..");
                        return true;
                    }

                    foreach (KeyValuePair<string, IHeadsetController> headset in headsets)
                    {
                        var name = headset.Key;
                        try
                        {
                            if (_log.IsVerboseEnabled) _log.Verbose($"Unloading headset '{name}'");

                            headset.Value.Dispose();

                            if (_log.IsVerboseEnabled) _log.Verbose($"Headset '{name}' unloaded..");
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"Error when disposing headset '{name}'", ex);
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when unloading headsets", ex);
                }
                finally
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Done unloading headsets..");
                }

                // Reached only after the outer catch has logged an exception.
                return false;
            });
        }


        /// <summary>
        /// Runs on a pool thread. IsActive is set first, then each supported plug-in is tried in
        /// list order. Every loaded controller is then told the current login state, so it starts
        /// in step with the client. A failed TryLoadAssembly does not stop later entries. Only an
        /// exception escaping this loop or the login step resets IsActive to false and returns
        /// false.
        /// </summary>
        private Task<bool> LoadHeadsets()
        {
            return Task.Run(() =>
            {
                if (_log.IsVerboseEnabled) _log.Verbose("Loading available headsets..");

                try
                {
                    // Set before any plug-in loads, so forwarding methods start accepting calls at
                    // once. During the load, they reach only the controllers added so far.
                    IsActive = true;

                    foreach (var headsetInfo in _supportedHeadsets)
                    {
                        // The result is not used. Failures are already logged inside
                        // TryLoadAssembly, and the next entry is tried regardless.
                        TryLoadAssembly(headsetInfo.Name, headsetInfo.Filename, headsetInfo.TypeName);
                    }

                    // The login state is read once, so every controller gets the same state even
                    // if login changes during the loop.
                    var isLoggedIn = ClientService.ClientContext.IsLoggedIn;
                    // The login state goes to every loaded controller, functional or not. The
                    // LoggedOn and LoggedOff methods below skip controllers whose IsFunctional is
                    // false.
                    foreach (KeyValuePair<string, IHeadsetController> kvp in _headsets)
                    {
                        // Each controller is isolated, so one that throws does not fail the load
                        // of the others.
                        try
                        {
                            if (isLoggedIn)
                            {
                                kvp.Value.LoggedOn();
                            }
                            else
                            {
                                kvp.Value.LoggedOff();
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.Error($"Exception when forwarding the login state to {kvp.Value.GetType().Name}.", ex);
                        }
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    _log.Error("Error when loading headsets", ex);
                }
                finally
                {
                    if (_log.IsVerboseEnabled) _log.Verbose("Done loading headsets..");
                }

                // Reached only after the catch. A load that threw leaves the service inactive, so
                // a later Activate will try again.
                IsActive = false;
                return false;
            });
        }



        #endregion

        #region Headset Events

        /// <summary>
        /// Re-raises a controller's event with that controller as sender. With no subscribers,
        /// nothing happens.
        /// </summary>
        private void OnHeadsetEvent(object sender, HeadsetActionEventArgs e)
        {
            HeadsetEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// Looks up by display name. An unknown name gives false. The answer is the controller's
        /// HasInitialized, which may differ from the IsFunctional flag the forwarding methods test.
        /// A null name makes Dictionary.TryGetValue throw ArgumentNullException.
        /// </summary>
        public bool IsHeadsetActive(string headset)
        {
            lock (_headsets)
            {
                if (_headsets.TryGetValue(headset, out var value))
                    return value.HasInitialized;
            }

            return false;
        }

        #endregion

        #region IHeadsetIntegration

        /// <summary>
        /// There are four outcomes. Disabled by setting: nothing. Already active with no stop
        /// running: nothing. A stop running: the request is queued for the unload's finally block.
        /// Otherwise: a background load starts and the method returns at once, so "Service
        /// activated" is logged before any plug-in has loaded.
        /// </summary>
        public void Activate()
        {
            if (_enabled == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring request to {nameof(Activate)} service since it is disabled by setting.");
                return;
            }

            // Example: with IsActive true and _stopping at 1, this check fails. The next check
            // then queues the start instead of treating the service as active.
            if (IsActive && Interlocked.Read(ref _stopping) == 0)
            {
                if (_log.IsVerboseEnabled) _log.Verbose("Service already active!");
                return;
            }

            if (Interlocked.Read(ref _stopping) == 1)
            {
                if (_log.IsVerboseEnabled) _log.Verbose("Service was about to stop, so ignoring request..");
                // Only a flag is stored, so several Activate calls during one stop still produce a
                // single restart.
                Interlocked.Exchange(ref _startRequestQueued, 1L);
                return;
            }

            try
            {
                
                if (_log.IsVerboseEnabled) _log.Verbose("Activating service..");
                // The task is not awaited. Exceptions inside LoadHeadsets are caught there. This
                // catch only sees failures raised while starting the task.
                LoadHeadsets().Forget();
            }
            catch (Exception ex)
            {
                _log.Error("Error when activating service", ex);
            }

            if (_log.IsVerboseEnabled) _log.Verbose("Service activated");
        }

        /// <summary>
        /// Does nothing when inactive. The first call while active atomically moves _stopping from
        /// 0 to 1 and starts the unload. A call while a stop is running only cancels a queued
        /// restart. Example: Deactivate, then Activate, which is queued, then Deactivate, which
        /// clears the queue. The service ends inactive.
        /// </summary>
        public void Deactivate()
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Service already deactivated!");
                return;
            }

            // check if service is in the process of deactivating, in that case signal an abort to the UnloadButPossiblyReactivateHeadsets task
            if (Interlocked.CompareExchange(ref _stopping, 1, 0) == 1)
            {
                // Only the queued start is cancelled. The unload already running continues and
                // still resets _stopping in its finally block.
                Interlocked.Exchange(ref _startRequestQueued, 0L);
                if (_log.IsVerboseEnabled) _log.Verbose($"Deactivate was called again while service was stopping. Any scheduled starts has been aborted!");
                return;
            }

            // The unload runs without being awaited, so Deactivate returns before the controllers
            // are disposed. IsActive stays true until the finally block runs.
            UnloadButPossiblyReactivateHeadsets().Forget();
        }

        /// <summary>
        /// Disposes the loaded controllers, then always clears IsActive and the stop flag. It then
        /// runs a queued Activate, if any, so a start requested during the stop is carried out
        /// after it. Errors are logged and swallowed, so the finally block and the restart happen
        /// even when unloading fails.
        /// </summary>
        private async Task UnloadButPossiblyReactivateHeadsets()
        {
            if (_log.IsVerboseEnabled) _log.Verbose($"Stopping service..");
            try
            {
                // Unloading is skipped when no controller is loaded, functional or not. The finally
                // block still marks the service inactive.
                if (DevicesLoaded > 0)
                {
                    // The bool result is not inspected. UnloadHeadsets logs its own failures, and
                    // the finally block below runs either way.
                    await UnloadHeadsets().ConfigureAwait(true);
                }
                else
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"No active devices found when deactivating service..");
                }
            }
            catch (Exception ex)
            {
                _log.Error("Error when deactivating service", ex);
            }
            finally
            {
                // IsActive must be cleared before the queued Activate below runs, because Activate
                // returns early while IsActive is still true and no stop is in progress.
                IsActive = false;

                // The queued flag is read and cleared in one atomic step, so the same request
                // cannot be replayed twice.
                var queuedStarted = Interlocked.CompareExchange(ref _startRequestQueued, 0L, 1L) == 1L;
                // _stopping is reset before the queued Activate below. If it were still 1,
                // Activate would only queue itself again, and no unload would be left to run it.
                if (Interlocked.CompareExchange(ref _stopping, 0, 1) == 1)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Service stopped");
                }

                if (queuedStarted)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose("Requesting automatic activation following completion of deactivate");
                    Activate();
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose("Service deactivated");
        }

        /// <summary>
        /// Counts every controller in the dictionary, functional or not. It is read under the lock
        /// so it matches the dictionary's state at one moment.
        /// </summary>
        public int DevicesLoaded
        {
            get
            {
                lock (_headsets)
                {
                    return _headsets.Count;
                }
            }
        }

        /// <summary>
        /// True when at least one loaded controller reports IsFunctional. An empty dictionary gives
        /// false. IsFunctional is evaluated while the dictionary lock is held.
        /// </summary>
        public bool HasActiveDevices()
        {
            lock (_headsets)
            {
                if (_headsets.Any())
                {
                    foreach (KeyValuePair<string, IHeadsetController> kvp in _headsets)
                    {
                        if (kvp.Value.IsFunctional) return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True as soon as one functional controller reports its active device as muted. The
        /// &amp;&amp; short-circuits, so controllers that are not functional are never asked. With
        /// no controllers loaded, the result is false.
        /// </summary>
        public bool IsAnyActiveDevicesMuted()
        {
            var result = false;

            if (DevicesLoaded > 0)
            {
                foreach (KeyValuePair<string, IHeadsetController> kvp in _headsets)
                {
                    if (kvp.Value.IsFunctional && kvp.Value.IsActiveDeviceMuted())
                    {
                       
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        #region Call Events

        /// <summary>
        /// All forwarding methods share this pattern. First, they ignore the call while the service
        /// is inactive. Then they copy the dictionary under the lock and call controllers outside
        /// it, so a slow controller never blocks loading or unloading. Null or non-functional
        /// controllers are skipped. Each call has its own try, so a throwing controller neither
        /// stops the others nor reaches the caller.
        /// </summary>
        public void MuteCall(string callId, bool mute)
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(MuteCall)}('{callId}', '{mute}') because headset service is not active");
                return;
            }

            // A whitespace-only call id counts as missing. This is logged as a warning rather than
            // at verbose level, because it points to a bad caller.
            if (string.IsNullOrWhiteSpace(callId))
            {
                _log.Warn($"Ignoring {nameof(MuteCall)}('{callId}', '{mute}') because no callId was specified.");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                // The copy fixes the set of controllers for this call. Controllers added or
                // removed by a concurrent load or unload affect only later calls.
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(MuteCall)}('{callId}', '{mute}') because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(MuteCall)}('{callId}', '{mute}')");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                // Both guards are tested on the copied entry. A controller that is loaded but
                // reports IsFunctional false is skipped and logged at verbose level.
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(MuteCall)}('{callId}', '{mute}') because {kvp.Key} is not functional");
                    continue;
                }
                
                try
                {
                    kvp.Value.MuteCall(callId, mute);
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(MuteCall)}-event to {kvp.Key}.", ex);
                }
            }
            
            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(MuteCall)}('{callId}', '{mute}') completed");

        }

        /// <summary>
        /// Uses the MuteCall pattern. Only the call id is validated: remoteAddress and remoteName
        /// are passed to each controller unchanged, even when null or empty.
        /// </summary>
        public void IncomingCall(string callId, string remoteAddress, string remoteName)
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(IncomingCall)}('{callId}', '{remoteAddress}', '{remoteName}') because headset service is not active");
                return;
            }

            if (string.IsNullOrWhiteSpace(callId))
            {
                _log.Warn($"Ignoring {nameof(IncomingCall)}('{callId}', '{remoteAddress}', '{remoteName}') because no callId was specified.");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(IncomingCall)}('{callId}', '{remoteAddress}', '{remoteName}') because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(IncomingCall)}('{callId}', '{remoteAddress}', '{remoteName}')");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                var name = kvp.Key;
                var controller = kvp.Value;
                
                if (controller == default(IHeadsetController) || controller.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(IncomingCall)}('{callId}', '{remoteAddress}', '{remoteName}') because {name} is not functional");
                    continue;
                }

                try
                {
                    // The exception log below names the controller by its runtime type, while the
                    // skip log above uses the dictionary key.
                    controller.IncomingCall(callId, remoteAddress, remoteName);
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(IncomingCall)}-event to {controller.GetType().Name}.", ex);
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(IncomingCall)}('{callId}', '{remoteAddress}', '{remoteName}') completed");
        }

        /// <summary>
        /// Uses the same gates and per-controller isolation as IncomingCall. It forwards to
        /// OutgoingCall with the same three arguments unchanged.
        /// </summary>
        public void OutgoingCall(string callId, string remoteAddress, string remoteName)
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(OutgoingCall)}('{callId}', '{remoteAddress}', '{remoteName}') because headset service is not active");
                return;
            }

            if (string.IsNullOrWhiteSpace(callId))
            {
                _log.Warn($"Ignoring {nameof(OutgoingCall)}('{callId}', '{remoteAddress}', '{remoteName}') because no callId was specified.");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(OutgoingCall)}('{callId}', '{remoteAddress}', '{remoteName}') because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(OutgoingCall)}('{callId}', '{remoteAddress}', '{remoteName}')");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                var name = kvp.Key;
                var controller = kvp.Value;

                if (controller == default(IHeadsetController) || controller.IsFunctional == false)
                {

                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(OutgoingCall)}('{callId}', '{remoteAddress}', '{remoteName}') because {name} is not functional");
                    continue;
                }

                try
                {
                    controller.OutgoingCall(callId, remoteAddress, remoteName);
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(OutgoingCall)}-event to {controller.GetType().Name}.", ex);
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(OutgoingCall)}('{callId}', '{remoteAddress}', '{remoteName}') completed");
        }

        /// <summary>
        /// Uses the MuteCall pattern. Each functional controller receives AnsweredCall with the
        /// call id.
        /// </summary>
        public void CallAnswered(string callId)
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallAnswered)}('{callId}') because headset service is not active");
                return;
            }

            if (string.IsNullOrWhiteSpace(callId))
            {
                _log.Warn($"Ignoring {nameof(CallAnswered)} because no callId was specified.");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallAnswered)}('{callId}') because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(CallAnswered)}('{callId}')");

            foreach (KeyValuePair < string,IHeadsetController> kvp in headsetControllers)
            {
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {

                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallAnswered)}('{callId}') because {kvp.Key} is not functional");
                    continue;
                }

                try
                {
                    kvp.Value.AnsweredCall(callId);
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(CallAnswered)}-event to {kvp.Value.GetType().Name}.", ex);
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(CallAnswered)}('{callId}') completed");
        }

        /// <summary>
        /// Uses the MuteCall pattern. Each functional controller receives TerminateCall with the
        /// call id.
        /// </summary>
        public void CallTerminated(string callId)
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallTerminated)}('{callId}') because headset service is not active");
                return;
            }

            if (string.IsNullOrWhiteSpace(callId))
            {
                _log.Warn($"Ignoring {nameof(CallTerminated)} because no callId was specified.");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallTerminated)}('{callId}') because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(CallTerminated)}('{callId}')");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallTerminated)}('{callId}') because {kvp.Key} is not functional");
                    continue;
                }

                try
                {
                    kvp.Value.TerminateCall(callId);
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(CallTerminated)}-event to {kvp.Value.GetType().Name}.", ex);
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(CallTerminated)}('{callId}') completed");
        }

        /// <summary>
        /// Uses the MuteCall pattern. Each functional controller receives HoldCall with the call
        /// id.
        /// </summary>
        public void CallHeld(string callId)
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallHeld)}('{callId}') because headset service is not active");
                return;
            }

            if (string.IsNullOrWhiteSpace(callId))
            {
                _log.Warn($"Ignoring {nameof(CallHeld)} because no callId was specified.");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallHeld)}('{callId}') because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(CallHeld)}('{callId}')");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallHeld)}('{callId}') because {kvp.Key} is not functional");
                    continue;
                }

                try
                {
                    kvp.Value.HoldCall(callId);
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(CallHeld)}-event to {kvp.Value.GetType().Name}.", ex);
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(CallHeld)}('{callId}') completed");
        }

        /// <summary>
        /// Uses the MuteCall pattern. Each functional controller receives ResumeCall with the call
        /// id.
        /// </summary>
        public void CallResumed(string callId)
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallResumed)}('{callId}') because headset service is not active");
                return;
            }

            if (string.IsNullOrWhiteSpace(callId))
            {
                _log.Warn($"Ignoring {nameof(CallResumed)} because no callId was specified.");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallResumed)}('{callId}') because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(CallResumed)}('{callId}') signalling active headsets");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(CallResumed)}('{callId}') because {kvp.Key} is not functional");
                    continue;
                }

                try
                {
                    kvp.Value.ResumeCall(callId);
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(CallResumed)}-event to {kvp.Value.GetType().Name}.", ex);
                }
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(CallResumed)}('{callId}') completed");
        }


        #endregion

        #region Client Events

        /// <summary>
        /// Uses the MuteCall pattern without an id check, because there is no argument. Unlike the
        /// login step in LoadHeadsets, controllers that are not functional are skipped here. The
        /// final message is logged at debug level, not verbose.
        /// </summary>
        public void LoggedOn()
        {

            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(LoggedOn)}() because headset service is not active");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(LoggedOn)}() because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(LoggedOn)}() signaling active headsets about logon");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(LoggedOn)}() because {kvp.Key} is not functional");
                    continue;
                }

                try
                {
                    kvp.Value.LoggedOn();
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(LoggedOn)}-event to {kvp.Value.GetType().Name}.", ex);
                }
            }

            if (_log.IsDebugEnabled) _log.Debug($"{nameof(LoggedOn)}() completed");
        }

        /// <summary>
        /// The counterpart of LoggedOn, with the same gates and the same skipping of non-functional
        /// controllers. It forwards LoggedOff to each remaining controller.
        /// </summary>
        public void LoggedOff()
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(LoggedOff)}() because headset service is not active");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(LoggedOff)}() because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(LoggedOff)}() signaling active headsets about loggoff");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(LoggedOff)}() because {kvp.Key} is not functional");
                    continue;
                }

                try
                {
                    kvp.Value.LoggedOff();
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(LoggedOff)}-event to {kvp.Value.GetType().Name}.", ex);
                }
            }

            if (_log.IsDebugEnabled) _log.Debug($"{nameof(LoggedOff)}() completed");
        }

        #endregion

        #region Sound Playback Events

        /// <summary>
        /// Takes no arguments, so only the active check and the empty check apply. Each functional
        /// controller receives StartSoundPlayback, and errors are isolated per controller.
        /// </summary>
        public void StartSoundPlayback()
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(StartSoundPlayback)}() because headset service is not active");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(StartSoundPlayback)}() because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(StartSoundPlayback)}() signaling active headsets about sound manager playing");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(StartSoundPlayback)}() because {kvp.Key} is not functional");
                    continue;
                }

                try
                {
                    kvp.Value.StartSoundPlayback();
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(StartSoundPlayback)}-event to {kvp.Value.GetType().Name}.", ex);
                }
            }

            if (_log.IsDebugEnabled) _log.Debug($"{nameof(StartSoundPlayback)}() completed");
        }

        /// <summary>
        /// The counterpart of StartSoundPlayback, with the same gates. Each functional controller
        /// receives StopSoundPlayback.
        /// </summary>
        public void StopSoundPlayback()
        {
            if (IsActive == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(StopSoundPlayback)}() because headset service is not active");
                return;
            }

            IEnumerable<KeyValuePair<string, IHeadsetController>> headsetControllers;
            lock (_headsets)
            {
                headsetControllers = _headsets.ToArray();
            }

            if (headsetControllers.Any() == false)
            {
                if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(StopSoundPlayback)}() because no headset controllers are loaded");
                return;
            }

            if (_log.IsVerboseEnabled) _log.Verbose($"{nameof(StopSoundPlayback)}() signaling active headsets about sound manager playing");

            foreach (KeyValuePair<string, IHeadsetController> kvp in headsetControllers)
            {
                if (kvp.Value == default(IHeadsetController) || kvp.Value.IsFunctional == false)
                {
                    if (_log.IsVerboseEnabled) _log.Verbose($"Ignoring {nameof(StopSoundPlayback)}() because {kvp.Key} is not functional");
                    continue;
                }

                try
                {
                    kvp.Value.StopSoundPlayback();
                }
                catch (Exception ex)
                {
                    _log.Error($"Exception when forwarding {nameof(StopSoundPlayback)}-event to {kvp.Value.GetType().Name}.", ex);
                }
            }

            if (_log.IsDebugEnabled) _log.Debug($"{nameof(StopSoundPlayback)}() completed");
        }

        #endregion

        #region IHeadsetIntegrationContext Properties

        /// <summary>
        /// These explicit members are read from ClientService.ClientContext on every access.
        /// Controllers therefore always see the current services, not ones captured when Initialize
        /// was called.
        /// </summary>
        INotificationService IHeadsetIntegrationContext.NotificationService => ClientService.ClientContext.NotificationService;

        IHealthService IHeadsetIntegrationContext.HealthService => ClientService.ClientContext.HealthService;

        IMediaDeviceManager IHeadsetIntegrationContext.MediaDeviceManager => ClientService.ClientContext.MediaDeviceManager;

        #endregion

        #region IHeadsetIntegrationContext Methods

        /// <summary>
        /// Maps the client's state for one call to the plug-in enum. With no current user or no
        /// call with that id, the result is Disconnected. A call without a connected member is also
        /// Disconnected. Ringback maps to Proceeding, and the other listed values map to their
        /// same-named members. For example, a call whose connected member is in Ringback returns
        /// WPSPCallState.Proceeding.
        /// </summary>
        WPSPCallState IHeadsetIntegrationContext.GetCallState(string callId)
        {
            var call = ClientService.ClientContext.CurrentUser?.CallService.GetCallWithId(callId);

            if (call == default(ICall))
            {
                return WPSPCallState.Disconnected;
            }

            // The state is taken from the call's connected member only. A missing member falls
            // back to Disconnected through ??.
            SPCallState callState = call.ConnectedMember?.CallState ?? SPCallState.Disconnected;

            switch (callState)
            {
                case SPCallState.DoNotDisturb:
                    return WPSPCallState.DoNotDisturb;
                case SPCallState.CircuitBusy:
                    return WPSPCallState.CircuitBusy;
                case SPCallState.Idle:
                    return WPSPCallState.Idle;
                case SPCallState.Ringing:
                    return WPSPCallState.Ringing;
                case SPCallState.Ringback:
                    return WPSPCallState.Proceeding;
                case SPCallState.Connected:
                    return WPSPCallState.Connected;
                case SPCallState.RemoteConferenceMember:
                    return WPSPCallState.RemoteConferenceMember;
                case SPCallState.AwayFromPhone:
                    return WPSPCallState.AwayFromPhone;
                case SPCallState.Disconnected:
                    return WPSPCallState.Disconnected;
                // Any SPCallState value not listed above reports Disconnected.
                default:
                    return WPSPCallState.Disconnected;
            }
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// The usual public Dispose. It does the managed cleanup and tells the garbage collector to
        /// skip finalization for this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, the dictionary is copied and cleared under the lock. Each
        /// controller is then detached from OnHeadsetEvent and disposed outside the lock, each in
        /// its own try, so one failure does not stop the rest. Null entries are skipped.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (_log.IsVerboseEnabled) _log.Verbose("Disposing");

            if (disposing)
            {
                IEnumerable<KeyValuePair<string, IHeadsetController>> headsets;
                lock (_headsets)
                {
                    headsets = _headsets.ToArray();
                    _headsets.Clear();
                }

                foreach (var kvp in headsets)
                {
                    if (kvp.Value != default(IHeadsetController))
                    {
                        try
                        {
                            // The handler is removed before Dispose, so a controller raising an
                            // event while shutting down no longer reaches HeadsetEvent.
                            kvp.Value.HeadsetEvent -= OnHeadsetEvent;
                            kvp.Value.Dispose();
                        }
                        catch (Exception ex)
                        {
                            _log.Error("Error when disposing headset..", ex);
                        }
                    }
                }

                // Clearing the event drops every outside subscriber, so nothing reaches them after
                // disposal.
                HeadsetEvent = null;
            }

            // After a call with disposing true, later Dispose calls return at the first check.
            _disposed = disposing;

            if (_log.IsVerboseEnabled) _log.Verbose($"Disposed");
        }

        #endregion

        #endregion
    }
}
