/*
 * Enabled flag plus asynchronous operations to enable or disable a service.
 */
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IEnablable
    {
        bool Enabled { get; set; }
        Task EnableAsync();
        Task DisableAsync();
    }
}
