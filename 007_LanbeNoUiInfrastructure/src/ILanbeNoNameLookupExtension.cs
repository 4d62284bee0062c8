/*
 * Name lookup that also carries an Extension string.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoNameLookupExtension : ILanbeNoNameLookup
    {
        string Extension { get; }
    }
}
