/*
 * Loads and holds the caller profiles a user can place calls under, tracks the selected one, and
 * lets a fixed profile be overridden by identifier with an optional source. It is an enablable,
 * startable service that reports profile loading and selection changes through its two events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Welnolin.LanbeNo.Telephony;
using LanbeNo.Ui.Infrastructure.Events;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ICallProfileService : ILanbeNoService, IDisposable, INotifyPropertyChanged, IEnablable, IStartable
    {
        event EventHandler<CallProfilesLoadedEventArgs> CallProfilesLoaded;

        event EventHandler<CallProfileSelectionChangedEventArgs> CallProfileSelectionChanged;

        /// <summary>
        /// The bool result reports the outcome of the load.
        /// </summary>
        Task<bool> LoadCallProfilesAsync();

        IEnumerable<ICallProfile> CallProfiles { get; }
        ICallProfile SelectedProfile { get; set; }
        bool AllowCallProfiles { get; }
        bool AllowsAnonymousMakeCalls { get; }
        bool AllowsImpersonatedMakeCalls { get; }

        void SetOverriddenFixedProfile(string profileId, CallProfileSource? source = null);

        ICallProfile OverriddenFixedProfile { get; set; }
    }
}
