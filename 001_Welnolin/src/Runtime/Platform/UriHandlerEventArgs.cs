/*
 * Event data naming the requested URI, which the constructor requires to be non-null.
 */
using System;

namespace Welnolin.Runtime.Platform
{
    public sealed class UriHandlerEventArgs : EventArgs
    {
        private readonly Uri m_Uri;

        public Uri RequestedUri => m_Uri;

        public UriHandlerEventArgs(Uri uri)
        {
            uri.NotNull(nameof(uri));
            m_Uri = uri;
        }
    }
}
