/*
 * Carries the UiButtonDroppedOnButtonInfo for a button dropped onto another button.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IUiButtonDroppedOnButtonInfoEventArgs
    {
        UiButtonDroppedOnButtonInfo DroppedOnButtonInfo { get; }
    }
}
