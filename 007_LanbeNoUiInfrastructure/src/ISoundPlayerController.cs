/*
 * Returned by the ISoundManager Prepare and PlayAsync overloads. Play, pause, resume and stop each
 * return Task<bool>, and seeking takes a position.
 */
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ISoundPlayerController
    {
        bool IsDisposed { get; }

        void SeekTo(long position);

        Task<bool> PlayAsync();

        Task<bool> PauseAsync();

        Task<bool> ResumeAsync();

        Task<bool> StopAsync();
    }
}
