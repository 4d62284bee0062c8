/*
 * Presents one group mode as a title, an availability flag and four label and value items: ring
 * mode, maximum queue size, maximum queue time and overflow destination. The constructor reads the
 * starting values from the IGroupMode and subscribes to its PropertyChanged event. The handler
 * then refreshes only the property or item that matches the changed mode property. Each Set helper
 * hides its item when the mode has no value and shows "-" for zero or blank values. IsActive,
 * IsFromSchedule and ToolTip are not derived from the mode in this class.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using ModuleMainWindow.CommonViews;
using ModuleMainWindow.Helpers;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using Welnolin.LanbeNo.Presence;
using Welnolin.LanbeNo.Telephony;

namespace ModuleMainWindow.Groups
{
  using Properties = LanbeNo.Ui.Infrastructure.Properties;

  public class GroupModeViewModel : BaseViewModel
  {
  private string _title;
    /// <summary>
    /// The ring mode item has an empty label; only its value, the ring mode name, identifies it.
    /// </summary>
    private GroupTextViewModel _dialModeVm = new GroupTextViewModel("");
    private GroupTextViewModel _highestQueueCount = new GroupTextViewModel(Properties.Resources.GroupSettingMaxCallsInQueueTitle);
    private GroupTextViewModel _maxQueueTime = new GroupTextViewModel(Properties.Resources.GroupSettingMaxQueueTimeTitle);
    private GroupTextViewModel _destination = new GroupTextViewModel(Properties.Resources.GroupSettingDestinationTitle);
    private bool _isActive;
    private bool _isFromSchedule;
    private bool _isAvailable;
    private string _tooltip;

    #region Constructor

    public GroupModeViewModel(IGroupMode mode, DelegateCommand<GroupModeViewModel> activateCommand)
    {
      // A null mode throws here, before any item is filled or any handler is attached.
      Mode = mode ?? throw new ArgumentNullException(nameof(mode));
      _title = mode.Title;
      // Every availability other than Offline counts as available.
      IsAvailable = mode.Availability != PresenceStatus.Offline;
      ActivateModeCommand = activateCommand;

      SetDialMode(_dialModeVm, mode);
      SetMaxQueueSize(_highestQueueCount, mode);
      SetMaxQueueTime(_maxQueueTime, mode);
      SetDestination(_destination, mode);

      // The four items appear in Items in this order.
      Items.Add(_dialModeVm);
      Items.Add(_highestQueueCount);
      Items.Add(_maxQueueTime);
      Items.Add(_destination);

      mode.PropertyChanged += OnMode_PropertyChanged;
    }

    #endregion

    #region Event Handlers

    private void OnMode_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (sender == null || e == null)
      {
        return;
      }

      // Property names are matched as strings; a mode property raised under a different name is
      // ignored.
      switch (e.PropertyName)
      {
        case "Title":
          Title = Mode.Title;
          break;

        case "Availability":
          IsAvailable = Mode.Availability != PresenceStatus.Offline;
          break;

        case "RingMode":
          SetDialMode(_dialModeVm, Mode);
          break;

        case "MaxQueueSize":
          SetMaxQueueSize(_highestQueueCount, Mode);
          break;

        case "QueueTimeSeconds":
          SetMaxQueueTime(_maxQueueTime, Mode);
          break;

        case "OverflowDestination":
          SetDestination(_destination, Mode);
          break;
      }
    }

    #endregion

    #region Item Viewmodels

    private static void SetDialMode(GroupTextViewModel viewModel, IGroupMode mode)
    {
      // The item is hidden when RingMode is null or Unknown. Its value is updated only while
      // shown, so a hidden item keeps its last value.
      var showTitle = mode.RingMode.HasValue && mode.RingMode != GroupRingMode.Unknown;

      viewModel.IsVisible = showTitle;
      if (showTitle)
      {
        viewModel.Value = RingModeToName(mode.RingMode.Value);
      }
    }

    /// <summary>
    /// Each known ring mode maps to a resource string; any value not listed falls back to Unknown.
    /// </summary>
    private static string RingModeToName(GroupRingMode ringMode)
    {
      switch (ringMode)
      {
        case GroupRingMode.Unknown:
          return Properties.Resources.Unknown;

        case GroupRingMode.MemberPriority:
          return Properties.Resources.RingModeMemberPriority;

        case GroupRingMode.Parallel:
          return Properties.Resources.RingModeParallel;

        case GroupRingMode.Sequential:
          return Properties.Resources.RingModeSequential;

        case GroupRingMode.RoundRobin:
          return Properties.Resources.RingModeRoundRobin;

        case GroupRingMode.None:
          return Properties.Resources.RingModeNone;

        case GroupRingMode.OverflowAfterProgram:
          return Properties.Resources.RingModeOverflowAfterProgram;

        case GroupRingMode.ImmediateOverflow:
          return Properties.Resources.RingModeImmediateOverflow;

        case GroupRingMode.Unavailable:
          return Properties.Resources.Unavailable;

        default:
          return Properties.Resources.Unknown;
      }
    }

    private static void SetDestination(GroupTextViewModel viewModel, IGroupMode mode)
    {
      var destination = mode.OverflowDestination;
      var showDestination = destination != null;

      viewModel.IsVisible = showDestination;
      if (showDestination)
      {
        // The destination is turned into text by ToString and then described by
        // DeviceStatusFormatter; a blank description shows as "-".
        var name = DeviceStatusFormatter.GetGroupOverflowDestinationDescription(destination.ToString());
        if (string.IsNullOrWhiteSpace(name))
        {
          viewModel.Value = "-";
        }
        else
        {
          viewModel.Value = name;
        }
      }
    }

    private static void SetMaxQueueSize(GroupTextViewModel viewModel, IGroupMode mode)
    {
      var maxQueueSize = mode.MaxQueueSize;
      var showMaxQueueSize = maxQueueSize != null;

      viewModel.IsVisible = showMaxQueueSize;
      if (showMaxQueueSize)
      {
        var value = maxQueueSize.Value;
        // Zero shows "-". Any other size is written with the invariant culture, so 5 becomes "5".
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

    private static void SetMaxQueueTime(GroupTextViewModel viewModel, IGroupMode mode)
    {
      var maxQueueTime = mode.QueueTimeSeconds;
      var showMaxQueueTime = maxQueueTime != null;

      viewModel.IsVisible = showMaxQueueTime;
      if (showMaxQueueTime)
      {
        // The TimeSpan is reduced to whole seconds and rebuilt from them. Zero shows "-", and 90
        // seconds becomes a 90-second span passed to FriendlyTime.
        var value = maxQueueTime.Value.TotalSeconds;
        if (value == 0)
        {
          viewModel.Value = "-";
        }
        else
        {
          var timeSpan = TimeSpan.FromSeconds(value);
          viewModel.Value = FriendlyTime.ToShortTextFromTimespan(timeSpan);
        }
      }
    }

    #endregion

    #region Properties

    public ObservableCollection<IViewModel> Items { get; } = new ObservableCollection<IViewModel>();

    public string Title
    {
      get { return _title; }
      set
      {
        // The comparison is case-sensitive, so a change in letter case alone still raises a
        // notification.
        if (!String.Equals(_title, value, StringComparison.InvariantCulture))
        {
          _title = value;
          OnPropertyChanged("Title");
        }
      }
    }

    public string ToolTip
    {
      get { return _tooltip; }
      set
      {
        // When Set reports a change, HaveToolTip is notified as well, because its value comes from
        // _tooltip.
        if (Set(ref _tooltip, value, false, nameof(ToolTip)))
        {
          OnPropertyChanged(nameof(HaveToolTip));
        }
      }
    }

    /// <summary>
    /// Both a null and an empty tooltip count as having none.
    /// </summary>
    public override bool HaveToolTip => !string.IsNullOrEmpty(_tooltip);

    public bool IsActive
    {
      get { return _isActive; }
      set
      {
        if (_isActive != value)
        {
          _isActive = value;
          OnPropertyChanged("IsActive");
        }
      }
    }

    public bool IsAvailable
    {
      get { return _isAvailable; }
      set
      {
        if(_isAvailable != value)
        {
          _isAvailable = value;
          OnPropertyChanged("IsAvailable");
        }
      }
    }

    public bool IsFromSchedule
    {
      get { return _isFromSchedule; }
      set
      {
        if (_isFromSchedule != value)
        {
          _isFromSchedule = value;
          OnPropertyChanged("IsFromSchedule");
        }
      }
    }

    internal IGroupMode Mode { get; }

    #endregion

    #region Commands

    public DelegateCommand<GroupModeViewModel> ActivateModeCommand { get; }

    #endregion

    /// <summary>
    /// Gives a short text with the title and the active and from-schedule flags.
    /// </summary>
    public override string ToString()
    {
      return string.Format("'title':'{0}', active:'{1}', 'from-sched':'{2}'", _title, _isActive, _isFromSchedule);
    }
  }
}
