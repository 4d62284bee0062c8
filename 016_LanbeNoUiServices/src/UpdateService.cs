/*
 * Follows a client update from the moment the server announces one until an installer is started.
 * The announcement arrives from the current context's core and is accepted or ignored. An accepted
 * package is downloaded to the temp folder with up to four attempts and its checksum is checked.
 * The installer is started after a 5-second timer, or when the line drops with no calls, or when
 * the user retries. Status changes go through the DownloadStatus setter, which hands the work to
 * LanbeNoObject.RunOnUiThread; the handler then raises the public events and drives the next step.
 * The methods share _downloadStatus, _updateAvailable, _downloadedFilename and _updateReason, so
 * every step reads what the step before it stored.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using Welnolin;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Core;
using Welnolin.LanbeNo.Softphone;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Windows;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Services
{
    /// <summary>
    /// An service that checks for client update, download and install updates. 
    /// Controls the UI of the client update widget.
    /// </summary>
    /// <remarks>
    /// Most background tasks that update this ViewModel has functions named starting with "On".
    /// the procedures should always returns to the UI-threat and do comparisions and set properties there.
    /// </remarks>

    public class UpdateService: IUpdateService
    {
        #region fields

        private readonly LogWriter _logUpdate;
        private readonly ClientService _clientService;
        private bool _isUpdateAvailable;
        private double _downloadProgress;
        private DownloadStatus _downloadStatus;
        private WPContext _wpContext;
        private UpdateAvailable _updateAvailable;
        private UpdateReason _updateReason;
        /// <summary>
        /// Full temp-folder path of the current download, built by DownloadUpdate. The install
        /// methods use it as the copy source, and the MSI path also passes it to msiexec.
        /// CleanupDownload resets it to "".
        /// </summary>
        private string _downloadedFilename;
        /// <summary>
        /// Limits the "update available" notification to one per service instance; nothing shown
        /// here sets it back to false.
        /// </summary>
        private bool _availableToastShown;
        /// <summary>
        /// Limits the critical "download failed" notification to one per service instance.
        /// </summary>
        private bool _failToastShown;
        /// <summary>
        /// TryDownloadUpdate runs attempts 1 through 4, so one call to it downloads at most four
        /// times.
        /// </summary>
        private const int MaxDownloadAttempts = 4;
        /// <summary>
        /// Pause in milliseconds before each attempt after the first, so four failed attempts wait
        /// 12 seconds in total.
        /// </summary>
        private const int DownloadAttemptInterval = 4000;
        /// <summary>
        /// UpdateAllowed accepts a critical update after a failure while the counter is 0, 1, 2 or
        /// 3. That makes four accepted retries; the counter then holds 4 and further retries are
        /// refused.
        /// </summary>
        private const int MaxAllowedCriticalUpdateFails = 3;
        /// <summary>
        /// DateTime.MinValue means no download failure is recorded. The DownloadStatus setter
        /// stamps the time only on a change to DownloadFailed and clears it on any other change.
        /// </summary>
        private DateTime _lastDownloadFailedTime = DateTime.MinValue;
        /// <summary>
        /// Stays null until the first critical update arrives after a Failed status. It is never
        /// reset here, so the limit lasts for the life of the instance.
        /// </summary>
        private int? _criticalUpdateAttempts;
        /// <summary>
        /// One-based number of the download attempt in progress. It is copied into the progress and
        /// status event args so listeners can show which attempt is running.
        /// </summary>
        private int _retryDownloadAttempt;
        #endregion

        #region events

        /// <summary>
        /// Raised from the status handler on every status change, and once more with
        /// PackageComplete when IsUpdateAvailable changes.
        /// </summary>
        public event EventHandler<DownloadStatusEventArgs> DownloadStateChanged;

        /// <summary>
        /// Raised by the DownloadProgress setter only when the percentage actually changes.
        /// </summary>
        public event EventHandler<DownloadProgressEventArgs> DownloadProgressChanged;
        #endregion

        #region Construction

        /// <summary>
        /// Subscribes to the shared ClientService before anything else. Context is not assigned
        /// here, so update announcements are only received after ClientService first reports a
        /// Context property change.
        /// </summary>
        public UpdateService():base()
        {
            _clientService = ClientService.ClientContext;
            _clientService.PropertyChanged += ClientService_PropertyChanged;
            _clientService.LineStateChanged += OnClientServiceLineStateChangedEvent;
            _logUpdate = Platform.Current.GetLogWriter("Update");
            _logUpdate.Level = Welnolin.Log.LogLevel.All;

            _logUpdate.Info($"Starting version '{Assembly.GetEntryAssembly().GetName().Version}'.");
        }

        /// <summary>
        /// Swapping the context moves the UpdateAvailable subscription from the old core to the new
        /// one, so only one core can feed OnUpdateAvailableEvent at a time.
        /// </summary>
        public WPContext Context
        {
            get
            {
                return _wpContext;
            }
            private set
            {
                _logUpdate.Verbose("Context : Changing context to '" + (value==null ? "null": value.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "'");
                WPContext oldContext = _wpContext;

                // Compares references. Setting the same context again does nothing, which avoids
                // subscribing the handler twice.
                if (oldContext != value)
                {
                    // context changed 
                    if (oldContext != null)
                    {
                        // Unregister to events where we forgot to cleanup
                        oldContext.Core.UpdateAvailable -= OnUpdateAvailableEvent;
                    }

                    _wpContext = value;

                    _logUpdate.Info("Context changed to '" + (value == null ? "null" : value.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "'");

                    if (value != null)
                    {
                        value.Core.UpdateAvailable += OnUpdateAvailableEvent;
                    }
                }
                else
                {
                    _logUpdate.Verbose("Old context is same as new context no changed needed.");
                }
            }
        }
        #endregion



        /// <summary>
        /// Every change goes through this setter so the timestamp, the event and the UI-thread
        /// handler stay in step. Plain assignments to _downloadStatus elsewhere skip all three.
        /// </summary>
        public DownloadStatus DownloadStatus
        {
            get
            {
                return _downloadStatus;
            }
            set
            {
                if (_downloadStatus != value)
                {
                    // Example: a change to DownloadFailed records the current time, and a later
                    // change to Downloading puts MinValue back. HaveExceededRetryDownloadTimeout
                    // depends on this.
                    _lastDownloadFailedTime = (value == DownloadStatus.DownloadFailed) ? DateTime.Now : DateTime.MinValue;
                    _downloadStatus = value;
                    // The field is stored before the handler is queued. The handler reads the
                    // field when it runs, so if the status changes again first, it may see the
                    // newer value.
                    OnDownloadStatusChangedEvent();
                }
            }
        }
        /// <summary>
        /// Set by OnDownloadProgress while bytes arrive, and forced to 0 or 100 by the status
        /// handler on each status change.
        /// </summary>
        public double DownloadProgress
        {
            get { return _downloadProgress; }
            set
            {
                if (_downloadProgress != value)
                {
                    _downloadProgress = value;
                    // Carries the current retry attempt, so a restart at 0% can be told apart from
                    // a failed attempt.
                    DownloadProgressEventArgs args = new DownloadProgressEventArgs(value, _retryDownloadAttempt);
                    DownloadProgressChanged?.Invoke(this, args);
                    _clientService?.EventAggregator?.GetEvent<DownloadProgressEvent>().Publish(args);
                }
            }
        }

        /// <summary>
        /// Becomes true in OnDownloadCompleted. On change it reports PackageComplete with attempt
        /// 0, whatever the real download status is.
        /// </summary>
        public bool IsUpdateAvailable
        {
            get { return _isUpdateAvailable; }
            set
            {
                if (_isUpdateAvailable != value)
                {
                    _isUpdateAvailable = value;
                    DownloadStateChanged?.Invoke(this, new DownloadStatusEventArgs(DownloadStatus.PackageComplete, 0));
                }
            }
        }

        #region clientservice activity

        private void ClientService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _logUpdate.Verbose("ClientService PropertyChanged: " + e.PropertyName);

            // Only a Context change matters here; other ClientService properties are just logged.
            if (e.PropertyName == nameof(ClientService.Context))
            {
                // Context has changed
                Context = _clientService?.Context;
            }
        }

        /// <summary>
        /// Line-state events can arrive on any thread, so the check runs on the UI thread where the
        /// status fields are compared and changed.
        /// </summary>
        private void OnClientServiceLineStateChangedEvent(object sender, LineStateEventArgs e)
        {
            LanbeNoObject.RunOnUiThread<object, LineStateEventArgs>(OnClientServiceLineStateChangedEventHandler, sender, e, "OnClientServiceLineStateChangedEvent");
        }

        private void OnClientServiceLineStateChangedEventHandler(object sender, LineStateEventArgs e )
        {
            // Installs only a critical update whose download is complete, and only when the line
            // has left Online.
            if (_clientService.LineState != SPLineState.Online)
            {
                if (_updateAvailable != null
                    && _updateAvailable.Severity == UpdateSeverity.Critical 
                    && _downloadStatus == DownloadStatus.DownloadCompleted)
                {
                    // We have a pending critical update and line-state is lost but the last available call was ended
                    // Should be time now to reboot and apply patch..
                    if (_clientService.CurrentUser?.CallService.NumberOfCalls == 0)
                    {
                        // The call count is compared with 0 through null-conditionals, so with no
                        // current user the comparison is false and nothing starts.
                        _logUpdate.Info("It seems like we just ended the last active call while having an pending update. Attempting to launch completion of update now.");
                        CompleteUpdate(UpdateReason.CallEnded);
                    }
                }
            }
        }
        #endregion

        #region Update-states

        /// <summary>
        /// Progress&lt;T&gt; sends this callback to the SynchronizationContext that was current
        /// when DownloadUpdate created it, so the thread it runs on depends on where that line ran.
        /// </summary>
        private void OnDownloadProgress(Welnolin.IO.StreamProgress progress)
        {
            _logUpdate.Verbose($"Download progress : {progress.Percentage:F2}%");
            DownloadProgress = progress.Percentage;
        }

        #region FSM

        private void OnDownloadStatusChangedEvent()
        {
            LanbeNoObject.RunOnUiThread(OnDownloadStatusChangedEventHandler, "OnDownloadStatusChangedEvent");
        }

        /// <summary>
        /// This is the status state machine. It runs on the UI thread and acts on the value of
        /// _downloadStatus at that moment.
        /// </summary>
        private void OnDownloadStatusChangedEventHandler()
        {
            _logUpdate.Info($"Download Status changed to '{DownloadStatus}'.");

            // Example: DownloadCompleted, Installing or PackageComplete give 100; Idle,
            // Downloading, DownloadFailed or Failed give 0. The setter then raises progress events
            // only if the value differs.
            DownloadProgress = DownloadProgressFromDownloadStatus(_downloadStatus);
            
            switch (_downloadStatus)
            {
                case DownloadStatus.DownloadCompleted:
                    OnDownloadCompleted();
                    break;

                // Failed is set after all download attempts fail or the installer fails.
                // DownloadFailed, for a single attempt, does not show this notification.
                case DownloadStatus.Failed:
                    if (!_failToastShown && _updateAvailable.Severity == UpdateSeverity.Critical)
                    {
                        _clientService?.NotificationService?.Show(NotificationLevel.Information, Resources.UpgradeDownloadFailedCrit);
                        _failToastShown = true;
                    }
                    break;
            }

            // Listeners are told after OnDownloadCompleted has run, so they see IsUpdateAvailable
            // already set to true.
            var downloadStatus = new DownloadStatusEventArgs(_downloadStatus, _retryDownloadAttempt);
            DownloadStateChanged?.Invoke(this, downloadStatus);
            _clientService?.EventAggregator?.GetEvent<DownloadStatusEvent>().Publish(downloadStatus);
        }

        /// <summary>
        /// Decides whether to start installing now. Both the service's own event and the aggregator
        /// event are used, so subscribers of either are informed.
        /// </summary>
        private void OnDownloadCompleted()
        {
            IsUpdateAvailable = true;

            _logUpdate.Info(string.Format("Download completed : reason: '{0}' severity: {1} : Line-state: {2} num-calls: {3}",
                                _updateReason, _updateAvailable.Severity, _clientService?.LineState.ToString(),
                                _clientService?.CurrentUser?.CallService.NumberOfCalls.ToString()));

            // We are a bit conservative when considering when we are allowed to restart client b.c. automatically
            // 1) always if its triggered manually since we then assume user knows waht he is doing
            // 2) otherwise we also discourage restarting client if its in call-state

            SPLineState state = _clientService.LineState;
            bool isUpdateManually = _updateReason == UpdateReason.UserRequest;
            bool isCritical = _updateAvailable.Severity == UpdateSeverity.Critical;
            // Example: line state Ringing with 0 calls makes a restart eligible. Online makes it
            // not eligible. No current user gives null == 0, which is false, so it is not eligible
            // either.
            bool isEligableRestart = (state != SPLineState.Online) && _clientService?.CurrentUser?.CallService.NumberOfCalls == 0;

            // A user request installs even during calls, as far as this check goes; CompleteUpdate
            // still refuses if calls are active. Non-critical updates that were not requested wait
            // for RetryUpgrade or CompleteUpdate.
            if(isUpdateManually || (isCritical && isEligableRestart))
            {
                LanbeNoObject.RunOnUiThread(() =>
                {
                    try
                    {
                        _logUpdate.Verbose("Scheduling update timer");

                        // Need DiapatcherTimer since the main UI thread: This timer is associated with the UI 
                        // thread and calls a callback automatically after a specified amount of time.
                        // Using WindowsFormsTimer not recommened since 
                        // - Reentrancy problems with the procedures, 
                        // - The procedures run on a special threat
                        // - The procedures are not associated with the UI threat which can cause other threat related problems

                        var timer = new DispatcherTimer();
                        // Every call creates a new timer. Only the tick handler stops it, and only
                        // once the download status is DownloadCompleted.
                        timer.Tick += OnTimerBeginUpdateClient;
                        timer.Interval = new TimeSpan(0, 0, 5); // 5 seconds        
                        timer.Start();
                    }
                    catch (Exception e)
                    {
                        _logUpdate.Error("Failed to schedule application install on ui thread", e);
                    }
                }
                , "OnDownloadCompleted");
            }
            else
            {
                // Currently either in line-state or active calls
                // Just show and wait for completion
                _logUpdate.Info("Will not autostart update b.c.o current client state..");
            }
        }

        /// <summary>
        /// Tick handler for the timer scheduled in OnDownloadCompleted.
        /// </summary>
        private void OnTimerBeginUpdateClient(object sender, EventArgs e)
        {
            // If the status is wrong, the handler returns before Stop, so the timer fires again
            // every 5 seconds until the status returns to DownloadCompleted.
            if (_downloadStatus != DownloadStatus.DownloadCompleted)
            {
                _logUpdate.Warn($"Unable to begin client update installation since current DownloadStatus is {DownloadStatus} (must be DownloadCompleted).");
                return;
            }

            ((DispatcherTimer)sender).Stop();

            // NowIdle is stored as _updateReason. The timer path therefore does not count as a
            // user request if the download has to be repeated.
            CompleteUpdate(UpdateReason.NowIdle);
        }


        #endregion

        #endregion

        #region Prepare

        /// <summary>
        /// Core events are marshalled to the UI thread, so the acceptance check and the field
        /// updates happen there.
        /// </summary>
        private void OnUpdateAvailableEvent(UpdateAvailable update)
        {
            LanbeNoObject.RunOnUiThread((updateAvailable) => OnUpdateAvailableEventHandler(updateAvailable), update, "OnUpdateAvailableEvent");
        }

        /// <summary>
        /// Decides whether to accept the announcement, then stores the update, shows the first
        /// notification and starts the download.
        /// </summary>
        private void OnUpdateAvailableEventHandler(UpdateAvailable update)
        {
            _logUpdate.Info("A new version of the client has been detected.");
            _logUpdate.Info($"FileType '{update.FileType}', Severity '{update.Severity}', Version '{update.Version}' {update.VersionSuffix}, Hash {update.GetHashCode()}.");
            _logUpdate.Info($"Suggested filename is '{update.SuggestedFileName}'.");
            _logUpdate.Info($"Arguments is '{update.RunArguments}'.");

            // UpdateAllowed must read the previous status and update, so it runs before either
            // field is overwritten.
            if (!UpdateAllowed(update))
            {
                _logUpdate.Verbose("Ignoring event..");
                return;
            }

            // Assigns the field directly, so no status event is raised and any DownloadFailed time
            // stays recorded. TryDownloadUpdate then sees Idle and accepts the start.
            _downloadStatus = DownloadStatus.Idle;
            _updateAvailable = update;

            // Later accepted updates only start a new download; they do not show a second
            // notification.
            if (!_availableToastShown)
            {
                // Show popup that there exists an update 
                var productName = "LanbeNo";

                _clientService?.NotificationService?.Show(NotificationLevel.Information, string.Format(Resources.UpgradeAvailable, productName, update.Version, update.VersionSuffix));
                _availableToastShown = true;
            }

            // Start downloading
            _logUpdate.Info($"Starting download (number of calls is {_clientService.CurrentUser?.CallService.NumberOfCalls} right now).");
            // The task is not awaited. The registry lookup and file deletion in DownloadUpdate run
            // on this thread until the first real await; then the handler returns.
            TryDownloadUpdate().Forget();
        }

        /// <summary>
        /// Maps a status to the 0 or 100 shown to listeners. Any status not listed also gives 0.
        /// </summary>
        private static int DownloadProgressFromDownloadStatus(DownloadStatus status)
        {
            switch (status)
            {
                case DownloadStatus.Idle:
                case DownloadStatus.Downloading:
                case DownloadStatus.DownloadFailed:
                case DownloadStatus.Failed:
                    return 0;

                case DownloadStatus.DownloadCompleted:
                case DownloadStatus.Installing:
                case DownloadStatus.PackageComplete:
                    return 100;
            }

            return 0;
        }

        #endregion

        #region Operation

        /// <summary>
        /// User-facing retry. Exceptions from CompleteUpdate are logged instead of thrown. After a
        /// Failed or PackageComplete status it starts a new download, which installs on its own
        /// because the reason is UserRequest.
        /// </summary>
        public void RetryUpgrade()
        {
            _logUpdate.Info("Attempting to retry install update");
            try
            {
                CompleteUpdate(UpdateReason.UserRequest);
            }
            catch (Exception e)
            {
                _logUpdate.Error("Failed to retry install procedure", e);
            }
        }

        /// <summary>
        /// Rule for accepting an announcement, based on the previous status, the previous update
        /// and the time of the last failure.
        /// </summary>
        private bool UpdateAllowed(UpdateAvailable update)
        {
            var authorized = false;

            var oldStatus = _downloadStatus;
            var oldUpdate = _updateAvailable;

            // Only critical updates get the special rule after a Failed status. Every other
            // combination uses the general rule below.
            if (update.Severity == UpdateSeverity.Critical && oldStatus != DownloadStatus.Idle)
            {   
                if (oldStatus == DownloadStatus.Failed)
                {
                    if (!_criticalUpdateAttempts.HasValue)
                    {
                        // Initate counter
                        _criticalUpdateAttempts = 0;
                    }

                    // Example: after three accepted retries the counter is 3; 3 <= 3, so it
                    // becomes 4 and this one is accepted. The next time 4 > 3 and the general rule
                    // decides.
                    if (_criticalUpdateAttempts <= MaxAllowedCriticalUpdateFails)
                    {
                        _criticalUpdateAttempts = _criticalUpdateAttempts + 1;
                        return true;
                    }
                    else
                    {
                        _logUpdate.Info($"{_criticalUpdateAttempts} download attempts has failed. This cant go on forever. No more attempts allowed before application restart.");
                    }
                }
            }

            // Accepted when nothing is in progress, when a different version arrives and no
            // download is running, or when a download failed an hour ago or more and the status is
            // still DownloadFailed.
            authorized = (oldStatus == DownloadStatus.Idle   // Always allow if nothing is going on
                            || IsNewerVersion(oldUpdate, update, oldStatus)
                            || HaveExceededRetryDownloadTimeout(_lastDownloadFailedTime, oldStatus));

            return authorized;
        }


        /// <summary>
        /// True only when a failure time is recorded, an hour or more has passed, and the status is
        /// still DownloadFailed. A MinValue time always gives false.
        /// </summary>
        private static bool HaveExceededRetryDownloadTimeout(DateTime lastDownloadFailedTime, DownloadStatus downloadStatus)
        {
            if (lastDownloadFailedTime > DateTime.MinValue)
            {
                var diff = DateTime.Now - lastDownloadFailedTime;
                if (diff.TotalHours >= 1)
                {
                    return downloadStatus == DownloadStatus.DownloadFailed;
                }
            }
            return false;
        }

        /// <summary>
        /// Any version string that differs, ignoring case, counts as newer; there is no ordering.
        /// With no previous update this is false.
        /// </summary>
        private static bool IsNewerVersion(UpdateAvailable oldUpdate, UpdateAvailable newUpdate, DownloadStatus downloadStatus)
        {
            return oldUpdate != null
                    && !string.Equals(oldUpdate.Version, newUpdate.Version, StringComparison.InvariantCultureIgnoreCase)
                    && downloadStatus != DownloadStatus.Downloading;
        }

        /// <summary>
        /// Scans the current user's Windows Installer product keys for an entry whose ProductName
        /// matches, ignoring case, and returns the PackageName from its SourceList key.
        /// DownloadUpdate then saves the download under that name.
        /// </summary>
        private string GetInstallerPackageName(string productNameToFind)
        {
            _logUpdate.Verbose("Finding the installer package name for: " + productNameToFind);
            string installerPackageName = "";
            try
            {

                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default))
                using (RegistryKey softwareKey = key?.OpenSubKey("Software"))
                using (RegistryKey microsoftKey = softwareKey?.OpenSubKey("Microsoft"))
                using (RegistryKey installerKey = microsoftKey?.OpenSubKey("Installer"))
                using (RegistryKey productsKey = installerKey?.OpenSubKey("Products"))
                {
                
                    // Without a Products key the method returns null. If no product matches it
                    // returns "". The caller checks for null or whitespace, so both lead to the
                    // suggested file name.
                    if (productsKey == null)
                    {
                        return null;
                    }

                    foreach (string productKeyName in productsKey.GetSubKeyNames())
                    {
                        using (RegistryKey productKey = productsKey.OpenSubKey(productKeyName))
                        {
                            if (productKey == null) 
                                continue;

                            // The first matching product ends the search, whether or not a
                            // PackageName was found.
                            if (String.Equals(productKey.GetValue("ProductName")?.ToString(), productNameToFind, StringComparison.InvariantCultureIgnoreCase))
                            {
                                using (RegistryKey sourceListKey = productKey.OpenSubKey("SourceList"))
                                {
                                    // A match without a SourceList key is skipped, and the loop
                                    // goes on to the next product.
                                    if (sourceListKey == null) 
                                        continue;

                                    installerPackageName = sourceListKey.GetValue("PackageName")?.ToString();
                                    break;
                                }
                            }
                        }
                    }

                    if (!String.IsNullOrEmpty(installerPackageName))
                    {
                        _logUpdate.Verbose("Found that this installation was installed using the packageName: " + installerPackageName);
                    }
                    else
                    {
                        _logUpdate.Warn("Was unable to find the packageName that this application was installed with, may the installer has not been run?!");
                    }
                }
            }
            catch (Exception )
            {
                // The exception is swallowed. The method returns whatever installerPackageName
                // held at that point, usually "".
                _logUpdate.Error("Error when GettingInstallerPackagename for current client");
            }

            return installerPackageName;
        }

        /// <summary>
        /// Stores the reason before any check. OnDownloadCompleted reads it later, even when this
        /// call only starts a new download.
        /// </summary>
        public bool CompleteUpdate(UpdateReason reason)
        {
            _updateReason = reason;
            _logUpdate.Info($"Request to complete update with reason {reason} when download status is {DownloadStatus}.");
            // An installer that finished or failed sends the service back to Idle for a fresh
            // download. The field is assigned directly, so no status event is raised. The method
            // returns false because nothing is installed yet.
            if (_downloadStatus == DownloadStatus.PackageComplete || _downloadStatus == DownloadStatus.Failed)
            {
                _downloadStatus = DownloadStatus.Idle;
                _lastDownloadFailedTime = DateTime.MinValue;
                TryDownloadUpdate().Forget();
                return false;
            }

            if (_downloadStatus != DownloadStatus.DownloadCompleted)
            {
                _logUpdate.Warn("Request denied, download status must be DownloadCompleted.");
                return false;
            }

            // Here a missing user or call service counts as zero calls. The automatic paths
            // instead require a user to be present.
            var numberOfCurrentCalls = _clientService.CurrentUser?.CallService?.NumberOfCalls ?? 0;
            if (numberOfCurrentCalls != 0)
            {
                _logUpdate.Warn($"Request denied since number of active calls are {numberOfCurrentCalls}");
                return false;
            }

            // Installation depends on the file type the server declared, not on the extension of
            // the downloaded file.
            switch (_updateAvailable.FileType)
            {
                case UpdateFileType.Exe:
                    return CompleteUpdateClientByExe();

                case UpdateFileType.Msi:
                    return CompleteUpdateClientByMsi();
            }

            // Any other file type cannot be run. The status goes back to Idle through the setter,
            // which raises an event, and the downloaded file is deleted.
            _logUpdate.Warn($"Unknown file type {_updateAvailable.FileType} downloaded. Aborting procedure.");
            DownloadStatus = DownloadStatus.Idle;

            CleanupDownload();
            return false;
        }

        /// <summary>
        /// Puts the downloaded EXE next to the application and starts it. Returns false when a file
        /// step fails or the launch sets Failed.
        /// </summary>
        private bool CompleteUpdateClientByExe()
        {
            _logUpdate.Info("Completing updating client of type EXE.");
            DownloadStatus = DownloadStatus.Installing;

            // AppContext.BaseDirectory ends with a separator, so GetDirectoryName gives back the
            // folder itself.
            string currentPath = System.IO.Path.GetDirectoryName(AppContext.BaseDirectory);
            if (string.IsNullOrEmpty(currentPath))
            {
                _logUpdate.Warn("Unable to get current application directory");
                return false;
            }

            // Current executable name
            string executablePath = Path.Combine(currentPath, Path.GetFileName(_updateAvailable.SuggestedFileName));
            if (String.IsNullOrWhiteSpace(executablePath))
            {
                _logUpdate.Error("Invalid filename suggested for update.");
                DownloadStatus = DownloadStatus.Idle;
                return false; // Should not be possible but better to be sure
            }

            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(executablePath);
            string fileExtension = Path.GetExtension(executablePath);

            // Example: a suggested name of "Client.exe" becomes "ClientSetup.exe", while
            // "ClientSetup.exe" stays the same. The comparison is case-sensitive.
            if (!String.IsNullOrEmpty(fileNameWithoutExtension) && !fileNameWithoutExtension.EndsWith("Setup"))
            {
                // Append "Setup" as some basic security (must atleast have setup suffix to run executable)
                fileNameWithoutExtension += "Setup";
            }

            executablePath = Path.Combine(currentPath, fileNameWithoutExtension + fileExtension);

            // Backup file
            string backupFilePath = executablePath + ".backup";

            // Delete previous backup if exists
            if (File.Exists(backupFilePath))
            {
                _logUpdate.Info("Deleteing old backupfile '" + backupFilePath + "'.");
                try
                {
                    File.Delete(backupFilePath);
                    _logUpdate.Info("Backupfile deleted.");
                }
                catch (Exception e)
                {
                    _logUpdate.Info("Exception when deleting '" + backupFilePath + "', " + e.HResult + " '" + e.Message + "'.");
                    DownloadStatus = DownloadStatus.Idle;
                    return false;
                }
            }
            else
            {
                _logUpdate.Info("No backup file exists, proceeding.");
            }

            // File.Copy below does not overwrite. An existing setup file is therefore renamed to
            // the .backup path, which was cleared just before.
            if (File.Exists(executablePath))
            {
                // Backup old file to enable application to restart easier 
                try
                {
                    _logUpdate.Info("Creating backup of old file '" + executablePath + "' as '" + backupFilePath + "'.");
                    File.Move(executablePath, backupFilePath);
                }
                catch (Exception e)
                {
                    _logUpdate.Error("Exception when renaming current file to backup file", e);
                    DownloadStatus = DownloadStatus.Idle;
                    return false;
                }
            }

            try
            {
                _logUpdate.Info("Moving '" + _downloadedFilename + "' to '" + executablePath + "'.");
                // This copies rather than moves, so the temp file stays where it is.
                File.Copy(_downloadedFilename, executablePath);
                _logUpdate.Info("File copied successfully.");
            }
            catch (UnauthorizedAccessException e)
            {
                // Access denied is only logged. The method still goes on to launch executablePath,
                // which may not exist after a failed copy.
                _logUpdate.Error("Failed to copy downloaded file '" + _downloadedFilename + "' to application directory '" + executablePath + "' : '" + e?.Message + "'");
            }
            catch (Exception e)
            {
                _logUpdate.Error("Exception when moving downloaded file.", e);
                DownloadStatus = DownloadStatus.Idle;
                return false;
            }

            // Launch setup
            ProcessStartInfo startInfo = new ProcessStartInfo()
            {
                FileName = executablePath                
            };
            // LaunchSetup reports failure only by setting Failed, which the return value checks.
            LaunchSetup(startInfo);
            return DownloadStatus != DownloadStatus.Failed ; 
        }

        /// <summary>
        /// Copies the downloaded MSI into the application folder and runs msiexec with the default
        /// or server-supplied arguments.
        /// </summary>
        private bool CompleteUpdateClientByMsi()
        {
            _logUpdate.Info("Completing updating client of type MSI.");
            DownloadStatus = DownloadStatus.Installing;

            // The folder comes from the entry assembly's Location, not from
            // AppContext.BaseDirectory as in the EXE path.
            string currentPath = System.IO.Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            if (!currentPath.EndsWith("\\")) currentPath += '\\';

            // Only the file-name part of the suggested name is used, so the copy stays in the
            // application folder.
            currentPath += Path.GetFileName(_updateAvailable.SuggestedFileName);

            // Has a previous update package already been downloaded and applied, get rid of it
            if (File.Exists(currentPath))
            {
                // File.Copy below does not overwrite, so an older MSI with the same name must be
                // removed first.
                _logUpdate.Info("Deleting previous MSI-file '" + currentPath + "'.");
                try
                {
                    File.Delete(currentPath);
                    _logUpdate.Info("Old MSI-file deleted.");
                }
                catch (Exception e)
                {
                    _logUpdate.Error("Exception when deleting '" + currentPath + "'.", e);
                    DownloadStatus = DownloadStatus.Idle;
                    return false;
                }
            }
            else
            {
                _logUpdate.Info("No previous MSI-file exists, proceeding.");
            }

            try
            {
                _logUpdate.Info("Moving '" + _downloadedFilename + "' to '" + currentPath + "'.");
                // This copy in the application folder is separate from the temp file that msiexec
                // is given.
                File.Copy(_downloadedFilename, currentPath);
                _logUpdate.Info("File copied successfully.");
            }
            catch (UnauthorizedAccessException e)
            {
                _logUpdate.Error("Unable to copy the msi-file from '" + _downloadedFilename + "' to application directory '" + currentPath + "' : '" + e?.Message + "'");
            }
            catch (Exception e)
            {
                _logUpdate.Error("Exception when moving downloaded file.", e);
                DownloadStatus = DownloadStatus.Idle;
                return false;
            }

            // Default msiexec arguments install the package named by %FILEPATH% as a reinstall of
            // all features with basic UI; server-supplied RunArguments replace them entirely.
            string runArguments = "/i \"%FILEPATH%\" REINSTALLMODE=voums REINSTALL=ALL /qb";
            if (!string.IsNullOrWhiteSpace(_updateAvailable.RunArguments))
            {
                runArguments = _updateAvailable.RunArguments;
            }
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = "msiexec.exe";
            // msiexec is given the downloaded file in the temp folder through %FILEPATH%, not the
            // copy in the application directory; server-supplied arguments without the placeholder
            // get no path at all.
            startInfo.Arguments = runArguments.Replace("%FILEPATH%", _downloadedFilename);
 
            _logUpdate.Info("Initiating update by launching MSI-package with command: " + startInfo.FileName + " " + startInfo.Arguments);

            LaunchSetup(startInfo);
            return DownloadStatus != DownloadStatus.Failed;
        }

        /// <summary>
        /// Starts the installer and keeps this service subscribed to its exit. On any failure the
        /// handlers are detached and the status becomes Failed.
        /// </summary>
        private void LaunchSetup(ProcessStartInfo startInfo)
        { 
            Process process = null;
            try
            { 
                process = new Process();
                process.StartInfo = startInfo;
                // Exited is only raised when EnableRaisingEvents is true. It is set before Start,
                // so an installer that exits quickly is still seen.
                process.EnableRaisingEvents = true;
                process.Exited += OnInstallProcessExited;
                process.ErrorDataReceived += OnInstallProcessErrorDataReceived;
                process.OutputDataReceived += OnInstallProcessOutputDataReceived;
                process.Disposed += OnInstallProcessDisposed;

                // On success the process object is kept alive only by its event subscriptions.
                // Detaching happens later, on exit or disposal.
                if (process.Start())
                {
                    // We successfully started update installation
                    _logUpdate.Info("Successfully started update procedure. We should be shut down shortly by the installer...");
                    return;
                }

                _logUpdate.Error("Error when launching install package.");
                process.EnableRaisingEvents = false;
                process.Exited -= OnInstallProcessExited;
                process.ErrorDataReceived -= OnInstallProcessErrorDataReceived;
                process.OutputDataReceived -= OnInstallProcessOutputDataReceived;
                process.Disposed -= OnInstallProcessDisposed;
                // Start returned false. The handlers are detached so this process object can no
                // longer change the status.
                DownloadStatus = DownloadStatus.Failed;
            }
            catch (Exception e)
            {
                _logUpdate.Error("Failed to start installation process.", e);
                if (process != null)
                {
                    process.EnableRaisingEvents = false;
                    process.Exited -= OnInstallProcessExited;
                    process.ErrorDataReceived -= OnInstallProcessErrorDataReceived;
                    process.OutputDataReceived -= OnInstallProcessOutputDataReceived;
                    process.Disposed -= OnInstallProcessDisposed;
                }
                DownloadStatus = DownloadStatus.Failed;
            }
        }

        /// <summary>
        /// Detaches all handlers if the Process object is disposed before it exits.
        /// </summary>
        private void OnInstallProcessDisposed(object sender, EventArgs e)
        {
            _logUpdate.Verbose("Install Process Disposed");

            if (sender is Process process)
            {
                process.EnableRaisingEvents = false;
                process.Exited -= OnInstallProcessExited;
                process.ErrorDataReceived -= OnInstallProcessErrorDataReceived;
                process.OutputDataReceived -= OnInstallProcessOutputDataReceived;
                process.Disposed -= OnInstallProcessDisposed;
            }
        }

        private void OnInstallProcessOutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e != null)
            {
                _logUpdate.Verbose($"OnInstallProcessOutputDataReceived({sender}, {e.Data})");
            }
        }

        private void OnInstallProcessErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (e != null)
            {
                _logUpdate.Error($"OnInstallProcessErrorDataReceived({sender}, {e.Data})");
            }
        }

        /// <summary>
        /// Runs when the installer ends, on whatever thread Process raises Exited. The setter
        /// marshals the status handling to the UI thread.
        /// </summary>
        private void OnInstallProcessExited(object sender, EventArgs e)
        {
            var exitCode = -1;

            if (sender is Process process)
            {
                process.EnableRaisingEvents = false;
                process.Exited -= OnInstallProcessExited;
                process.ErrorDataReceived -= OnInstallProcessErrorDataReceived;
                process.OutputDataReceived -= OnInstallProcessOutputDataReceived;
                process.Disposed -= OnInstallProcessDisposed;
                // ExitCode is read while the Process object is still valid; the handlers were
                // detached just before.
                exitCode = process.ExitCode;
            }

            _logUpdate.Verbose($"Msi Process Exited({exitCode})");

            // Exit code 0 means the package is installed and gives PackageComplete; any other code,
            // or a sender that is not a Process (-1), gives PackageFailed.
            DownloadStatus = exitCode == 0 ? DownloadStatus.PackageComplete : DownloadStatus.Failed;
        }

        #endregion

        #region Download

        /// <summary>
        /// Deletes the downloaded file and always clears _downloadedFilename, even when the delete
        /// fails.
        /// </summary>
        private void CleanupDownload()
        {
            try
            {
                if (File.Exists(_downloadedFilename))
                {
                    File.Delete(_downloadedFilename);
                    _logUpdate.Info("Deleted downloaded file '" + _downloadedFilename + "'.");
                }
            }
            catch (Exception e)
            {
                _logUpdate.Error("Exception when deleteing downloaded file '" + _downloadedFilename + "'.", e);
            }
            _downloadedFilename = "";
        }

        /// <summary>
        /// Tries up to MaxDownloadAttempts downloads and returns true on the first success. If all
        /// fail, the status ends as Failed, which the status handler treats as final.
        /// </summary>
        private async Task<bool> TryDownloadUpdate()
        {
            if (_downloadStatus != DownloadStatus.Idle && _downloadStatus != DownloadStatus.Failed)
            {
                _logUpdate.Warn($"Cannot download update since current status is '{DownloadStatus}' (must be Idle to start downloading).");
                return false;
            }
            
            // The counter is reset on each call, so every new announcement or retry gets a full
            // set of attempts.
            _retryDownloadAttempt = 1;
            while (_retryDownloadAttempt <= MaxDownloadAttempts)
            {
                if (_retryDownloadAttempt > 1)
                {
                    _logUpdate.Info($"Waiting {DownloadAttemptInterval} ms before trying again");
                    // Thread.Sleep blocks whichever thread runs the loop at this point. After an
                    // await with ConfigureAwait(false), that is usually a pool thread.
                    System.Threading.Thread.Sleep(DownloadAttemptInterval);
                    _logUpdate.Info($"Performing attempt {_retryDownloadAttempt} ");
                }

                // A failed attempt leaves DownloadFailed, which DownloadUpdate accepts at the
                // start of the next attempt.
                if (await DownloadUpdate().ConfigureAwait(false))
                {
                    return true; // success!
                }
                _retryDownloadAttempt++;
            }

            _logUpdate.Error($"Made {_retryDownloadAttempt} attempts to download the update but all failed. No more attempts will be made.");
            DownloadStatus = DownloadStatus.Failed;
            return false;
        }

        /// <summary>
        /// One download attempt: picks the temp file name, writes the package, checks the checksum
        /// and sets DownloadCompleted or DownloadFailed.
        /// </summary>
        private async Task<bool> DownloadUpdate()
        {
            if (_downloadStatus != DownloadStatus.Idle && _downloadStatus != DownloadStatus.DownloadFailed && DownloadStatus != DownloadStatus.Failed)
            {
                _logUpdate.Warn($"Cannot download update since current status is '{_downloadStatus}' (must be Idle to start downloading).");
                return false;
            }

            // Starts from the temp folder and adds a trailing backslash if needed, so the file
            // name can be appended directly.
            _downloadedFilename = Path.GetTempPath();
            if (!_downloadedFilename.EndsWith("\\", StringComparison.InvariantCultureIgnoreCase)) 
                _downloadedFilename += "\\";

            var productName = LanbeNoPlatformSettings.GetInstance().ApplicationName;
            // Reusing the package name the product was first installed with gives the download the
            // same file name as that installation.
            var installerPackageName = GetInstallerPackageName(productName);

            if (!string.IsNullOrWhiteSpace(installerPackageName))
            {
                _downloadedFilename += installerPackageName;
            }
            else
            {
                // GetFileName removes any folder part of the server's name, keeping the file in
                // the temp folder.
                _downloadedFilename += Path.GetFileName(_updateAvailable.SuggestedFileName);
            }
            _logUpdate.Info("Will download update to '" + _downloadedFilename + "'.");
          
            _logUpdate.Info("File " + _downloadedFilename + " already exists, will attempt to remove file..");
            try
            {
                // A failed delete is only logged. FileMode.Create below truncates the file if it
                // still exists.
                if (File.Exists(_downloadedFilename))
                {
                    File.Delete(_downloadedFilename);
                }
            }
            catch (Exception e)
            {
                _logUpdate.Error("Failed to remove existing file: " + _downloadedFilename, e);
            }

            // Setting Downloading through the setter zeroes the progress and tells listeners
            // before any bytes arrive.
            DownloadStatus = DownloadStatus.Downloading;
            // Created anew for each attempt, so progress events follow only the current download.
            var progress = new Progress<Welnolin.IO.StreamProgress>(OnDownloadProgress);
            try
            {
                // FileShare.None keeps other processes from opening the file while it is written
                // and checked.
                using (var fs = new FileStream(_downloadedFilename, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 512, FileOptions.None))
                {
                    // A new CancellationToken() cannot be cancelled, so this await waits until the
                    // download finishes or fails.
                    var result = await _updateAvailable.DownloadAsync(fs, progress, new System.Threading.CancellationToken()).ConfigureAwait(false);
                    // The error text shown to the user is chosen in order: localized text, then
                    // detailed text, then a fixed message.
                    if (result.Code != ErrorCode.Success)
                    {
                        string errorText;
                        if (result.HaveLocalizedText)
                        {
                            errorText = result.LocalizedText;
                        }
                        else if (!String.IsNullOrWhiteSpace(result.DetailedText))
                        {
                            errorText = result.DetailedText;
                        }
                        else
                        {
                            errorText = "Failed to download client update";
                        }

                        _logUpdate.Error("Error when downloading update to '" + _downloadedFilename + "' : '" + errorText + "'.");
                        _clientService?.NotificationService.Warn(errorText);

                        DownloadStatus = DownloadStatus.DownloadFailed;
                        return false;
                    }

                    // We need to reset the stream pos to start reading from beginning.
                    fs.Seek(0, SeekOrigin.Begin);

                    // A file that fails the checksum stays on disk. It is overwritten by the next
                    // attempt, because the same path is used again.
                    if (!_updateAvailable.VerifyChecksum(fs))
                    {
                        _logUpdate.Error("Error when downloading update to '" + _downloadedFilename + "', Checksum verification failed.");
                        DownloadStatus = DownloadStatus.DownloadFailed;
                        return false;
                    }
                }
              
                _logUpdate.Info("File successfully downloaded.");
               
                // Set after the stream is disposed, so the file is closed before the status
                // handler can start copying it.
                DownloadStatus = DownloadStatus.DownloadCompleted;
            }
            catch (Exception e)
            {
                _logUpdate.Error("Exception while updating.", e);
                // The status is set before the partial file is deleted. A failed delete is logged
                // and the attempt still returns false.
                DownloadStatus = DownloadStatus.DownloadFailed;
                try
                {
                    if (File.Exists(_downloadedFilename))
                    {
                        File.Delete(_downloadedFilename);
                    }
                }
                catch (Exception excep)
                {
                    _logUpdate.Error("Exception trying to cleanup after download failure", excep);
                }

                return false;   
            }

            return true;
        }

        #endregion
    }
}
