using System;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Voicemail
{
    /// <summary>
    /// One place a recording can be forwarded to: a user, a group snapshot or an extension, passed
    /// as it is to the recording's ForwardAsync.
    /// </summary>
    public class ForwardTargetBaseViewModel : BaseViewModel
    {
        public ForwardTargetBaseViewModel(object target, string title, string subtitle, DelegateCommand<ForwardTargetBaseViewModel> forwardCommand)
        {
            Target = target ?? throw new ArgumentNullException(nameof(target));
            Title = title;
            Subtitle = subtitle;
            ForwardCommand = forwardCommand;
        }

        public object Target { get; }

        public string Title { get; }

        public string Subtitle { get; }

        public DelegateCommand<ForwardTargetBaseViewModel> ForwardCommand { get; }
    }
}
