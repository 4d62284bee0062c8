/*
 * Makes sure TLS 1.1 and 1.2 are enabled process-wide. When TLS 1.2 is missing, the static
 * constructor, run once before first use, adds both to ServicePointManager.SecurityProtocol while
 * keeping any existing flags.
 */
using System;
using System.Net;

namespace Welnolin.Runtime.Platform.Common._Web
{
    static class _WebUtility
    {
        static _WebUtility()
        {
            // upgrade to secure protocol
            var protocol = ServicePointManager.SecurityProtocol;
            if ((protocol & SecurityProtocolType.Tls12) == 0)
            {
                ServicePointManager.SecurityProtocol = protocol | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
        }

        public static void PrepareUri(Uri uri)
        {
        }
    }
}
