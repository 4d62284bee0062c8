using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Loads routes from the remote server and exposes the loaded list.
    /// </summary>
    public interface IRouteService : ILanbeNoService
    {
        /// <summary>
        /// Raised when routes have been loaded successfully from the remote server.
        /// </summary>
        event EventHandler<EventArgs> RoutesLoaded;

        IEnumerable<IRoute> Routes { get; }

        /// <summary>
        /// Routes stays unchanged until the load succeeds.
        /// </summary>
        Task<bool> LoadRoutesAsync();
    }
}
