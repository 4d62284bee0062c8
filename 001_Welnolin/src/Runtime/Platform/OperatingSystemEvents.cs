/*
 * Plain EventHandler notifications for display, network, session, power and clock changes, several
 * of them in before-and-after pairs such as SessionEnding and SessionEnded.
 */
using System;

namespace Welnolin.Runtime.Platform
{
    public interface OperatingSystemEvents
    {
        event EventHandler DisplaySettingsChanged;
        event EventHandler DisplaySettingsChanging;
        event EventHandler NetworkAvailabilityChanged;
        event EventHandler SessionEnded;
        event EventHandler SessionEnding;
        event EventHandler SessionSwitch;
        event EventHandler SystemResume;
        event EventHandler SystemSuspend;
        event EventHandler TimeChanged;
    }
}
