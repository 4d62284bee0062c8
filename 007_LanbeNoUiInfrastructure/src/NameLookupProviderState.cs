/*
 * Lifecycle of a name lookup provider: uninitialized, initializing, initialized or failed.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum NameLookupProviderState
    {
        UnInitialized,
        Initializing,
        Initialized,
        Failed
    }
}
