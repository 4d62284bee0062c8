/*
 * Loads up to three media player remote plugins from DLLs next to the entry assembly, each on its
 * own background task and each switched by a setting, and keeps those that initialize in a shared
 * list. Stop pauses whichever loaded players report Playing and records them, and a later Play
 * resumes only the recorded ones, so playback the user stopped themselves is left alone. When any
 * player is loaded, Play and Stop calls are chained onto one task, so their work runs one after
 * another in call order while the callers return at once. MediaState reports Playing if any loaded
 * player is playing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace LanbeNo.Ui.Services
{
    public class RemoteMediaPlayerService : IRemoteMediaPlayerService, IMediaPlayerController, IDisposable
    {
        private readonly LogWriter _log = Platform.Current.GetLogWriter("MediaPlayerRemote")["Service"];
        /// <summary>
        /// This list's lock also guards _lastMediaTask, so checking for players and extending the
        /// task chain happen as one step.
        /// </summary>
        private readonly List<IMediaPlayerRemote> _remoteMediaPlayers = new List<IMediaPlayerRemote>();
        // List of playerTypes stopped byt us...
        private readonly List<IMediaPlayerRemote> _playersStoppedByUs = new List<IMediaPlayerRemote>();
        // Last queued Play/Stop work; guarded by the _remoteMediaPlayers lock so calls run in order.
        private Task _lastMediaTask = Task.CompletedTask;
        /// <summary>
        /// Base folder for every plugin path built in TryLoadAssembly.
        /// </summary>
        private readonly DirectoryInfo _applicationDirectory;
        private bool _disposed;

        public RemoteMediaPlayerService()
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("Initializing remote mediaplayer service using thread");

            // Plugins are found beside the entry assembly rather than in the working directory.
            _applicationDirectory = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
            // While the client is shutting down nothing is loaded, so the list stays empty and
            // Play and Stop do nothing.
            if (!ClientService.ClientContext.IsClientPendingShutdown)
                TryLoadAssembliesAsync();
            
        }

        private void TryLoadAssembliesAsync()
        {
            // GetSetting defaults to true here, so a missing setting leaves the plugin enabled.
            if (LanbeNoSettings.GetSetting("mediaplayers", "EnableWMP", true))
            {
                // Forget starts the load without waiting. A player joins the list only when its
                // own task finishes, so a Play or Stop called before then finds no players and is
                // dropped.
                TryLoadAssemblyAsync("Windows Media Player Remote Control", "LanbeNo.Ui.Media.Remotes.WindowsMediaPlayer.dll",
                    "LanbeNo.Ui.Media.Remotes.WindowsMediaPlayer.WindowsMediaPlayerRemote").Forget();
            }
            else
            {
                _log.Info("Windows Media Player integration has been disabled by user settings");
            }

            if (LanbeNoSettings.GetSetting("mediaplayers", "EnableiTunes", true))
            {
                TryLoadAssemblyAsync("iTunes Remote Control", "LanbeNo.Ui.Media.Remotes.ITunes.dll",
                    "LanbeNo.Ui.Media.Remotes.ITunes.ITunesMediaPlayerRemote").Forget();
            }
            else
            {
                _log.Info("iTunes integration has been disabled by user settings");
            }

            if (LanbeNoSettings.GetSetting("mediaplayers", "EnableSpotify", true))
            {
                TryLoadAssemblyAsync("Spotify Remote Control", "LanbeNo.Ui.Media.Remotes.Spotify.dll",
                        "LanbeNo.Ui.Media.Remotes.Spotify.SpotifyRemote").Forget();
            }
            else
            {
                _log.Info("Spotify integration has been disabled by user settings");
            }
        }

        /// <summary>
        /// Runs TryLoadAssembly on the thread pool; its true or false result is not passed on.
        /// </summary>
        private Task TryLoadAssemblyAsync(string name, string assemblyDllFileName, string remoteControllerTypeName, bool verifyReferencedAssemblies = false)
        {
            return Task.Run(() =>
            {
                TryLoadAssembly(name, assemblyDllFileName, remoteControllerTypeName, verifyReferencedAssemblies);
            });
        }

        /// <summary>
        /// Each step that fails logs and returns false, and any exception is caught and logged as a
        /// warning. Only a player that passes InitializeRemote is added to the list.
        /// </summary>
        private bool TryLoadAssembly(string name, string assemblyDllFileName, string remoteControllerTypeName, bool verifyReferencedAssemblies = false)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose("Attempting to load assembly " + name);

            try
            {
                var wmpModuleFileName = Path.Combine(_applicationDirectory.FullName, assemblyDllFileName);
                // A missing plugin file is logged as a warning, not an error, and loading stops
                // there.
                if (!File.Exists(wmpModuleFileName))
                {
                    _log.Warn($"Assembly file '{wmpModuleFileName}' needed for '{name}' does not exist!");
                    return false;
                }
                // Load the assembly
                var library = Assembly.LoadFrom(wmpModuleFileName);
                if (library == null)
                {
                    _log.Error($"Failed to load assembly '{wmpModuleFileName}'");
                    return false;
                }

                // Check referenced assemblies, currently not needed as all assemblies are consolidated runtime package...
                if (verifyReferencedAssemblies)
                {
                    var referencedAssemblies = library.GetReferencedAssemblies();
                    // If there is no current domain this is null, and CheckIfAssemblyIsLoaded then
                    // returns false for each reference, so the load fails whenever any reference
                    // is present.
                    var loadedAssemblies = AppDomain.CurrentDomain?.GetAssemblies();
                    if (!CheckIfRefrenceAssembliesLoaded(referencedAssemblies, loadedAssemblies))
                    {
                        _log.Error($"Failed to load assembly '{ assemblyDllFileName }' reference assemblies");
                        return false;
                    }
                }
                
                // Retrieve the type we need for createing our instance of IMediaPlayerRemote
                var remoteType = library.GetType(remoteControllerTypeName);
                if (remoteType == null)
                {
                    _log.Error($"Failed to retrieve type information for TypeName='{ remoteControllerTypeName }' from assembly '{ name }' file '{ assemblyDllFileName }'");
                    return false;
                }

                // Now cast it...
                var mediaPlayer = Activator.CreateInstance(remoteType) as IMediaPlayerRemote;
                // The as cast gives null for a type that does not implement IMediaPlayerRemote; a
                // type that cannot be created at all throws instead and ends in the catch below.
                if (mediaPlayer == null)
                {
                    _log.Error($"Type '{ remoteType.Name }' does not implement interface '{ typeof(IMediaPlayerRemote).FullName }'");
                    return false;
                }
                // And initialize let it initialize
                if (!mediaPlayer.InitializeRemote())
                {
                    // The player never reaches the list, so it is disposed here or nothing else
                    // would dispose it.
                    _log.Error($"Could not Initialize remote '{ remoteType.Name}");
                    mediaPlayer.Dispose();
                    return false;
                }

                // When we have loaded all, well add this to the list so the client can use them...
                lock (_remoteMediaPlayers)
                {
                    // The three load tasks can add at the same time, and Play, Stop and
                    // GetPlayingMediaPlayers read this list.
                    _remoteMediaPlayers.Add(mediaPlayer);
                }

                // The file version is used only for the verbose log line below.
                var fvi = FileVersionInfo.GetVersionInfo(library.Location);
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"Successfully loaded the " + name + " version " + fvi.FileVersion + ".");

                return true;
            }
            catch (Exception ex)
            {
                _log.Warn($"Failed to load the { name } Assembly '{ assemblyDllFileName }'.", ex);
                return false;
            }
        }


        /// <summary>
        ///     Checks and tries to load AssemblyName if not allready did that.
        /// </summary>
        /// <param name="assemblyName">Assemblyname to verify if loaded ok.</param>
        /// <param name="loadedAssemblies">List of already loaded assemblies.</param>
        /// <returns></returns>
        private bool CheckIfAssemblyIsLoaded(AssemblyName assemblyName, Assembly[] loadedAssemblies)
        {
            // Stays false for a null name or a null or empty list of loaded assemblies.
            bool result = false;
            if (assemblyName != null && loadedAssemblies != null && loadedAssemblies.Length > 0)
            {
                bool found = false;
                foreach (var assembly in loadedAssemblies)
                {
                    if (assembly != null)
                    {
                        var loadedName = assembly.GetName();
                        // Matches by simple name with a version at least as high as the reference.
                        // For example, a reference to 2.0 is satisfied by a loaded 2.1 but not by
                        // 1.9.
                        if (loadedName.Name == assemblyName.Name && loadedName.Version >= assemblyName.Version)
                        {
                            found = true;
                            break;
                        }
                    }
                }
                
                if (found)
                {
                    result = true;
                }
                else
                {
                    // Lets give it a shot assembly could be referenced by name only...
                    try
                    {
                        // Loads by bare file name built from the simple name; a load failure
                        // throws and is logged as an error below.
                        var loadedAssembly = Assembly.LoadFrom(assemblyName.Name + ".dll");
                        if (loadedAssembly != null)
                        {
                            var loadedName = loadedAssembly.GetName();
                            // The same name and version rule as the search above decides whether
                            // the freshly loaded assembly counts.
                            if (loadedName.Name == assemblyName.Name && loadedName.Version >= assemblyName.Version)
                            {
                                result = true;
                            }
                            else if (loadedName.Name != assemblyName.Name)
                            {
                                _log.Warn($"  Failed to load assembly since loaded assembly name is '{ loadedName.Name }' and reference assembly name is '{ assemblyName.Name }'.");
                            }
                            else if (loadedName.Version < assemblyName.Version)
                            {
                                _log.Warn($"  Failed to load assembly since loaded assembly version is '{ loadedName.Version }' and reference assembly version is '{ assemblyName.Version }'.");
                            }
                            else
                            {
                                _log.Warn("  Failed to load assembly for unknown reason.");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        result = false;
                        _log.Error($"Failed loading assembly reference { assemblyName.Name }", ex);
                    }
                }
            }
            return result;
        }


        /// <summary>
        ///     Verifys that referenced assemblies are Already loaded or (if possible) can be loaded in current AppDomain
        /// </summary>
        /// <param name="referencedAssemblies">Referenced Assemblies by base assemblys</param>
        /// <param name="loadedAssemblies">List of already loaded assemblys.</param>
        /// <returns></returns>
        private bool CheckIfRefrenceAssembliesLoaded(AssemblyName[] referencedAssemblies, Assembly[] loadedAssemblies)
        {
            // Starts true, so a null or empty reference list passes.
            bool result = true;
            if (referencedAssemblies!=null && referencedAssemblies.Length>0)
            {
                foreach (var rfAssem in referencedAssemblies)
                {
                    // Stops at the first reference that fails, so later references are not checked
                    // or loaded.
                    result = result && CheckIfAssemblyIsLoaded(rfAssem, loadedAssemblies);
                    if (!result)
                        break;
                }
            }

            return result;
        }

        #region IMediaPlayerController

        /// <summary>
        ///     Starts media playback on the softphone
        /// </summary>
        public void Play()
        {
            // Holding the lock across the check and the task swap keeps two callers from chaining
            // onto the same previous task.
            lock (_remoteMediaPlayers)
            {
                if (_remoteMediaPlayers.Any())
                {
                    _log?.Verbose("Play()");
                    // ContinueWith with no options runs even if the earlier work faulted, and
                    // Unwrap makes the chain wait for PlayAsync's inner task. For example, Stop
                    // then Play in quick succession: Play's work starts only after StopAsync has
                    // recorded the players it paused, so it sees them.
                    _lastMediaTask = _lastMediaTask.ContinueWith(_ => PlayAsync(), TaskScheduler.Default).Unwrap();
                    _lastMediaTask.Forget();
                }
            }
        }

        /// <summary>
        ///     Starts playing media asynchronously
        /// </summary>
        private Task PlayAsync()
        {
            return Task.Run(() =>
            {
                _log?.Verbose("PlayAsync()");
                // The copy is taken before the clear below, so the players to resume survive it.
                var remoteMediaPlayersStoppedByUs = new List<IMediaPlayerRemote>(_playersStoppedByUs);

                var areWeResumingMediaPlayersPausedByUs = remoteMediaPlayersStoppedByUs.Count > 0; 

                lock (_playersStoppedByUs)
                {
                    _log?.Verbose("Clearing players stopped by us");
                    _playersStoppedByUs.Clear();
                }

                if (areWeResumingMediaPlayersPausedByUs)
                {
                    // We stopped any players playing, so resuming those again...
                    _log?.Verbose($"{ remoteMediaPlayersStoppedByUs.Count } players to start.");
                    foreach (var mediaPlayer in remoteMediaPlayersStoppedByUs)
                    {
                        _log?.Verbose("Calling '" + mediaPlayer.Name + "' to Play()...");
                        // Play is called on each recorded player, whatever its state is now.
                        mediaPlayer.Play();
                    }
                }
                else
                {
                    _log?.Verbose("Has no players to start playing");
                }
            });
        }

        /// <summary>
        ///     Pause/Stop media playback on the softphone
        /// </summary>
        public void Pause()
        {
            // Only logs; no player is touched.
            if (_log.IsVerboseEnabled)
                _log.Verbose("Pause() - Not implemented");
        }

        /// <summary>
        ///     Stops media playback on the softphone
        /// </summary>
        public void Stop()
        {
            lock (_remoteMediaPlayers)
            {
                if (_remoteMediaPlayers.Any())
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Stop()");
                    // Chained exactly as in Play, so a Stop always runs after any earlier queued
                    // Play or Stop.
                    _lastMediaTask = _lastMediaTask.ContinueWith(_ => StopAsync(), TaskScheduler.Default).Unwrap();
                    _lastMediaTask.Forget();
                }
            }
        }

        /// <summary>
        ///     Stops playing media asynchronously
        /// </summary>
        private Task StopAsync()
        {
            // Does its work synchronously on the continuation's thread and returns a finished
            // task.
            if (_log.IsVerboseEnabled)
                _log.Verbose("StopAsync()");

            // Only players reporting Playing right now are stopped and recorded, so a player the
            // user had already stopped is never resumed by Play.
            var remoteMediaPlayersPlaying = new List<IMediaPlayerRemote>(GetPlayingMediaPlayers());
    
            var weStoppedSomething = remoteMediaPlayersPlaying.Count > 0;
            if (weStoppedSomething)
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"{ remoteMediaPlayersPlaying.Count } players to stop.");
                foreach (var mediaPlayer in remoteMediaPlayersPlaying)
                {
                    if (_log.IsVerboseEnabled)
                        _log.Verbose("Calling '" + mediaPlayer.Name + "' to Stop()...");
                    mediaPlayer.Stop();
                }
            }
            else
            {
                if (_log.IsVerboseEnabled)
                    _log.Verbose("Has no players to stop");
            }

            lock (_playersStoppedByUs)
            {
                // Added to the record, which only Play clears: a second call's Stop that finds
                // nothing playing keeps the players the first one paused.
                if (weStoppedSomething)
                {
                    // Several Stops with no Play in between add to the same record rather than
                    // replacing it.
                    _playersStoppedByUs.AddRange(remoteMediaPlayersPlaying);
                    if (_log.IsVerboseEnabled)
                        _log.Verbose($"Logged {_playersStoppedByUs.Count} as players stopped by us");

                }
            }

            return Task.CompletedTask;
        }
        /// <summary>
        ///     Get media state
        /// </summary>
        public MediaPlayerState MediaState
        {
            get
            {
                // Computed on every read by asking each loaded player for its state; nothing is
                // cached.
                return GetAggregatedMediaState();
            }
        }

        private MediaPlayerState GetAggregatedMediaState()
        {
            var remoteMediaPlayersPlaying = GetPlayingMediaPlayers();
            // No players loaded, or none playing, both read as Stopped.
            if (!remoteMediaPlayersPlaying.Any())
                return MediaPlayerState.Stopped;

            return MediaPlayerState.Playing;
        }

        private IEnumerable<IMediaPlayerRemote> GetPlayingMediaPlayers()
        {
            List<IMediaPlayerRemote> remoteMediaPlayersCopy = null;
            // First take a copy of the remoteMediaPlayers

            lock (_remoteMediaPlayers)
            {
                // Copy under the lock, then poll outside it, so slow MediaState calls on a player
                // do not block loaders or Play and Stop.
                remoteMediaPlayersCopy = new List<IMediaPlayerRemote>(_remoteMediaPlayers);
            }

            // Iterate copy of remote media player list and ask them for state changes 
            var playingMediaPlayers = new List<IMediaPlayerRemote>();
            foreach (var mediaPlayer in remoteMediaPlayersCopy)
            {
                // Only Playing counts; any other state leaves the player out.
                if (mediaPlayer.MediaState == MediaPlayerState.Playing)
                {
                    playingMediaPlayers.Add(mediaPlayer);
                }
            }

            return playingMediaPlayers;
        }

        #endregion

        #region IDisposable

        /// <summary>
        ///     Disposes the resources used by the RemoteMediaPlayerService.
        /// </summary>
        public void Dispose()
        {
            // Releases the players, then tells the GC no finalizer run is needed.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call after a disposing call returns here and disposes nothing again.
            if (_disposed)
                return;

            if (disposing)
            {
                // Players recorded by Stop are disposed and the record is cleared, so Play has
                // nothing to resume afterwards.
                foreach (var psc in _playersStoppedByUs)
                    psc.Dispose();

                _playersStoppedByUs.Clear();

                lock (_remoteMediaPlayers)
                {
                    // Every loaded player is disposed under the list lock, and the list is emptied
                    // so later Play and Stop calls find no players.
                    foreach (var srp in _remoteMediaPlayers)
                    {
                        srp.Dispose();
                    }

                    _remoteMediaPlayers.Clear();
                }
            }

            _disposed = disposing;
        }

        #endregion
    }
}
