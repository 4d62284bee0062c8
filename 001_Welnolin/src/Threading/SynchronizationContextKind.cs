namespace Welnolin.Threading
{
    /// <summary>
    /// COMThread names a context bound to a COM thread.
    /// </summary>
    public enum SynchronizationContextKind
    {
        Default,
        COMThread
    }
}
