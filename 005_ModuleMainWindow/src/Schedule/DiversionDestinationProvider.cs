/*
 * Builds the list of divert destinations for a schedule. The list holds a fixed voicemail entry, a
 * "specific" entry that the activity template can allow, and the current user's phone-number
 * dynamic fields. LoadDynamicFieldDestinations caches the dynamic entries once.
 * EvaluatePossibleDestinations rebuilds the bound Destinations collection from the fixed items and
 * that cache, and keeps SelectedDestination on an entry that is listed. Load must run before
 * Evaluate for dynamic entries to appear, and Reset lets the next load read the user again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Welnolin;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Schedule
{
    public class DiversionDestinationProvider : WPObservableBase
    {
        private readonly LogWriter _log;
        
        public DiversionDestinationProvider()
        {
            // The two fixed items are created once, so every rebuild reuses the same instances and
            // the reference-based Contains and Remove calls can find them.
            _log = Platform.Current.GetLogWriter("UI");
            DestinationItemVoicemail = new DivertDestinationItem
            {
                Title = Resources.DivertDestinationVoicemail,
                DestinationType = DivertDestinationType.Voicemail
            };

            DestinationItemSpecific = new DivertDestinationItem
            {
                Title = Resources.DivertDestinationSpecific,
                DestinationType = DivertDestinationType.Specific
            };
        }

        public readonly DivertDestinationItem DestinationItemVoicemail;
        public readonly DivertDestinationItem DestinationItemSpecific;
        /// <summary>
        /// Filled by LoadDynamicFieldDestinations and reused by every evaluation until Reset.
        /// </summary>
        public readonly List<DivertDestinationItem> DynamicFieldDestinationItems = new List<DivertDestinationItem>();

        private bool _dynamicFieldsLoaded;
        /// <summary>
        /// Once true, later loads return at once, so changes to the user's fields are not seen
        /// until Reset clears this flag.
        /// </summary>
        public bool DynamicFieldsLoaded
        {
            get { return _dynamicFieldsLoaded; }
            set { _dynamicFieldsLoaded = value; }
        }

        private bool _dynamicFieldsAdded;
        /// <summary>
        /// Cleared at the start of each evaluation, so the cached dynamic items are appended at
        /// most once per rebuild.
        /// </summary>
        private bool DynamicFieldsAdded
        {
            get { return _dynamicFieldsAdded; }
            set { _dynamicFieldsAdded = value; }
        }

        public void LoadDynamicFieldDestinations()
        {
            if (DynamicFieldsLoaded)
            {
                return;
            }

            var user = ModuleMainWindowModule.Client.CurrentUser;
            // No flag is set here, so a later call tries again, and any earlier cache is kept.
            if (user == null)
            {
                _log.Warn("No user returned when updating dynamicfield destinations");
                return;
            }
            DynamicFieldDestinationItems.Clear();
            foreach (var df in user.Dynamicfields)
            {
                // Only phone-number fields become destinations. A field titled "Mobile" with value
                // "555" is shown as "Mobile (555)", and its value is the Destination that
                // GetDestination matches.
                if (df.IsPhoneNumber)
                {
                    DynamicFieldDestinationItems.Add(new DivertDestinationItem
                        {
                            Title = df.Title + " (" + df.Value + ")",
                            DestinationType = DivertDestinationType.DynamicField,
                            Destination = df.Value
                        });
                }
            }
            DynamicFieldsLoaded = true;
        }

        public void EvaluatePossibleDestinations(IActivityTemplate activityTemplate)
        {
            // The rebuild always starts from an empty list with voicemail first.
            Destinations.Clear();
            DynamicFieldsAdded = false;
            
            Destinations.Add(DestinationItemVoicemail);
            // With a null template, only voicemail and any loaded dynamic fields are offered.
            if (activityTemplate != null)
            {
                if (!activityTemplate.AllowDestinationOverride && Destinations.Contains(DestinationItemSpecific))
                {
                    Destinations.Remove(DestinationItemSpecific);
                    SelectedDestination = DestinationItemVoicemail;
                }
                else if (activityTemplate.AllowDestinationOverride && !Destinations.Contains(DestinationItemSpecific))
                {
                    Destinations.Add(DestinationItemSpecific);
                }
            }

            if (DynamicFieldsLoaded && !DynamicFieldsAdded)
            {
                Destinations.AddRange(DynamicFieldDestinationItems);
                DynamicFieldsAdded = true;
            }

            // When voicemail is the only option, it is selected automatically.
            if (Destinations.Count == 1)
            {
                SelectedDestination = Destinations[0];
            }

            // A null selection, or one that is no longer listed, falls back to voicemail.
            if (!Destinations.Contains(SelectedDestination))
            {
                SelectedDestination = DestinationItemVoicemail;
            }
        }

        private DivertDestinationItem _selectedDestination;
        public DivertDestinationItem SelectedDestination
        {
            get { return _selectedDestination; }
            set { Set(ref _selectedDestination, value); }
        }

        public ObservableCollection<DivertDestinationItem> Destinations { get; } = new ObservableCollection<DivertDestinationItem>();

        public DivertDestinationItem GetDestination(string address)
        {
            // Returns null for an empty address or when nothing matches. The match ignores case
            // and only looks at listed items. The fixed items get no Destination here, so matches
            // come from dynamic entries.
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }

            return Destinations.FirstOrDefault(dest => string.Equals(dest.Destination, address, StringComparison.InvariantCultureIgnoreCase));
        }

        public void Reset()
        {
            // Destinations keeps its current contents until the next evaluation.
            DynamicFieldsLoaded = false;
            DynamicFieldsAdded = false;
        }
    }
}
