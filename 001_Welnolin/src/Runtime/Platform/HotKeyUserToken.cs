namespace Welnolin.Runtime.Platform
{
    /// <summary>
    /// Opaque value that whoever triggers a hot key passes through to the Triggered listeners.
    /// </summary>
    public class HotKeyUserToken
    {
        public HotKeyUserToken(object state = null)
        {
            State = state;
        }

        public object State { get; }

        public override string ToString()
        {
            return State?.ToString() ?? "";
        }
    }
}
