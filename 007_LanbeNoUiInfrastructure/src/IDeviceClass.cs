/*
 * Bindable, disposable device with an availability flag and a settable state.
 */
using System;
using System.ComponentModel;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IDeviceClass : INotifyPropertyChanged, IDisposable
    {
        bool IsAvailable { get; set; }
        DeviceClassState State { get; set; }
    }
}
