/*
 * Presents one health report as an overview item: title, subtitle and health state are read live
 * from the current report, and the glyph is chosen from the report's ObjectId. SetReport swaps
 * which report is watched, moving the PropertyChanged subscription from the old report to the new
 * one. Each report change raises notifications for all three read-through properties on the UI
 * thread. Dispose releases the subscription.
 */
using System;
using Welnolin;
using ModuleMainWindow.Overview;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using LanbeNo.Ui.Services;

namespace ModuleMainWindow.Health
{
    public sealed class HealthItemViewModel : OverviewItemViewModelBase
    {
        #region Fields

        private bool _disposed;

        private IHealthReport _healthReport;

        #endregion

        #region Constructors

        public HealthItemViewModel(IHealthReport report)
        {
            // Runs the full SetReport path, so a null report throws ArgumentNullException and no
            // item is built without a report.
            SetReport(report);
        }

        #endregion

        #region Properties

        public override string Title => _healthReport?.Title ?? "";
        public override string Subtitle => _healthReport.Subtitle ?? "";
        public HealthStatus HealthState => _healthReport?.State ?? HealthStatus.Unknown;

        #endregion

        #region Helper Methods

        private void OnHealthReportPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
            => RunOnUiThread(UpdateItem, "OnHealthReportPropertyChanged");

        private void UpdateItem()
        {
            OnPropertyChanged(nameof(Title));
            OnPropertyChanged(nameof(Subtitle));
            OnPropertyChanged(nameof(HealthState));
        }

        #endregion

        #region Public Methods

        public void SetReport(IHealthReport report)
        {
            var currentReport = _healthReport;
            var newReport = report ?? throw new ArgumentNullException(nameof(report));

            // Reference comparison: passing the report already held does nothing, so repeated
            // updates from the domain don't re-subscribe or add a second handler.
            if (newReport != currentReport)
            {
                if (currentReport != null)
                {
                    // Unhooking the old report first keeps a replaced report from still driving
                    // notifications on this item.
                    currentReport.PropertyChanged -= OnHealthReportPropertyChanged;
                }

                ObjectId = newReport.ObjectId;

                _healthReport = newReport;
                newReport.PropertyChanged += OnHealthReportPropertyChanged;

                // The glyph is set only when the report object changes, from its ObjectId at that
                // moment; unknown ids get the default glyph.
                switch (ObjectId)
                {
                    case "SoftphoneStatus":
                        Glyph = "\ue225";
                        break;

                    case "Lines":
                        Glyph = "\xE225";
                        break;

                    case "AudioTransport":
                        Glyph = "\xE225";
                        break;

                    case "audioDeviceAudioPlayback":
                        Glyph = "\xf8df";
                        break;

                    case "audioDeviceAudioRinger":
                        Glyph = "\xf8df";
                        break;

                    case "audioDeviceAudioCapture":
                        Glyph = "\xF130";
                        break;

                    case "OutlookDomainId":
                        Glyph = "\xF2C2";
                        break;

                    case "NetworkInterfaceInfo":
                        Glyph = "\xF6FF";
                        break;

                    default:
                        Glyph = "\xE225";
                        break;
                }
            }
        }

        #endregion

        public override string ToString() => string.Format("'{0}':'{1}':'{2}':'{3}'", ObjectId, Title, HealthState, Visibility);


        #region IDisposable

        /// <summary>
        /// Disposing releases the report subscription; a second call returns at the guard.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                var report = _healthReport;
                if (report != null)
                {
                    report.PropertyChanged -= OnHealthReportPropertyChanged;
                }
            }
            _disposed = disposing;

            base.Dispose(disposing);
        }

        #endregion
    }
}
