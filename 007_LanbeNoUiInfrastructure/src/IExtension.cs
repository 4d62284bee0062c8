/*
 * A callable, blind-transferable extension with its destination and a primary flag.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IExtension : IBlindTransferable, ICallable
    {
        string DestinationOrEmpty { get; }
        bool IsPrimary { get; }
    }
}
