/*
 * Outcome of an operation: a StatusCode, its description and a Success flag.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoResult
    {
        StatusCode StatusCode { get; }

        string     StatusDescription { get; }

        bool       Success { get; }
    }
}
