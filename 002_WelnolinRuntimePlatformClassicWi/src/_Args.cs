/*
 * Carries the synchronization context handed to a runtime object, and rejects null at
 * construction.
 */
using System.Threading;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop {
    internal sealed class _Args {

        public readonly SynchronizationContext SynchronizationContext;

        public _Args(SynchronizationContext syncContext) {
            
            Constraints.NotNull(syncContext, "syncContext");

            this.SynchronizationContext = syncContext;
        }

    }
}
