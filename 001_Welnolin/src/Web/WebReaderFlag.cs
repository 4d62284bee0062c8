using System;

namespace Welnolin.Web
{
    /// <summary>
    /// DisableCache skips any cache for the request.
    /// </summary>
    [Flags]
    public enum WebReaderFlag
    {
        None = 0x00,

        DisableCache = 0x01,

        /// <summary>
        /// A one-off download, such as an update package; it also skips the cache.
        /// </summary>
        Download = 0x02 | DisableCache
    }
}
