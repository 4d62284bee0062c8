/*
 * Event data that carries a call and the affected call party member.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoCallEventArgs
    {
        ICall            Call            { get; }

        ICallPartyMember CallPartyMember { get; }
    }
}
