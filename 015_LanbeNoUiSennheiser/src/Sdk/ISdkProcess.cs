/*
 * Disposable contract for starting and stopping the SDK process, with a flag and an event that
 * report whether the process is running.
 */
using System;
using LanbeNo.Ui.Sennheiser.Events;

namespace LanbeNo.Ui.Sennheiser.Sdk
{
    internal interface ISdkProcess : IDisposable
    {
        event EventHandler<SdkProcessEventArgs> ProcessEvent;
        bool IsRunning { get; }
        bool Start();
        bool Stop();
    }
}
