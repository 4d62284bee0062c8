/*
 * Enablable, startable service that exposes groups as a read-only list and finds groups by filter
 * text with an optional limit and phone-number requirement. It also reports a new-voicemail total.
 * GroupsLoaded, GroupModesLoaded and GroupLoginStateChanged notify observers of loading and of
 * group login changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IGroupService : ILanbeNoService, IDisposable, INotifyPropertyChanged, IEnablable, IStartable
    {
        event EventHandler<EventArgs> GroupsLoaded;
        event EventHandler<EventArgs> GroupModesLoaded;
        event EventHandler<GroupLoginStateChangedEventArgs> GroupLoginStateChanged;

        IReadOnlyList<IGroup> Groups { get; }

        int NewVoicemailTotalCount { get; }

        IEnumerable<IGroup> FindGroups(string filter, int? maxCount = null, bool requirePhonenumber = false);

        /// <summary>
        /// Load the supported modes that are available to set as an active mode
        /// </summary>
        Task LoadGroupModesAsync();
    }
}
