namespace LanbeNo.Ui.Infrastructure.Events
{
    using System;

    /// <summary>
    /// Opens the activity editor for a user, optionally starting from a template.
    /// </summary>
    public class ActivityEditorCreateEventArgs : EventArgs
    {
        public ActivityEditorCreateEventArgs(IUser openedToUser, IActivityTemplate openedFromTemplate)
        {
            OpenedToUser = openedToUser;
            OpenedFromTemplate = openedFromTemplate;
        }

        public IUser OpenedToUser { get; }

        public IActivityTemplate OpenedFromTemplate { get; }
    }
}
