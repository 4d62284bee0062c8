/*
 * Lets a drag source supply the allowed drop effects and the dragged payload for a given data
 * context.
 */
using System.Windows;

namespace LanbeNo.Ui.Infrastructure.Behaviours
{
    public interface IDragSource
    {
        DragDropEffects GetDragEffects(object dataContext);
        object GetData(object dataContext);
    }
}
