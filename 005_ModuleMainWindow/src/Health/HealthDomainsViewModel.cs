/*
 * Overview item whose only addition is an observable list of child overview items, created once
 * and never replaced.
 */
using System.Collections.ObjectModel;
using ModuleMainWindow.Overview;

namespace ModuleMainWindow.Health
{
    public class HealthDomainsViewModel : OverviewItemViewModelBase
    {
        public ObservableCollection<OverviewItemViewModelBase> Items { get; } = new ObservableCollection<OverviewItemViewModelBase>();
    }
}
