/*
 * Kinds of collection change: add, remove or clear.
 */
namespace LanbeNo.Ui.Infrastructure.Events
{
    public enum Operation
    {
        Add,
        Remove,
        Clear
    }
}
