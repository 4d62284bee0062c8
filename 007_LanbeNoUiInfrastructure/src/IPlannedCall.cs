/*
 * A searchable planned call to an address with a made-call count, where each async action is
 * paired with a Can check.
 */
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IPlannedCall : IContentItem, IContentSearch
    {
        string Displayname { get; }

        string Address { get; }

        int CallsMadeCount { get; }

        Task<bool> DeleteAsync();

        bool CanDelete();

        Task<bool> MakeCallAsync();

        bool CanMakeCall();
    }
}
