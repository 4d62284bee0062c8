/*
 * Shows a group's modes as a list of item view models, marks which one is active and activates a
 * mode on command. OnLoad builds the items from GroupContext.Group, sorts them by title and
 * records the active item, then subscribes to the group's PropertyChanged; OnUnload detaches that
 * handler and clears the list. When the group's ActiveMode changes, the update is run on the UI
 * thread, where non-matching items are reset and the matching one is marked active. One activate
 * command is shared by every item and can execute only while the group allows modes.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Groups
{
    public class GroupModesViewModel : GroupBaseViewModel
    {
        #region Private Fields

        private readonly DelegateCommand<GroupModeViewModel> _activateModeCommand;
        private GroupModeViewModel _activeModeViewModel;

        #endregion


        #region Public Properties

        public ObservableCollection<GroupModeViewModel> Items { get; } = new ObservableCollection<GroupModeViewModel>();

        #endregion

        #region Ctors

        public GroupModesViewModel()
        {
            _activateModeCommand = new DelegateCommand<GroupModeViewModel>(OnActivateGroupMode, CanActivateGroupMode);
        }

        #endregion

        #region Base Implementation

        protected override void OnLoad()
        {
            // OnLoad needs both a GroupContext and its Group; without them it throws before
            // building any items.
            IGroup group = GroupContext?.Group ?? throw new InvalidOperationException("Unable to retrieve GroupContext since current reference is null.");
            IActiveGroupMode activeMode = group.ActiveMode;
            // Reads the same ActiveMode as the loop below; a group without an active mode loads
            // with no item marked active.
            bool isScheduleActive = activeMode != null && !activeMode.CanRevertToSchema;
            GroupModeViewModel activeGroupModeVm = null;

            var modeVms = new List<GroupModeViewModel>();
            foreach (var mode in group.Modes)
            {
                // Modes are matched to the active mode with Equals, not by reference, so a
                // separate active-mode object still marks the right item.
                bool isActive = activeMode != null && activeMode.Equals(mode);
                var modeVm = new GroupModeViewModel(mode, _activateModeCommand);
                if (isActive)
                {
                    modeVm.IsActive = true;
                    modeVm.IsFromSchedule = isScheduleActive;
                    activeGroupModeVm = modeVm;
                }
                else modeVm.IsActive = false;

                // The double-click tooltip is set only when the group allows modes, matching when
                // the shared command can execute.
                if (group.AllowModes)
                    modeVm.ToolTip = Resources.TooltipDoubleClickToActivateGroupMode;

                modeVms.Add(modeVm);
            }

            // Sorting the local list before adding means Items receives the modes already in their
            // final order.
            modeVms.Sort(CompareGroupModesForSort);
            Items.AddRange(modeVms);
            _activeModeViewModel = activeGroupModeVm;
            // This subscription is removed again in OnUnload; both use GroupContext.Group, so the
            // same group must still be there at unload.
            group.PropertyChanged += Group_PropertyChanged;
        }

        protected override void OnUnload()
        {
            var group = GroupContext.Group;

            // With no group present, the handler is not detached and Items is left as it is.
            if (group != null)
            {
                group.PropertyChanged -= Group_PropertyChanged;
                Items.Clear();
            }
        }

        private void Group_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
                return;

            var group = GroupContext.Group;
            if (group == null)
                return;

            // Only ActiveMode changes are handled, and the value read here is what the UI-thread
            // update compares against.
            if (e.PropertyName == nameof(group.ActiveMode))
            {
                LanbeNoObject.RunOnUiThread(UpdateActiveGroupMode, group.ActiveMode);
            }
        }

        /// <summary>
        /// Reads the current ActiveMode and queues the same UI-thread update; when there is no
        /// active mode it returns without resetting any item.
        /// </summary>
        public void UpdateActiveGroupMode()
        {
            var activeMode = GroupContext?.Group?.ActiveMode;
            if (activeMode != null)
            {
                LanbeNoObject.RunOnUiThread(UpdateActiveGroupMode, activeMode);
            }
        }

        /// <summary>
        /// Non-matching items are reset inside the loop, and the previously active item is reset
        /// again afterwards before the match is set. Example: if A was active and B becomes active,
        /// A and the rest are cleared, then B gets IsActive true and ActiveGroupMode becomes B. If
        /// nothing matches, every item is cleared but ActiveGroupMode keeps its old reference.
        /// </summary>
        private void UpdateActiveGroupMode(IActiveGroupMode activeGroupMode)
        {
            GroupModeViewModel activeGroupModeVm = null;
            foreach (var modeVm in Items)
            {
                if (activeGroupMode != null && activeGroupMode.Equals(modeVm.Mode))
                    activeGroupModeVm = modeVm;
                else
                {
                    modeVm.IsActive = false;
                    modeVm.IsFromSchedule = false;
                }
            }

            var activeModeVm = _activeModeViewModel;
            if (activeModeVm != null)
            {
                activeModeVm.IsActive = false;
                activeModeVm.IsFromSchedule = false;
            }

            if (activeGroupModeVm != null)
            {
                activeGroupModeVm.IsActive = true;
                // IsFromSchedule is true when the active mode cannot revert to schema, the same
                // rule OnLoad uses.
                activeGroupModeVm.IsFromSchedule = !activeGroupMode.CanRevertToSchema;
                ActiveGroupMode = activeGroupModeVm;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Titles are compared ignoring case in the current UI culture, so "night" and "Night" sort
        /// as equal.
        /// </summary>
        static int CompareGroupModesForSort<T>(T a, T b) where T : GroupModeViewModel
        {
            return string.Compare(a.Title, b.Title, true, CultureInfo.CurrentUICulture);
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The notification fires only for a different instance; OnLoad writes the field directly,
        /// so loading raises none.
        /// </summary>
        public GroupModeViewModel ActiveGroupMode
        {
            get => _activeModeViewModel;
            set
            {
                if (!ReferenceEquals(_activeModeViewModel, value))
                {
                    _activeModeViewModel = value;
                    OnPropertyChanged(nameof(ActiveGroupMode));
                }
            }
        }

        #endregion

        #region Invocators

        bool CanActivateGroupMode(GroupModeViewModel modeVm)
        {
            return GroupContext?.Group?.AllowModes ?? false;
        }

        void OnActivateGroupMode(GroupModeViewModel modeVm)
        {
            // Activation goes through the group's current active-mode object; if the group or its
            // active mode is null, nothing happens.
            GroupContext.Group?.ActiveMode?.ActivateMode(modeVm.Mode);
        }

        #endregion
    }

}
