/*
 * Runs an asynchronous web search and exposes the provider that supplies search services.
 */
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IExternalWebSearchService
    {
        Task SearchAsync(string searchParam);

        IExternalWebServiceProvider WebserviceProvider { get; }
    }
}
