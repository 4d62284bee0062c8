/*
 * Base identity: an object ID and a settable stale marker.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IEntity
    {
        string ObjectId { get; }
        bool IsStale { get; set; }
    }
}
