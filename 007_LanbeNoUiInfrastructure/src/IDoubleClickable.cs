/*
 * Exposes a Prism command to run when the item is double-clicked.
 */
using Prism.Commands;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IDoubleClickable
    {
        DelegateCommand DoubleClickCommand { get; }
    }
}
