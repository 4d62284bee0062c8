using System;
using System.ComponentModel;

using Welnolin.LanbeNo.Telephony;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Provides the model infrastructure for the presentation layer.
    /// </summary>
    public interface IActiveGroupModeViewModel : IViewModel, INotifyPropertyChanged, IEntity, IDisposable
    {
        // Properties
        /// <summary>
        /// Title defining the mode by its description
        /// </summary>
        string Title { get; }

        /// <summary>
        /// A available description
        /// </summary>
        string Description { get; }

        /// <summary>
        /// ContentType e.g. for the ActiveGroupCommand
        /// </summary>
        ContentItemType ContentType { get; }

        /// <summary>
        /// Which mode source activated the current active group mode
        /// </summary>
        GroupModeSource Source { get; }

        /// <summary>
        /// Gets whether the active group mode instance was scheduled
        /// </summary>
        bool IsScheduled { get; }

        /// <summary>
        /// Sets the passed mode actively
        /// </summary>
        /// <param name="newMode">the mode to be de/activated</param>
        void SetActiveMode(IActiveGroupMode newMode);
    }

}
