namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// A navigation button dragged onto another one: the dragged button and the one it was
    /// dropped on.
    /// </summary>
    public class UiButtonDroppedOnButtonInfo
    {
        public UiButtonDroppedOnButtonInfo(UiActionType droppedButton, UiActionType targetButton)
        {
            DroppedButton = droppedButton;
            TargetButton = targetButton;
        }

        public UiActionType DroppedButton { get; }

        public UiActionType TargetButton { get; }
    }
}
