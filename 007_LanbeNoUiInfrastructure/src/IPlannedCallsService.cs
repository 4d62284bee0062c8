/*
 * Declares a service holding a read-only list of planned calls and a total call count. It offers
 * async register, delete, load and clear operations that each return a bool, and it raises
 * CallsLoaded.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// API definition for service that holds planned calls
    /// </summary>
    public interface IPlannedCallsService : ILanbeNoService
    {
        event System.EventHandler CallsLoaded;

        IReadOnlyList<IPlannedCall> PlannedCalls { get; }

        int TotalCallCount { get; }

        Task<bool> RegisterPhonenumbersToCallAsync(IEnumerable<IPlannedCall> callsToRegister);

        Task<bool> DeleteAsync(IPlannedCall target);

        Task<bool> LoadAsync();

        Task<bool> ClearAsync();
    }
}
