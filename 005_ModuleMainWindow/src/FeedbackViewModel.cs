/*
 * Backs a feedback form that uploads the user's description, optionally with logs, through
 * LogService. Every change to Description makes the upload command re-check whether it can run,
 * and it cannot run while Description is null or empty. Running the upload sets Uploading, which
 * turns CanEditUpload off. It then writes the authentication settings into LogService's shared
 * default parameters, collects process details and awaits the upload, with progress passed to the
 * UI thread. On success it publishes FeedbackCompletedEvent, shows a thank-you notification and
 * clears the description; on failure it fills ErrorDescription, which in turn sets
 * HasErrorDescription. The return command publishes the same completion event without uploading.
 */
using System.Windows;
using Welnolin.Log;
using Welnolin.IO;
using System;
using System.Collections.Generic;
using LanbeNo.Ui.Infrastructure;
using System.Diagnostics;
using System.Linq;
using Welnolin;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow
{
    public class FeedbackViewModel : BaseViewModel, IUploadLogViewModel
    {
        private DelegateCommand _uploadLogCommand;
        private DelegateCommand _returnCommand;
        private string _description;
        private bool _canEditUpload;
        private string _errorDescription;
        private double _uploadProgress;
        private bool _uploading;
        private string _descriptionTitle;
        private bool _hasErrorDescription;
        private bool _includeLogs;

        public FeedbackViewModel()
        {
            _uploadLogCommand = new DelegateCommand(OnUploadLogCommand, CanUploadLog);
            _returnCommand = new DelegateCommand(OnReturnCommand);
            _canEditUpload = true;
            _description = "";
            // The resource text holds backslash-r-backslash-n as literal characters (the pattern
            // is a verbatim string), so each occurrence becomes a real newline for display.
            _descriptionTitle = LanbeNo.Ui.Infrastructure.Properties.Resources.UploadLogDescription.Replace(@"\r\n", "\n");
            _uploadProgress = 0;
            _includeLogs = true;
        }
        public bool IncludeLogs
        {
            get { return _includeLogs; }
            set { Set(ref _includeLogs, value); }
        }
        public string DescriptionTitle
        {
            get { return _descriptionTitle; }
        }

        public bool HasErrorDescription
        {
            get { return _hasErrorDescription; }
            private set { Set(ref _hasErrorDescription, value); }
        }
        
        public string ErrorDescription
        {
            get { return _errorDescription; }
            private set
            {
                // Set returns true only when the value changed, so HasErrorDescription is
                // recomputed only then; whitespace-only text counts as no error.
                if (Set(ref _errorDescription, value))
                {
                    HasErrorDescription = !string.IsNullOrWhiteSpace(value);
                }
            }
        }

        public double UploadProgress
        {
            get { return _uploadProgress; }
            set { Set(ref _uploadProgress, value); }
        }

        public bool Uploading
        {
            get { return _uploading; }
            private set
            {
                // CanEditUpload is kept as the inverse of Uploading, but only when Uploading
                // changes, so a direct set of CanEditUpload holds until Uploading next flips.
                if (Set(ref _uploading, value))
                {
                    CanEditUpload = !Uploading;
                }
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                // Raising CanExecuteChanged makes bound controls query CanUploadLog again; for
                // example, typing the first character enables the upload button.
                if (Set(ref _description, value))
                {
                    _uploadLogCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public DelegateCommand UploadLogCommand
        {
            get { return _uploadLogCommand; }
        }

        public DelegateCommand ReturnCommand
        {
            get { return _returnCommand; }
        }

        public bool CanEditUpload
        {
            get { return _canEditUpload; }
            set { Set(ref _canEditUpload, value); }
        }

        private bool CanUploadLog()
        {
            // Only null or empty text blocks the upload; a description made of a single space
            // still enables it.
            return !String.IsNullOrEmpty(_description);
        }

        private void OnReturnCommand()
        {
            var client = ModuleMainWindowModule.Client;
            client.EventAggregator.GetEvent<FeedbackCompletedEvent>().Publish(EventArgs.Empty);
        }

        private async void OnUploadLogCommand()
        {
            UploadProgress = 0D;
            Uploading = true;
            // Clearing the error here also resets HasErrorDescription to false, because the empty
            // string counts as no error.
            ErrorDescription = "";

            // DefaultParameters is static on LogService, so these values also apply to later
            // uploads; a missing setting is sent as an empty string.
            LogService.DefaultParameters["userid"] = LanbeNoSettings.GetSetting("Authentication", "UserId", "");
            LogService.DefaultParameters["server"] = LanbeNoSettings.GetSetting("Authentication", "Server", "");

            var appInfo = GetAppInfo();

            // ConfigureAwait(true) resumes on the captured context, so the property changes after
            // the await run on the thread that started the command, normally the UI thread.
            var result = await LogService.UploadAsync(Description, appInfo, new Progress<StreamProgress>(ReportProgress), _includeLogs).ConfigureAwait(true);
            
            if (result)
            {
                Uploading = false;
                
                var client = ModuleMainWindowModule.Client;
                client.EventAggregator.GetEvent<FeedbackCompletedEvent>().Publish(EventArgs.Empty);
                client.NotificationService.Show(NotificationLevel.Success, LanbeNo.Ui.Infrastructure.Properties.Resources.FeedbackThankYou);
                // Clearing the text also disables the upload command again through the Description
                // setter.
                Description = "";
            }
            else // we have an error
            {
                // For example, a result with Code 404 and Message Not Found gives the UploadFailed
                // text followed by " [404 Not Found].". Uploading is reset afterwards so the form
                // becomes editable again.
                ErrorDescription = string.Format("{0} [{1} {2}].", LanbeNo.Ui.Infrastructure.Properties.Resources.UploadFailed, result.Code, result.Message);
                Uploading = false;
            }
        }
        
        private IEnumerable<KeyValuePair<string, string>> GetAppInfo()
        {
            //X-Welnolin-ProcessHandleCount = the number of operating system handles the process has open
            //X-Welnolin-ProcessStartTime = the time that the process was started
            //X-Welnolin-ProcessUpTime = the time time elapsed since the process was started

            var appInfo = new List<KeyValuePair<string, string>>();

            var processInfo = GetProcessInfo();
            
            // If no process details could be read, appInfo stays empty and the upload still goes
            // ahead without extra entries.
            if (processInfo.Any())
            {
                appInfo.AddRange(processInfo);
            }

            return appInfo;
        }

        static private IEnumerable<KeyValuePair<string, string>> GetProcessInfo()
        {
            var processInfo = new List<KeyValuePair<string, string>>();
            // The Process object is disposed on leaving the using block; the returned list only
            // holds strings copied from it.
            using (var process = Process.GetCurrentProcess())
            {
                
                // Entries are added one at a time, so if a later property throws, the entries
                // already added are still returned; for example, only ProcessHandleCount.
                try
                {
                    var handleCount = process.HandleCount;
                    processInfo.Add(new KeyValuePair<string, string>("ProcessHandleCount", handleCount.ToString()));
                    // Start time is written with seven fractional digits and the UTC offset; up
                    // time uses the default TimeSpan form, such as 01:02:03.4567890, and both rely
                    // on local time.
                    processInfo.Add(new KeyValuePair<string, string>("ProcessStartTime", process.StartTime.ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz")));
                    processInfo.Add(new KeyValuePair<string, string>("ProcessUpTime", (DateTime.Now - process.StartTime).ToString()));
                }
                catch (Exception e)
                {
                    // if we can't get the process info, log the error but don't stop the upload of the log files
                    Platform.Current.GetLogWriter("Error").Error("Error when retrieving process information", e);
                }
                

                return processInfo;
            }
        }

        private void ReportProgress(StreamProgress progress)
        {
            // Callbacks go through RunOnUiThread so UploadProgress, which raises change
            // notifications for bound controls, is updated on the UI thread.
            LanbeNoObject.RunOnUiThread<double>(SetUploadProgress, progress.Percentage);
        }

        private void SetUploadProgress(double progressPercentage)
        {
            UploadProgress = progressPercentage;
        }
        
    }
}
