/*
 * Entity with change notification that can be unloaded, raising Unloading and exposing
 * IsUnloading.
 */
using System;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoObject : IEntity, INotifyPropertyChanged
    {
        event EventHandler   Unloading;

        bool                 IsUnloading { get; }

        void                 Unload();
    }
}
