/*
 * A view that holds a settable IViewModel.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ISettingsItemWhisperView
    {
        IViewModel ViewModel { get; set; }
    }
}
