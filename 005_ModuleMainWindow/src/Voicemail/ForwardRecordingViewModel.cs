using System;
using System.Collections.ObjectModel;
using System.Linq;
using Welnolin;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Voicemail
{
    /// <summary>
    /// Forward page of the recording details window: the user's buddies (when the recording allows
    /// forwarding to users) and a typed extension, each forwarded through the recording.
    /// </summary>
    public class ForwardRecordingViewModel : RecordingContentBaseViewModel
    {
        private readonly LogWriter _log;
        private string _extension;

        public ForwardRecordingViewModel()
        {
            _log = Platform.Current.GetLogWriter("UI")["ForwardRecording"];
            ForwardToTargetCommand = new DelegateCommand<ForwardTargetBaseViewModel>(OnForwardToTarget, t => t != null);
            // Extension is read when the command runs, not when it is created.
            ForwardToExtensionCommand = new DelegateCommand<object>(o => Forward(Extension), o => !string.IsNullOrWhiteSpace(Extension));
        }

        public bool BuddySupportEnabled { get; set; } = true;

        public ObservableCollection<ForwardTargetBaseViewModel> Targets { get; } = new ObservableCollection<ForwardTargetBaseViewModel>();

        public DelegateCommand<ForwardTargetBaseViewModel> ForwardToTargetCommand { get; }

        public DelegateCommand<object> ForwardToExtensionCommand { get; }

        public string Extension
        {
            get => _extension;
            set
            {
                // The button is refreshed only when the text actually changed.
                if (Set(ref _extension, value))
                    ForwardToExtensionCommand.RaiseCanExecuteChanged();
            }
        }

        private void OnForwardToTarget(ForwardTargetBaseViewModel target)
        {
            // The target's Target object is forwarded, which for buddies is the user itself.
            Forward(target?.Target);
        }

        private void Forward(object target)
        {
            var recording = Context?.RecordingViewModel;
            // Without a loaded recording or a target, nothing happens.
            if (recording == null || target == null)
                return;

            // Typed extensions are trimmed. CanExecute already rejects blank text, so the trimmed
            // string is never empty.
            if (target is string extension)
                target = extension.Trim();

            // Fire and forget: only a faulted task is logged, and success is not reported.
            recording.ForwardAsync(target).ContinueWith(t => _log.Error("Error when forwarding recording", t.Exception),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted).Forget();
        }

        protected override void OnLoad()
        {
            // The list is rebuilt on every load, so it shows the buddies present at that moment.
            Targets.Clear();
            if (!BuddySupportEnabled)
                return;

            var buddies = ModuleMainWindowModule.Client.BuddyService?.Buddies;
            if (buddies == null)
                return;

            // Null buddies and buddies without a user are skipped.
            foreach (var user in buddies.Select(b => b?.User).Where(u => u != null))
                Targets.Add(new ForwardTargetBaseViewModel(user, user.Title, user.Extension, ForwardToTargetCommand));
        }

        protected override void OnUnload()
        {
            Targets.Clear();
            // Clearing the text also disables the extension button through the setter.
            Extension = null;
        }
    }
}
