/*
 * Keeps a group's voicemail messages in Content, in step with the group's voicemail service and
 * ordered newest first. OnLoad subscribes to MessagesLoaded and OnUnload unsubscribes, while each
 * activation starts a reload that is not awaited. When messages arrive while the view is
 * activated, a snapshot is passed to the UI thread, where DoLoad merges it by ObjectId: matched
 * entries stay, new ones are inserted by creation date, and entries missing from the snapshot are
 * removed. Selection and the always-disabled keyboard commands work as in the recordings list.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Welnolin;
using ModuleMainWindow.CommonViews;
using ModuleMainWindow.Voicemail;
using Prism.Commands;
using VoicemailMessage = LanbeNo.Ui.Services.Voicemail;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.Groups
{

    public class GroupVoicemailViewModel : GroupBaseViewModel
    {
        #region Private Fields

        private readonly LogWriter _log;
        private VoicemailViewModel _selectedItem;
        
        #endregion

        #region Public Properties

        public ObservableCollection<VoicemailViewModel> Content { get; } = new ObservableCollection<VoicemailViewModel>();
        #endregion

        #region Ctors

        public GroupVoicemailViewModel()
        {
            _log = Platform.Current.GetLogWriter("UI");
            NoContentViewModel = new MissingContentItemViewModel(@"/ModuleMainWindow;component/Assets/NoItemsFoundIcon.png");
            NoContentViewModel.Title = Resources.NoRegisteredVoicemail;
            SelectFirstItemCommand = new DelegateCommand<object>(delegate { }, delegate { return false; });
            ReturnKeyCommand = new DelegateCommand<object>(delegate { }, delegate { return false; });
            SpaceKeyCommand = new DelegateCommand<object>(delegate { }, delegate { return false; });
        }

        #endregion

        public bool IsEmpty => !Content.Any();

        public MissingContentItemViewModel NoContentViewModel { get; }

        public DelegateCommand<object> ReturnKeyCommand { get; }
        public DelegateCommand<object> SpaceKeyCommand { get; }
        public DelegateCommand<object> SelectFirstItemCommand { get; }

        public VoicemailViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                VoicemailViewModel item = _selectedItem;
                if (item != null)
                    item.IsSelected = false;

                if (Set(ref _selectedItem, value))
                {
                    if (value != null)
                        value.IsSelected = true;

                    ReturnKeyCommand.RaiseCanExecuteChanged();
                    SpaceKeyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        #region Base Implementation

        protected override void OnLoad()
        {
            // Needs GroupContext.Group and its VoicemailService at load; OnUnload must reach the
            // same service so the -= detaches this handler.
            GroupContext.Group.VoicemailService.MessagesLoaded += OnGroup_MessagesLoaded;
        }

        protected override void OnUnload()
        {
            GroupContext.Group.VoicemailService.MessagesLoaded -= OnGroup_MessagesLoaded;
        }

        protected override void OnActivated()
        {
            // The returned task is not awaited here; the loaded messages arrive later through
            // MessagesLoaded.
            GroupContext.Group.VoicemailService.LoadMessagesAsync().Forget();
        }

        private void OnGroup_MessagesLoaded(object sender, EventArgs e)
        {
            var voicemailService = (IVoicemailService)sender;
            // Results that arrive while the view is not activated are dropped; the next activation
            // starts a fresh load.
            if (!IsActivated)
                return;
            if (_log.IsVerboseEnabled)
                _log.Verbose("Messages Loaded.");
            // Copying the messages gives the UI thread a fixed snapshot, independent of later
            // changes in the service.
            IReadOnlyList<IVoicemail> itemsToLoad = new List<IVoicemail>(voicemailService.Messages);
            LanbeNoObject.RunOnUiThread(DebugDoLoad, itemsToLoad);
        }

        private void DebugDoLoad(IReadOnlyList<IVoicemail> itemsToLoad)
        {
            var stopWatch = Stopwatch.StartNew();
            try
            {
                DoLoad(itemsToLoad);
            }
            finally
            {
                stopWatch.Stop();
                if (_log.IsVerboseEnabled)
                    _log.Verbose($"It took {stopWatch.ElapsedMilliseconds} ms to load {itemsToLoad.Count} voicemail items...");
            }
        }

        private void DoLoad(IReadOnlyList<IVoicemail> itemsToLoad)
        {
            if (_log.IsVerboseEnabled)
                _log.Verbose($"Loading {itemsToLoad.Count} history items");


            // This is a mark-and-sweep merge: every current entry is marked stale, entries found
            // in the snapshot are unmarked, and whatever is still stale is removed at the end.
            foreach (var entry in Content)
                entry.IsStale = true;
            foreach (var item in itemsToLoad)
            {
                VoicemailViewModel existingVm = null;
                // Matching is a linear scan by ObjectId, so the merge costs about snapshot size
                // times list size. An ObjectId repeated in the snapshot is added once, because the
                // second pass finds the entry inserted by the first.
                foreach (var entry in Content)
                {
                    if (item.ObjectId == entry.ObjectId)
                        existingVm = entry;
                }

                if (existingVm != null)
                {
                    existingVm.IsStale = false;
                }
                else
                {
                    // Each message must be a VoicemailMessage for this cast to succeed.
                    var vm = new VoicemailViewModel((VoicemailMessage)item, "U", "U", "c");
                    // The insertion index is the first entry created at or before the new message,
                    // which keeps the list newest first. Example: dates 10, 8, 5 and a new 7 give
                    // index 2, so the result is 10, 8, 7, 5; a new 8 goes in front of the existing
                    // 8.
                    int index = 0;
                    foreach (var entry in Content)
                    {
                        if (entry.DateCreated.CompareTo(vm.DateCreated) <= 0)
                            break;
                        index++;
                    }
                    Content.Insert(index, vm); 
                }
            }

            // Stale entries are collected first and removed afterwards, because removing from
            // Content while enumerating it would throw.
            var staleEntries = new List<VoicemailViewModel>(Content.Count);
            foreach (var entry in Content)
                if (entry.IsStale)
                    staleEntries.Add(entry);

            if (staleEntries.Any())
                foreach (var entry in staleEntries)
                    Content.Remove(entry);

            // IsEmpty is computed from Content, so its change is announced once, after the merge
            // is complete.
            OnPropertyChanged(nameof(IsEmpty));
            if (_log.IsVerboseEnabled)
                _log.Verbose($"Done loading {itemsToLoad.Count} voicemail items");
        }

        #endregion
    }

}
