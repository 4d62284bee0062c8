/*
 * Reports whether the SDK process is running. The parameterless constructor reports false, and the
 * flag is read-only after construction.
 */
using System;
using System.Diagnostics.Contracts;

namespace LanbeNo.Ui.Sennheiser.Events
{
    public class SdkProcessEventArgs : EventArgs
    {
        public bool IsRunning { get; }

        public SdkProcessEventArgs() : this(false)
        {
        }

        public SdkProcessEventArgs(bool isRunning)
        {
            IsRunning = isRunning;
        }
    }
}
