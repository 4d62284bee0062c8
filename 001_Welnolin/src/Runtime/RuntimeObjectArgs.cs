/*
 * Bundles the log writer and optional synchronization context handed to runtime objects. The
 * indexer derives a copy with a prefixed log and the same context.
 */
using System;
using System.Threading;

namespace Welnolin.Runtime
{
    internal struct RuntimeObjectArgs
    {
        public readonly LogWriter Log;

        public readonly SynchronizationContext SynchronizationContext;

        public RuntimeObjectArgs this[string prefix]
        {
            get
            {
                return new RuntimeObjectArgs(Log[prefix], SynchronizationContext);
            }
        }

        /// <summary>
        /// The constructor rejects a null log, so only a default-initialized struct can have a null
        /// Log.
        /// </summary>
        public RuntimeObjectArgs(LogWriter log, SynchronizationContext syncContext = null)
        {
            log.NotNull(nameof(log));

            Log = log;
            SynchronizationContext = syncContext;
        }

        /// <summary>
        /// Catches a default-initialized instance, whose Log is null.
        /// </summary>
        public void Validate()
        {
            if (Log == null)
                throw new InvalidOperationException("Log is null");
        }
    }
}
