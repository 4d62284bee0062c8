using Welnolin.LanbeNo.DataObjects;
using Welnolin.LanbeNo.DataObjects.Classes;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Helps to create service implementations
    /// </summary>
    public interface IServiceFactoryHelper
    {
        /// <summary>
        /// Creates a specific credential store
        /// </summary>
        /// <returns></returns>
        ICredentialStore CreateCredentialStore();

        /// <summary>
        /// Creates a lanbeno search
        /// </summary>
        /// <returns></returns>
        ILanbeNoSearch GetLanbeNoSearch(IMonitorService monitorService, int? maxRows = null);
    }
}
