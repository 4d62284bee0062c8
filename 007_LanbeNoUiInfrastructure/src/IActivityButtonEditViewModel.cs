using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Provides the model infrastructure for the presentation layer.
    /// </summary>
    public interface IActivityButtonEditViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        // Properties

        /// <summary>
        /// Gets the level of the information message.
        /// </summary>
        MessageInfoLevel InformationMessageLevel { get; }

        /// <summary>
        /// Gets any message indicating the status of creating the button.
        /// </summary>
        string InformationMessage { get; }

        /// <summary>
        /// Custom subject for the worklog entry if the activity send it to the external systems
        /// </summary>
        string Subject { get; set; }

        /// <summary>
        /// Indicates whether the user can change the subject field
        /// </summary>
        PropertyPermission SubjectPermissions { get; }
    }

}
