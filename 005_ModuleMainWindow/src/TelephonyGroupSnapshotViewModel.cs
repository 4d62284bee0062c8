using System;
using Welnolin;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow
{
    /// <summary>
    /// A search result for a group the user is not a member of: name, extension and queue state,
    /// and a call to the group.
    /// </summary>
    public sealed class TelephonyGroupSnapshotViewModel : ContentItemBaseViewModel, IContentSearch
    {
        private readonly LogWriter _log;

        public TelephonyGroupSnapshotViewModel(LogWriter log, ITelephonyGroupSnapshot snapshot)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            Snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            ObjectId = snapshot.ObjectId;
            SearchParameter = snapshot.Extension;
            Glyph = "g";

            // Call is enabled only while the snapshot's extension has non-blank text.
            CallCommand = new DelegateCommand<object>(OnCall, o => !string.IsNullOrWhiteSpace(Snapshot.Extension));
            // The menu entry shares CallCommand, so it is enabled exactly when the double click
            // would call. Its label shows the name and the extension.
            ContextMenuItems.Add(new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer],
                $"{Resources.MenuItemCall} {snapshot.DisplayName} ({snapshot.Extension})", CallCommand, this));

            Title = snapshot.DisplayName;
            Subtitle = snapshot.Extension;
            // A closed queue shows a fixed text instead of the number of queueing calls.
            SubSubtitle = snapshot.IsQueueOpen ? $"{Resources.GroupCallsQueueingCalls} {snapshot.NumQueueingCalls}" : Resources.GroupCallsQueueIsClosed;
        }

        public ITelephonyGroupSnapshot Snapshot { get; }

        public ContentItemType ContentType => ContentItemType.TelephonyGroupSnapshot;

        public DelegateCommand<object> CallCommand { get; }

        protected override void OnDoubleClickCommand(object arg)
        {
            OnCall(arg);
        }

        private void OnCall(object obj)
        {
            _log.Info($"Calling group '{Snapshot.Extension}'");
            // With no current user no call is made, but the log line above is still written.
            ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(Snapshot.Extension, Snapshot.DisplayName);
        }
    }
}
