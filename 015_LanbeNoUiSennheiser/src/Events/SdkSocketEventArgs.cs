/*
 * Reports whether the SDK socket is connected. The parameterless constructor reports false, and
 * the flag cannot change afterwards.
 */
using System;

namespace LanbeNo.Ui.Sennheiser.Events
{
    public class SdkSocketEventArgs : EventArgs
    {
        public bool IsConnected { get; }

        public SdkSocketEventArgs() : this(false)
        {
        }

        public SdkSocketEventArgs(bool isConnected)
        {
            IsConnected = isConnected;
        }
    }
}
