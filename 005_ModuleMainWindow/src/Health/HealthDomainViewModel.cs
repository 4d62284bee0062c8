/*
 * Wraps one health domain as an overview group whose items mirror the domain's health reports. The
 * constructor picks a title, subscribes to the domain's PropertyChanged and builds the first item
 * list. Each later domain change, and each OnModified call, reruns LoadSubitems, which updates
 * matching items in place, adds new ones and reorders the softphone and audio-device groups by
 * fixed priorities. Dispose drops the subscription so the domain no longer calls back into this
 * view model.
 */
using System;
using Welnolin;
using Welnolin.Collections.Generic;
using ModuleMainWindow.Converters;
using ModuleMainWindow.Overview;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using LanbeNo.Ui.Services;

namespace ModuleMainWindow.Health
{
    public sealed class HealthDomainViewModel : OverviewItemsViewModel
    {
        #region Fields

        private readonly HealthDomain _domain;
        private bool _disposed;

        #endregion

        public HealthDomainViewModel(IHealthDomain domain)
        {
            // The interface is cast to the concrete HealthDomain, so any other implementation
            // throws InvalidCastException; null passes the cast and reaches the throw.
            _domain = (HealthDomain)domain ?? throw new ArgumentNullException(nameof(domain));

            ObjectId = domain.ObjectId;

            var title = domain.Title;
            // A blank title from the domain is replaced by a localized one for the three known
            // domain ids; any other id ends up with an empty title.
            if (string.IsNullOrWhiteSpace(title))
            {
                switch (ObjectId)
                {
                    case "SoftphoneStatus":
                        title = Resources.Softphone;
                        break;

                    case "AudioDevices":
                        title = Resources.HealthDomainAudioDevicesTitle;
                        break;

                    case "ContactIntegrationsId":
                        title = Resources.ContactIntegrationsHeaderTitle;
                        break;

                    default:
                        title = "";
                        break;
                }
            }

            Title = title;

            _domain.PropertyChanged += OnDomain_PropertyChanged;

            LoadSubitems();
        }


        #region Event Handlers

        /// <summary>
        /// The reload is passed to RunOnUiThread rather than run on the thread that raised the
        /// event.
        /// </summary>
        private void OnDomain_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) => RunOnUiThread(LoadSubitems, "OnDomain_PropertyChanged");

        #endregion


        private void LoadSubitems()
        {
            // Each report is looked up among the current items by exact, case-sensitive ObjectId:
            // a hit hands the report to that item, and a miss adds a new item. Nothing here
            // removes items, so one whose report has left the domain stays listed.
            foreach (var report in _domain.Items)
            {
                HealthItemViewModel currentItem = null;
                foreach (var item in Items)
                {
                    if (item is HealthItemViewModel healthItem
                        && healthItem.ObjectId == report.ObjectId)
                    {
                        currentItem = healthItem;
                        break;
                    }
                }

                if (currentItem != null)
                {
                    // Update item
                    currentItem.SetReport(report);
                }
                else
                {
                    var healthItemViewModel = new HealthItemViewModel(report);
                    Items.Add(healthItemViewModel);
                }
            }

            // Set the status views at the top.
            if (_domain.ObjectId == "SoftphoneStatus")
            {
                // Both comparers cast every item to HealthItemViewModel, so these two groups must
                // hold only such items.
                Items.Sort(SortSoftphoneStatusInfo);
            }
            else if (_domain.ObjectId == "AudioDevices")
            {
                Items.Sort(SortAudioDevices);
            }
        }

        protected override void OnModified() => LoadSubitems();

        /// <summary>
        /// Orders the higher priority first: GetSortOrder(3, 0) is -1, so a priority-3 item sorts
        /// ahead of a priority-0 one.
        /// </summary>
        private static int GetSortOrder(int xPrio, int yPrio)
        {
            if (xPrio > yPrio)
            {
                return -1;
            }

            return (xPrio == yPrio)
                ? 0
                : +1;
        }

        public override string ToString() => string.Format("'{0}:{1}:{2}'", ObjectId, Title, Visibility);


        #region IDisposable

        protected override void Dispose(bool disposing)
        {
            // The guard makes repeated Dispose calls skip the unsubscribe and the base call.
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                var domain = _domain;
                if (domain != null)
                {
                    domain.PropertyChanged -= OnDomain_PropertyChanged;
                }
            }
            _disposed = disposing;

            base.Dispose(disposing);
        }

        #endregion


        #region Sorting

        private static int SortAudioDevices(OverviewItemViewModelBase x, OverviewItemViewModelBase y)
        {
            int GetPriority(HealthItemViewModel item)
            {
                // Known devices run playback (2), capture (1), ringer (0); an unknown id gets 3
                // and so sorts above all of them.
                switch (item.ObjectId)
                {
                    case "audioDeviceAudioPlayback":
                        return 2;

                    case "audioDeviceAudioCapture":
                        return 1;

                    case "audioDeviceAudioRinger":
                        return 0;
                    default:
                        return 3;
                }
            }

            var item1 = (HealthItemViewModel)x;
            var item2 = (HealthItemViewModel)y;

            var xPrio = GetPriority(item1);
            var yPrio = GetPriority(item2);
            return GetSortOrder(xPrio, yPrio);
        }

        private static int SortSoftphoneStatusInfo(OverviewItemViewModelBase x, OverviewItemViewModelBase y)
        {
            int GetPriority(HealthItemViewModel item)
            {
                // SoftphoneEnabled (3), AudioTransport (2), NetworkInterfaceInfo (1), Lines (0) in
                // that order. Any other id gets 4 and is placed ahead of SoftphoneEnabled.
                switch (item.ObjectId)
                {
                    case "SoftphoneEnabled":
                        return 3;

                    case "AudioTransport":
                        return 2;

                    case "NetworkInterfaceInfo":
                        return 1;

                    case "Lines":
                        return 0;

                    default:
                        return 4;
                }
            }

            var item1 = (HealthItemViewModel)x;
            var item2 = (HealthItemViewModel)y;

            var xPrio = GetPriority(item1);
            var yPrio = GetPriority(item2);
            return GetSortOrder(xPrio, yPrio);
        }

        #endregion
    }
}
