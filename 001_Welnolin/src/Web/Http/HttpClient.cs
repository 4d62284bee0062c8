/*
 * Request factory with shared credentials, cache, pre-authentication and timeout settings; Timeout
 * is an int with no unit in its type.
 */
using System;
using System.Net;

namespace Welnolin.Web.Http
{
    public interface HttpClient : IDisposable
    {
        ICredentials Credentials { get; set; }
        bool CacheEnabled { get; set; }
        bool PreAuthenticate { get; set; }
        int Timeout { get; set; }

        bool UseDefaultCredentials { get; set; }

        HttpRequest CreateRequest(string method, string requestUri);
    }
}
