/*
 * Pairs an ILanbeNoResult with a Success flag for asynchronous operations.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoAsyncResult
    {
        ILanbeNoResult Result { get; }

        bool Success { get; }
    }
}
