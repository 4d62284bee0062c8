/*
 * Builds the fixed list of label and value rows shown in a group's detail panel and keeps them in
 * step with the group while it is loaded. The constructor creates every row once, in display
 * order. OnLoad reads the group from GroupContext, fills the rows and subscribes to change
 * notifications on the group and on its active mode, status and statistics objects. Each Load
 * method unsubscribes from the object it held before subscribing to the new one, so swapping or
 * clearing a sub-object never leaves two handlers attached. OnUnload detaches the group handler
 * and passes null to each Load method.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using Welnolin;
using Welnolin.Collections.Generic;
using Welnolin.LanbeNo.Telephony;
using ModuleMainWindow.Helpers;
using ModuleMainWindow.CommonViews;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using Welnolin.LanbeNo.Monitoring;

namespace ModuleMainWindow.Groups
{
    /// <summary>
    /// Shows one group's settings and today's call counts; OnLoad and OnUnload must be called in
    /// pairs, because handlers attached in one are removed only in the other.
    /// </summary>
    public class GroupInformationViewModel : GroupBaseViewModel
    {
        private readonly LogWriter _log;

        /// <summary>
        /// Rows for the group's behavior; each keeps a fixed title, and only its Value and
        /// IsVisible are rewritten as data arrives.
        /// </summary>
        private readonly GroupTextViewModel _activeGroupModeVM;
        private readonly GroupTextViewModel _addressVm;
        private readonly GroupTextViewModel _dialModeVm;

        /// <summary>
        /// Subheaders carry no value of their own; their visibility is recomputed from the rows
        /// beneath them.
        /// </summary>
        private readonly GroupSubheaderViewModel _overflowHeader;

        private readonly GroupTextViewModel _highestQueueCount;
        private readonly GroupTextViewModel _maxQueueTime;
        private readonly GroupTextViewModel _destination;

        private readonly GroupSubheaderViewModel _callsTodayHeader;

        private readonly GroupTextViewModel _incomming;
        private readonly GroupTextViewModel _answered;
        private readonly GroupTextViewModel _lost;
        private readonly GroupTextViewModel _overflow;
        private readonly GroupTextViewModel _meanWaitTime;

        /// <summary>
        /// The order of the Add calls in the constructor is the display order, and rows are hidden
        /// rather than removed, so the collection never changes size after construction.
        /// </summary>
        public ObservableCollection<IViewModel> Items { get; } = new ObservableCollection<IViewModel>();

        /// <summary>
        /// The objects currently subscribed to, kept so the next Load call can unsubscribe from
        /// exactly these before switching.
        /// </summary>
        private IActiveGroupMode _activeGroupMode;
        private MTelephonyDataStore _statistics;
        private TGroupStatus _groupStatus;

        public GroupInformationViewModel()
        {
            _log = Platform.Current.GetLogWriter("Groups");

            // Group behavior
            _activeGroupModeVM = new GroupTextViewModel(Resources.GroupActiveModeTitle);
            _addressVm = new GroupTextViewModel(Resources.GroupAddressTitle);
            _dialModeVm = new GroupTextViewModel(Resources.GroupModeDialModeTitle);

            // Group overflow details
            _overflowHeader = new GroupSubheaderViewModel(Resources.GroupSettingOverflowTitle);
            _highestQueueCount = new GroupTextViewModel(Resources.GroupSettingMaxCallsInQueueTitle);
            _maxQueueTime = new GroupTextViewModel(Resources.GroupSettingMaxQueueTimeTitle);
            _destination = new GroupTextViewModel(Resources.GroupSettingDestinationTitle);

            // Statistics
            _callsTodayHeader = new GroupSubheaderViewModel(Resources.GroupStatsCallsTodayTitle);
            _incomming = new GroupTextViewModel(Resources.GroupStatsIncomingCallsTodayTitle);
            _answered = new GroupTextViewModel(Resources.GroupStatsAnsweredCallsTodayTitle);
            _lost = new GroupTextViewModel(Resources.GroupStatsMissedCallsTitle);
            _overflow = new GroupTextViewModel("Overflow");
            _meanWaitTime = new GroupTextViewModel(Resources.GroupStatsMeanWaitTime);

            Items.Add(_activeGroupModeVM);
            Items.Add(_addressVm);
            Items.Add(_dialModeVm);
            Items.Add(_overflowHeader);
            Items.Add(_highestQueueCount);
            Items.Add(_maxQueueTime);
            Items.Add(_destination);
            Items.Add(_callsTodayHeader);
            Items.Add(_incomming);
            Items.Add(_answered);
            Items.Add(_lost);
            Items.Add(_overflow);
            Items.Add(_meanWaitTime);

            // Placeholder until statistics arrive; LoadStatistics also shows this text for a zero
            // average.
            _meanWaitTime.Value = "--:--:--";
        }

        protected override void OnLoad()
        {
            // A missing context is an exception here, whereas the change handlers below simply
            // return when the group is null.
            var group = GroupContext?.Group
                        ?? throw new InvalidOperationException("Unable to retrieve GroupContext since current reference is null.");
            _log?.Info($"Loading details for group: ({group.ObjectId}) : {group.Extension} : '{group.DisplayName}'");
            
            _addressVm.Value = group.Extension;

            // Removed only in OnUnload, so calling OnLoad twice without OnUnload in between
            // attaches this handler twice.
            group.PropertyChanged += Group_PropertyChanged;

            var activeMode = group.ActiveMode;
            LoadActiveMode(activeMode);

            var groupStatus = group.GroupStatus;
            LoadGroupStatus(groupStatus);

            var statistics = group.Statistics;
            LoadStatistics(statistics);
        }

        /// <summary>
        /// Routes a group change to the matching update; when ActiveMode, Statistics or GroupStatus
        /// is replaced by a new object, the Load method moves the subscription to that object.
        /// Other property names are ignored.
        /// </summary>
        private void Group_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null) { return; }
            if (e == null) { return; }

            var group = GroupContext?.Group;
            if (group == null) { return; }

            switch (e.PropertyName)
            {
                case nameof(group.Extension):
                    _addressVm.Value = group.Extension;
                    break;

                case nameof(group.ActiveMode):
                    var activeMode = group.ActiveMode;
                    LoadActiveMode(activeMode);
                    break;

                case nameof(group.Statistics):
                    LoadStatistics(group.Statistics);
                    break;

                case nameof(group.GroupStatus):
                    LoadGroupStatus(group.GroupStatus);
                    break;
            }
        }

        /// <summary>
        /// Reads the mode again from the group rather than from sender; only a title change updates
        /// the row, and ActiveModeId and any other property are ignored.
        /// </summary>
        private void ActiveMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null) { return; }
            if (e == null) { return; }

            var activeMode = GroupContext?.Group?.ActiveMode;
            if (activeMode == null) { return; }

            switch (e.PropertyName)
            {
                case nameof(activeMode.Title):
                    _activeGroupModeVM.Value = activeMode.Title;
                    break;

                case nameof(activeMode.ActiveModeId):
                    // Do nothing
                    break;
            }
        }

        /// <summary>
        /// Unsubscribes from the previous mode before storing the new one. On null, no branch
        /// clears the title row, so it keeps its last text.
        /// </summary>
        private void LoadActiveMode(IActiveGroupMode activeMode)
        {
            var oldValue = _activeGroupMode;
            if (oldValue != null)
            {
                oldValue.PropertyChanged -= ActiveMode_PropertyChanged;
            }

            _activeGroupMode = activeMode;
            if (activeMode != null)
            {
                activeMode.PropertyChanged += ActiveMode_PropertyChanged;
                _activeGroupModeVM.Value = activeMode.Title;
            }
        }

        /// <summary>
        /// Each count row is visible only when its nullable value is present, and its text is set
        /// only then, so a hidden row keeps its previous text until the value returns.
        /// </summary>
        private void LoadStatistics(MTelephonyDataStore newStats)
        {
            var oldStats = _statistics;
            if (oldStats != null)
            {
                oldStats.PropertyChanged -= OnStatistics_PropertyChanged;
            }

            _statistics = newStats;
            if (newStats == null)
            {
                _incomming.IsVisible = false;
                _answered.IsVisible = false;
                _lost.IsVisible = false;
                _overflow.IsVisible = false;
                _meanWaitTime.IsVisible = false;
            }
            else
            {
                newStats.PropertyChanged += OnStatistics_PropertyChanged;

                // Invariant formatting keeps the digits and minus sign independent of the user's
                // culture.
                _incomming.IsVisible = newStats.CallsTodayInbound.HasValue;
                if (newStats.CallsTodayInbound.HasValue) { _incomming.Value = newStats.CallsTodayInbound.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }

                _answered.IsVisible = newStats.CallsTodayConnected.HasValue;
                if (newStats.CallsTodayConnected.HasValue) { _answered.Value = newStats.CallsTodayConnected.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }

                _lost.IsVisible = newStats.CallsTodayLost.HasValue;
                if (newStats.CallsTodayLost.HasValue) { _lost.Value = newStats.CallsTodayLost.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); } 
                _overflow.IsVisible = newStats.CallsTodayOverflow.HasValue;
                if (newStats.CallsTodayOverflow.HasValue) { _overflow.Value = newStats.CallsTodayOverflow.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }

                _meanWaitTime.IsVisible = newStats.AverageDialTime.HasValue;
                if (newStats.AverageDialTime.HasValue)
                {
                    var value = newStats.AverageDialTime.GetValueOrDefault();
                    // A zero average shows the placeholder; otherwise it is shown as hours,
                    // minutes and seconds, e.g. 95 seconds becomes 00:01:35.
                    _meanWaitTime.Value = value == TimeSpan.Zero ? "--:--:--" : value.ToString(@"hh\:mm\:ss");
                }
            }

            // The header is shown only while at least one statistics row is visible; null
            // statistics hide all five rows, and so the header as well.
            _callsTodayHeader.IsVisible = _incomming.IsVisible || _answered.IsVisible || _lost.IsVisible ||
                                          _overflow.IsVisible || _meanWaitTime.IsVisible;
        }

        /// <summary>
        /// Follows the same swap-and-subscribe steps as LoadStatistics for the dial mode row and
        /// the overflow rows.
        /// </summary>
        private void LoadGroupStatus(TGroupStatus newStatus)
        {
            var oldStatus = _groupStatus;
            if (oldStatus != null)
            {
                oldStatus.PropertyChanged -= OnGroupStatus_PropertyChanged;
            }

            _groupStatus = newStatus;
            if (newStatus == null)
            {
                _dialModeVm.IsVisible = false;
                _highestQueueCount.IsVisible = false;
                _maxQueueTime.IsVisible = false;
                _destination.IsVisible = false;
            }
            else
            {
                newStatus.PropertyChanged += OnGroupStatus_PropertyChanged;

                _dialModeVm.IsVisible = newStatus.RingMode.HasValue;
                // The row shows the ToString text of the ring mode and is hidden when RingMode has
                // no value.
                _dialModeVm.Value = newStatus.RingMode.GetValueOrDefault().ToString();

                SetMaxQueueSize(_highestQueueCount, newStatus);
                SetMaxQueueTime(_maxQueueTime, newStatus);
                SetDestination(_destination, newStatus);
            }

            // Only the three overflow rows decide this header; the dial mode row sits above it and
            // does not count.
            _overflowHeader.IsVisible = _highestQueueCount.IsVisible || _maxQueueTime.IsVisible || _destination.IsVisible;
        }


        /// <summary>
        /// The row is shown only when an overflow target is set; the target's string form is turned
        /// into a description, and a blank description is shown as a dash.
        /// </summary>
        private static void SetDestination(GroupTextViewModel viewModel, TGroupStatus groupStatus)
        {
            var uri = groupStatus.Overflow;
            var visible = uri != null;
            viewModel.IsVisible = visible;
            if (visible)
            {
                var text = DeviceStatusFormatter.GetGroupOverflowDestinationDescription(uri.ToString());
                if (string.IsNullOrWhiteSpace(text))
                {
                    viewModel.Value = "-";
                }
                else
                {
                    viewModel.Value = text;
                }
            }
        }

        /// <summary>
        /// Null hides the row, a maximum of 0 is shown as a dash, and any other number is shown as
        /// is, e.g. 5 shows "5".
        /// </summary>
        private static void SetMaxQueueSize(GroupTextViewModel viewModel, TGroupStatus groupStatus)
        {
            var maxSize = groupStatus.MaxQueueSize;
            var visible = maxSize.HasValue;
            viewModel.IsVisible = visible;
            if (visible)
            {
                var value = maxSize.GetValueOrDefault();
                if (value == 0)
                {
                    viewModel.Value = "-";
                }
                else
                {
                    viewModel.Value = value.ToString(CultureInfo.InvariantCulture);
                }
            }
        }

        /// <summary>
        /// The value is read as seconds and passed to TimeSpan.FromSeconds, so 90 becomes a
        /// one-and-a-half-minute span that FriendlyTime turns into short text. 0 shows a dash, and
        /// null hides the row.
        /// </summary>
        private static void SetMaxQueueTime(GroupTextViewModel viewModel, TGroupStatus groupStatus)
        {
            var timeInMiliSeconds = groupStatus.QueueTimeSeconds;
            var visible = timeInMiliSeconds.HasValue;
            viewModel.IsVisible = visible;
            if (visible)
            {
                var sek = timeInMiliSeconds.GetValueOrDefault();
                if (sek == 0)
                {
                    viewModel.Value = "-";
                }
                else
                {

                    var text = FriendlyTime.ToShortTextFromTimespan(TimeSpan.FromSeconds(sek));
                    viewModel.Value = text;
                }
            }
        }

        /// <summary>
        /// Handles changes inside the status object held now; the cases reuse the Set helpers from
        /// LoadGroupStatus, so the rules for each row are the same in both paths.
        /// </summary>
        private void OnGroupStatus_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null) { return; }
            if (e == null) { return; }
            
            var oldStatus = _groupStatus;
            if (oldStatus == null) { return; }

            switch (e.PropertyName)
            {
                case nameof(oldStatus.RingMode):
                    _dialModeVm.IsVisible = oldStatus.RingMode != null;
                    if (oldStatus.RingMode != null)
                    {
                        _dialModeVm.Value = oldStatus.RingMode.GetValueOrDefault().ToString();
                    }
                    break;

                case nameof(oldStatus.Overflow):
                    SetDestination(_destination, oldStatus);
                    break;

                case nameof(oldStatus.MaxQueueSize):
                    SetMaxQueueSize(_highestQueueCount, oldStatus);
                    break;

                case nameof(oldStatus.QueueTimeSeconds):
                    SetMaxQueueTime(_maxQueueTime, oldStatus);
                    break;
            }
        }

        /// <summary>
        /// Reads from the held statistics object, not from sender, and updates only the row whose
        /// property changed.
        /// </summary>
        private void OnStatistics_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null) { return; }
            if (e == null) { return; }

            var stats = _statistics;
            if (stats == null) { return; }

            switch (e.PropertyName)
            {
                case nameof(stats.AverageDialTime):
                    _meanWaitTime.IsVisible = stats.AverageDialTime != null;
                    if (stats.AverageDialTime != null) { _meanWaitTime.Value = stats.AverageDialTime.GetValueOrDefault().ToString(@"hh\:mm\:ss"); }
                    break;

                case nameof(stats.CallsTodayInbound):
                    _incomming.IsVisible = stats.CallsTodayInbound != null;
                    if (stats.CallsTodayInbound != null) { _incomming.Value = stats.CallsTodayInbound.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }
                    break;

                case nameof(stats.CallsTodayConnected):
                    _answered.IsVisible = stats.CallsTodayConnected != null;
                    if (stats.CallsTodayConnected != null) { _answered.Value = stats.CallsTodayConnected.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }
                    break;

                case nameof(stats.CallsTodayOverflow):
                    _overflow.IsVisible = stats.CallsTodayOverflow != null;
                    if (stats.CallsTodayOverflow != null) { _overflow.Value = stats.CallsTodayOverflow.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }
                    break;

                case nameof(stats.CallsTodayLost):
                    _lost.IsVisible = stats.CallsTodayLost != null;
                    if (stats.CallsTodayLost != null) { _lost.Value = stats.CallsTodayLost.GetValueOrDefault().ToString(CultureInfo.InvariantCulture); }
                    break;
            }
        }

        /// <summary>
        /// The group may already be gone from the context. The sub-object handlers are still
        /// removed, because the Load calls below work from the references held in the fields, not
        /// from the group.
        /// </summary>
        protected override void OnUnload()
        {
            var group = GroupContext?.Group;
            if (group != null)
            {
                group.PropertyChanged -= Group_PropertyChanged;
                _log?.Info($"Unloading details for : ({group?.ObjectId}) : {group?.Extension} : '{group?.DisplayName}'");
            }

            LoadStatistics(null);
            LoadGroupStatus(null);
            LoadActiveMode(null);
        }
    }
}
