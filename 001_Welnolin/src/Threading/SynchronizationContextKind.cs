namespace Welnolin.Threading
{
    /// <summary>
    /// COMThread names a context bound to a COM thread.
    /// </summary>
    public enum SynchronizationContextKind
    {
        Default,
        COMThread,
        Serialized = COMThread,
        // Kinds that need every callback on one own thread share the COM thread value; the others
        // are the default thread-pool context.
        SingleThreaded = COMThread,
        DedicatedThread = COMThread,
        AffinityBased = COMThread,
        Custom = COMThread,
        Background = Default,
        MultiThreaded = Default
    }
}
