using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Describes an entry of the user's buddy list
    /// </summary>
    public interface IBuddy : IContentSearch, IEntity, ILanbeNoObject, INotifyPropertyChanged, IEqualityComparer<IBuddy>, IDisposable
    {
        /// <summary>
        /// Gets the user the buddy entry refers to
        /// </summary>
        IUser User { get; }
    }
}
