/*
 * Tags an entity with its content item type for searching.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentSearch : IEntity
    {
        ContentItemType ContentType { get; }
    }
}
