using System;
using System.Net;
using Welnolin.Web.Http;

namespace Welnolin.Runtime.Platform.Common._Web._Http._Net20
{
    /// <summary>
    /// Builds HttpWebRequest-based requests. The settings are read when a request is created, so
    /// changing them later does not affect requests already made.
    /// </summary>
    internal class _Net20HttpClient : Welnolin.Web.Http.HttpClient
    {
        private readonly LogWriter m_Log;

        public _Net20HttpClient(LogWriter log)
        {
            m_Log = log;
        }

        public bool CacheEnabled
        { get; set; } = true;

        public ICredentials Credentials
        { get; set; }

        public bool PreAuthenticate
        { get; set; }

        /// <summary>
        /// Handed to each request as it is created, so later changes don't reach that request.
        /// </summary>
        public int Timeout
        { get; set; } = 20000;

        public bool UseDefaultCredentials
        { get; set; }

        public HttpRequest CreateRequest(string method, string requestUri)
        {
            Constraints.NotNullOrEmpty(method, "method");
            Constraints.NotNullOrEmpty(requestUri, "requestUri");

            // A relative or malformed URI throws UriFormatException here.
            var uri = new Uri(requestUri);
            _WebUtility.PrepareUri(uri);

            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.PreAuthenticate = PreAuthenticate;
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // When off, responses are neither taken from the cache nor stored in it.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(CacheEnabled
                ? System.Net.Cache.RequestCacheLevel.Default
                : System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

            // Default credentials win, and Credentials is then ignored.
            if (UseDefaultCredentials)
                request.UseDefaultCredentials = true;
            else
                request.Credentials = Credentials;

            // The log is keyed by the URI text as given.
            return new _Net20HttpRequest(m_Log[requestUri], request, Timeout);
        }

        public virtual void Dispose()
        {
        }
    }
}
