/*
 * Pairs a permission flag with a parameterless action that places a call.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ICallable
    {
        bool AllowCall { get; }
        void Call();
    }
}
