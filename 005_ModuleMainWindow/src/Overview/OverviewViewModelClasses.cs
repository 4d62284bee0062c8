/*
 * Provides view models for overview list entries: a twinning toggle driven by the current user's
 * route service, a generic action entry and a group header. The twinning model subscribes to
 * user-instance changes and moves its route-service handlers from the old instance to the new one.
 * On each routes load it needs exactly two routes whose titles mark twinning on and off. When both
 * are present it stores them, sets title, active state and visibility, then rebuilds its one
 * context-menu item on the UI thread. A click activates whichever stored route reverses the
 * current state.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Welnolin;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Overview
{
    public class OverviewTwinningModeViewModel : OverviewItemViewModelBase
    {
        /// <summary>
        /// Null when no platform is current, since the lookup uses a null-conditional call.
        /// </summary>
        private readonly LogWriter _log;
        private bool _isActive;
        /// <summary>
        /// Set only by a load that finds both routes; later loads that don't find them leave both
        /// fields as they were.
        /// </summary>
        private IRoute _enableTwinning;
        private IRoute _disableTwinning;

        public OverviewTwinningModeViewModel()
        {
            _log = Platform.Current?.GetLogWriter("UI")["TwinningModeOverview"];

            Title = "";
            ClickCommand = new DelegateCommand<OverviewTwinningModeViewModel>(OnToggleTwinning, CanToggleTwinning);
            ModuleMainWindowModule.Client.CurrentUserInstanceChanged += Client_CurrentUserInstanceChanged;
        }

        public ObservableCollection<ContextMenuItemViewModel<OverviewTwinningModeViewModel>> ContextMenuItems { get; } = new ObservableCollection<ContextMenuItemViewModel<OverviewTwinningModeViewModel>>();

        /// <summary>
        /// Detaching from the old instance before attaching to the new one keeps a single set of
        /// handlers attached across user switches.
        /// </summary>
        private void Client_CurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            if (e.OldInstance != null)
            {
                e.OldInstance.RouteService.RoutesLoaded -= OnRouteService_RoutesLoaded;
                e.OldInstance.RouteService.PropertyChanged -= OnRouteService_PropertyChanged;
            }

            if (e.NewInstance != null)
            {
                e.NewInstance.RouteService.RoutesLoaded += OnRouteService_RoutesLoaded;
                e.NewInstance.RouteService.PropertyChanged += OnRouteService_PropertyChanged;
                // Visibility first follows whether the route service is started; the routes-loaded
                // handler refines it later.
                IsVisible = e.NewInstance.RouteService.IsStarted;
            }
        }

        private void OnRouteService_RoutesLoaded(object sender, EventArgs e)
        {
            if (_log.IsVerboseEnabled)
            {
                _log.Verbose("OnRouteService_RoutesLoaded()");
            }

            var routeService = (IRouteService) sender;
            var routes = routeService.Routes;
            // A null route list counts as zero and takes the hidden path below.
            var count = routes?.Count() ?? 0;

            // Exactly two routes are required: with three routes the entry hides even if two of
            // them carry matching titles.
            if (2 != count)
            {
                _log.Info($"Disabling twinning since route count is {count}");

                IsVisible = false;
                IsActive = false;

                return;
            }

            IRoute enable = null, disable = null;

            foreach (var route in routes)
            {
                var title = route.Title;

                // Titles are compared ignoring case, so "Twinning On" and "MOBILE TWINNING
                // ENABLED" both pick the enable route.
                if (string.Equals(title, "twinning on", StringComparison.InvariantCultureIgnoreCase) ||
                    string.Equals(title, "mobile twinning enabled", StringComparison.InvariantCultureIgnoreCase))
                {
                    enable = route;
                }
                else if (string.Equals(title, "twinning off", StringComparison.InvariantCultureIgnoreCase) ||
                         string.Equals(title, "mobile twinning disabled", StringComparison.InvariantCultureIgnoreCase))
                {
                    disable = route;
                }
            }

            var isActive = false;

            if (enable != null && disable != null)
            {
                // The active state is read from the enable route's Activated flag, not from the
                // disable route.
                isActive = enable.Activated;

                _enableTwinning = enable;
                _disableTwinning = disable;

                Title = isActive ? Resources.TwinningOnTitle : Resources.TwinningOffTitle;

                IsActive = isActive;

                IsVisible = true;
            }
            else
            {
                IsVisible = false;
                IsActive = false;
            }

            // Runs on both paths; when hidden, isActive is false, so the menu offers the enable
            // item.
            LanbeNoObject.RunOnUiThread(CreateContextMenu, isActive, nameof(OnRouteService_RoutesLoaded));
        }

        private void CreateContextMenu(bool isActive)
        {
            // Clearing first keeps the menu at exactly one item after repeated loads.
            ContextMenuItems.Clear();
            var icon = ContextMenuIconWrapper.Instance[isActive ? ContextMenuIconWrapper.IconIndex.TwinningActive : ContextMenuIconWrapper.IconIndex.TwinningInactive];
            var title = isActive ? Resources.ContextMenuDisableTwinning : Resources.ContextMenuEnableTwinning;
            var item = new ContextMenuItemViewModel<OverviewTwinningModeViewModel>(icon, title, ClickCommand, this, "", false);

            ContextMenuItems.Add(item);
        }

        private void OnRouteService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if ((sender == null) || (e == null))
            {
                return;
            }

            if (e.PropertyName == nameof(IRouteService.IsStarted))
            {
                // Reads IsStarted from the current user rather than from the sender, falling back
                // to false when there is no current user.
                LanbeNoObject.RunOnUiThread(SetIsVisible, ModuleMainWindowModule.Client.CurrentUser?.RouteService.IsStarted ?? false, nameof(OnRouteService_PropertyChanged));
            }
        }

        /// <summary>
        /// The command can always execute; the handler itself skips when no route is stored.
        /// </summary>
        private bool CanToggleTwinning(OverviewTwinningModeViewModel arg)
        {
            return true;
        }

        public DelegateCommand<OverviewTwinningModeViewModel> ClickCommand { get; }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // Skipping equal values avoids raising a change notification when nothing changed.
                if (_isActive == value)
                {
                    return;
                }

                _isActive = value;

                OnPropertyChanged(nameof(IsActive));
            }
        }

        private async void OnToggleTwinning(OverviewTwinningModeViewModel obj)
        {
            // With IsActive true the disable route is chosen, and with false the enable route;
            // IsActive itself is not changed here.
            var route = IsActive ? _disableTwinning : _enableTwinning;

            if (route != null)
            {
                try
                {
                    // The continuation is not tied to the UI context, and any exception is caught
                    // and logged so it does not escape this async void handler.
                    await route.ActivateAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log?.Info($"Toggling twinning failed: {ex}");
                }
            }
        }
    }

    public class OverviewActionViewModel : OverviewItemViewModelBase
    {
        /// <summary>
        /// Stores the caller's title, glyph, tooltip and command; the context menu starts empty.
        /// </summary>
        public OverviewActionViewModel(string title, string glyph, DelegateCommand<OverviewActionViewModel> onClickCommand, string tooltip)
        {
            Title = title;
            ClickCommand = onClickCommand;
            ToolTip = tooltip;
            Glyph = glyph;
        }

        public DelegateCommand<OverviewActionViewModel> ClickCommand { get; }
        public ObservableCollection<ContextMenuItemViewModel<OverviewActionViewModel>> ContextMenuItems { get; } = new ObservableCollection<ContextMenuItemViewModel<OverviewActionViewModel>>();
    }

    public sealed class OverviewGroupHeaderViewModel : OverviewItemViewModelBase
    {
        public OverviewGroupHeaderViewModel(string title)
        {
            Title = title;
        }
    }

}
