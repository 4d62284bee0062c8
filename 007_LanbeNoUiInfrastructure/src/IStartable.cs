/*
 * Something that starts and stops, either synchronously or asynchronously, and reports IsStarted.
 */
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IStartable
    {
        bool IsStarted { get; }

        void Start();

        void Stop();

        Task StartAsync();

        Task StopAsync();
    }
}
