/*
 * States for a busy light: off, blink, on, pulse, or undefined.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum KuandoBusyLightStateType
    {
        LightOff,
        Blink,
        LightOn,
        Pulse,

        Undefined
    }
}
