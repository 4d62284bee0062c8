/*
 * Exception types for the platform's lifecycle: an abstract base and two sealed cases, one for use
 * before initialization and one for after uninitialization.
 */
using System;

namespace Welnolin
{
    public abstract class PlatformException : Exception
    {
        protected internal PlatformException()
            : base()
        {
        }

        protected internal PlatformException(string message)
            : base(message)
        {
        }
    }

    public sealed class PlatformNotInitializedException : PlatformException
    {
        /// <summary>
        /// The constructor is internal, so only this assembly can raise the exception; outside code
        /// can only catch it.
        /// </summary>
        internal PlatformNotInitializedException()
            : base("Platform has not been intialized yet")
        {
        }
    }

    public sealed class PlatformUninitializedException : PlatformException
    {
        internal PlatformUninitializedException()
            : base("Platform has been uninitialized")
        {
        }
    }
}
