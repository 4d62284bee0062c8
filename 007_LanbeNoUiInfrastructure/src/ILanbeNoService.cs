/*
 * Base service contract: disposable, enablable, startable and raising property changes, with a
 * Clear member and registration and unregistration of MDataObjectMonitor instances.
 */
using System;
using System.ComponentModel;

using Welnolin.LanbeNo.Monitoring;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoService : IDisposable, INotifyPropertyChanged, IEnablable, IStartable
    {
        void Clear();

        void                RegisterDataObjectMonitor(MDataObjectMonitor dataMonitor);

        void                UnregisterDataObjectMonitor(MDataObjectMonitor dataMonitor);
    }
}
