/*
 * Holds the connection settings, with RemoteUri as the single stored address. The obsolete
 * properties read parts of that Uri or rebuild it through UriBuilder, and Profile is derived from
 * the Uri scheme. Clone makes a shallow copy, so the copy shares the same Configuration instance.
 */
using System;
using Welnolin.IO;

namespace Welnolin.LanbeNo
{
    public sealed class WPPlatformSettings
    {
        public ConfigurationStorage Configuration;

        [Obsolete("Use RemoteUri instead")]
        public CommunicationProfile Profile
        {
            // A null Uri and any scheme that is neither HTTP nor WebSocket both map to
            // WebSocketSecure_JsonRpc.
            get
            {
                if (m_Uri == null)
                {
                    return CommunicationProfile.WebSocketSecure_JsonRpc;
                }

                if (m_Uri.IsHttp())
                {
                    if (!m_Uri.IsSecure())
                    {
                        return CommunicationProfile.HttpLongPolling_JsonRpc;
                    }
                    return CommunicationProfile.HttpsLongPolling_JsonRpc;
                }

                if (m_Uri.IsWebSocket())
                {
                    if (!m_Uri.IsSecure())
                    {
                        return CommunicationProfile.WebSocket_JsonRpc;
                    }

                    return CommunicationProfile.WebSocketSecure_JsonRpc;
                }

                return CommunicationProfile.WebSocketSecure_JsonRpc;
            }
            set
            {
                // Setting a profile changes only the scheme; host, port and path are kept from the
                // current Uri.
                UpdateUri(ub => ub.Scheme = value.GetUriScheme());
            }
        }

        [Obsolete("Use RemoteUri instead")]
        public string RemoteHost
        {
            get
            {
                return GetUriPart(u => u.Host);
            }
            set
            {
                UpdateUri(ub => ub.Host = value);
            }
        }

        [Obsolete("Use RemoteUri instead")]
        public string RemotePath
        {
            get
            {
                return GetUriPart(u => u.AbsolutePath);
            }
            set
            {
                UpdateUri(ub => ub.Path = value);
            }
        }

        [Obsolete("Use RemoteUri instead")]
        public int RemotePort
        {
            // With no Uri set, this reads 0, because GetUriPart returns default(T) when m_Uri is
            // null.
            get
            {
                return GetUriPart(u => u.Port);
            }
            set
            {
                UpdateUri(ub => ub.Port = value);
            }
        }

        private Uri m_Uri;
        public Uri RemoteUri
        {
            get
            {
                return m_Uri;
            }
            set
            {
                m_Uri = value;
            }
        }

        internal WPPlatformSettings Clone()
        {
            return (WPPlatformSettings)this.MemberwiseClone();
        }

        T GetUriPart<T>(Func<Uri, T> func)
        {
            if (m_Uri == null)
            {
                return default(T);
            }

            return func(m_Uri);
        }

        /// <summary>
        /// Starts from the current Uri, or a fresh builder when none is set, and applies the
        /// change. If the scheme or host is then empty, it fills in "ws" or "localhost" before
        /// storing the rebuilt Uri.
        /// </summary>
        void UpdateUri(Action<UriBuilder> action)
        {
            UriBuilder builder = m_Uri == null ? new UriBuilder() : new UriBuilder(m_Uri);

            action(builder);

            if (String.IsNullOrEmpty(builder.Scheme))
            {
                builder.Scheme = "ws";
            }
            if (String.IsNullOrEmpty(builder.Host))
            {
                builder.Host = "localhost";
            }

            this.m_Uri = builder.Uri;
        }
    }
}
