/*
 * Base class an application overrides to tune the platform; by default it allows one instance,
 * keeps seven days of logs, leaves the mode undefined and supplies no log provider or writer.
 */
namespace Welnolin
{
    public abstract class PlatformApplication
    {
        public virtual bool AllowMultipleInstances
            => false;

        public virtual int DaysToSaveLogs
            => 7;

        public virtual PlatformConfigurationMode ExplicitMode
            => PlatformConfigurationMode.Undefined;

        public virtual Log.LogProvider LogProvider
            => null;

        /// <summary>
        /// Receives arguments that SingleInstanceBroker forwards from a later launch of the same
        /// application; the default ignores them.
        /// </summary>
        public virtual void ArgumentsReceived(string[] args)
        {
        }

        public virtual LogWriter GetLogWriter(string sourceName)
            => null;
    }
}
