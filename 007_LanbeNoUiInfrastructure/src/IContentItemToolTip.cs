/*
 * Minimal tooltip contract exposing only a description string.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentItemToolTip
    {
        string Description { get; }
    }
}
