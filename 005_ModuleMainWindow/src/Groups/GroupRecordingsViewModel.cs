/*
 * Provides a selectable list of group call-history items with a placeholder for the empty case.
 * All three keyboard commands are built with a can-execute that returns false, so they stay
 * disabled. SelectedItem keeps the IsSelected flags of the old and new item in step and asks the
 * commands to re-query. The load hooks are empty, and the history path copies the group's history,
 * moves it to the UI thread and times DoLoad, which only logs and leaves Content unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Prism.Commands;
using Welnolin;
using ModuleMainWindow.CommonViews;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Groups
{

    public class GroupRecordingsViewModel : GroupBaseViewModel
    {
        #region Private Fields

        private readonly LogWriter _log;
        private GroupCallHistoryItemViewModel _selectedItem;
        
        #endregion

        #region Public Properties

        public ObservableCollection<GroupCallHistoryItemViewModel> Content { get; } = new ObservableCollection<GroupCallHistoryItemViewModel>();
        #endregion

        #region Ctors

        public GroupRecordingsViewModel()
        {
            _log = Platform.Current.GetLogWriter("UI");
            NoContentViewModel = new MissingContentItemViewModel(@"/ModuleMainWindow;component/Assets/NoItemsFoundIcon.png");
            NoContentViewModel.Title = Resources.NoGroupVoicemailHistoryAvailable;
            SelectFirstItemCommand = new DelegateCommand<object>(delegate { }, delegate { return false; });
            ReturnKeyCommand = new DelegateCommand<object>(delegate { }, delegate { return false; });
            SpaceKeyCommand = new DelegateCommand<object>(delegate { }, delegate { return false; });
        }

        #endregion

        /// <summary>
        /// Computed from Content on each read rather than stored.
        /// </summary>
        public bool IsEmpty => !Content.Any();

        public MissingContentItemViewModel NoContentViewModel { get; }

        public DelegateCommand<object> ReturnKeyCommand { get; }

        public DelegateCommand<object> SpaceKeyCommand { get; }

        public DelegateCommand<object> SelectFirstItemCommand { get; }

        public GroupCallHistoryItemViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                // The old item is deselected before Set runs, so its flag is cleared even when the
                // new value turns out to be the same instance.
                var item = _selectedItem;
                if (item != null)
                    item.IsSelected = false;

                // Only when Set reports a change is the new item flagged and the commands asked to
                // re-evaluate.
                if (Set(ref _selectedItem, value))
                {
                    if (value != null)
                        value.IsSelected = true;

                    ReturnKeyCommand.RaiseCanExecuteChanged();
                    SpaceKeyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        #region Base Implentation
        
        protected override void OnLoad() { }

        protected override void OnUnload() { }

        private void OnHistoryLoaded(object sender, EventArgs e)
        {
            // The sender must be an IGroup; any other sender fails this cast.
            var group = (IGroup)sender;
            if (_log.IsVerboseEnabled)
                _log.Verbose("History Loaded.");
            // The history is copied into a new list before switching threads, so the UI thread
            // works on a snapshot rather than the group's live collection.
            List<ICallHistory> history = new List<ICallHistory>(group.History);
            LanbeNoObject.RunOnUiThread(DebugDoLoad, history);
        }

        private void DebugDoLoad(List<ICallHistory> itemsToLoad)
        {
            // Timing ends in finally, so the duration is still logged when DoLoad throws.
            var stopWatch = Stopwatch.StartNew();
            try
            {
                DoLoad(itemsToLoad);
            }
            finally
            {
                stopWatch.Stop();
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"It took {stopWatch.ElapsedMilliseconds} ms to load {itemsToLoad.Count} history items...");
            }
        }

        private void DoLoad(List<ICallHistory> itemsToLoad)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"Loading {itemsToLoad.Count} history items");
        }

        #endregion
    }
    
}
