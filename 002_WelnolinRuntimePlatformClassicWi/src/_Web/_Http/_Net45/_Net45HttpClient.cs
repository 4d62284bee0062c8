/*
 * Adapts System.Net.Http.HttpClient to the program's HttpClient interface. One handler and one
 * client are built in the constructor and shared by every request CreateRequest returns. The
 * credential and pre-authentication properties pass straight to the handler, and Timeout is
 * mirrored into the client. The library normally lets handler and client settings change only
 * before the first request is sent, and afterwards throws InvalidOperationException.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Welnolin.Runtime.Platform.ClassicWindowsDesktop._Web._Http._Net45
{
    internal sealed class _Net45HttpClient: Welnolin.Web.Http.HttpClient, IDisposable
    {
        private readonly System.Net.Http.HttpClient m_Client;
        private readonly HttpClientHandler m_Handler;

        private readonly LogWriter m_Log;

        /// <summary>
        /// The proxy is disabled and responses are decompressed automatically. The Timeout read
        /// here is still the initializer value of 20000 ms; setting Timeout later also updates
        /// the HttpClient.
        /// </summary>
        public _Net45HttpClient(LogWriter log)
        {
            m_Log = log;
            m_Handler = new HttpClientHandler();
            m_Handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            m_Handler.UseProxy = false;
            m_Handler.PreAuthenticate = true;

            m_Client = new System.Net.Http.HttpClient(m_Handler);            
            m_Client.Timeout = TimeSpan.FromMilliseconds(Timeout);
            // Omits the "Expect: 100-continue" header, so request bodies are sent without waiting
            // for an interim response.
            m_Client.DefaultRequestHeaders.ExpectContinue = false;
            m_Client.DefaultRequestHeaders.Add("User-Agent", Welnolin.Platform.Current.UserAgent);
        }

        public bool CacheEnabled
        {
            // Caching is not supported: the value is always false and assignments are ignored.
            get
            { return false; }
            set { }
        }

        public ICredentials Credentials
        {
            get { return m_Handler.Credentials; }
            set { m_Handler.Credentials = value; }
        }

        public bool PreAuthenticate
        {
            get { return m_Handler.PreAuthenticate; }
            set { m_Handler.PreAuthenticate = value; }
        }

        private int m_Timeout = 20000;

        public int Timeout
        {
            get { return m_Timeout; }
            // HttpClient rejects a zero or negative span, so a Timeout of 0 throws.
            set
            {
                m_Timeout = value;
                m_Client.Timeout = TimeSpan.FromMilliseconds(value);
            }
        }

        public bool UseDefaultCredentials
        {
            get { return m_Handler.UseDefaultCredentials; }
            set { m_Handler.UseDefaultCredentials = value; }
        }

        public Web.Http.HttpRequest CreateRequest(string method, string requestUri)
        {
            Constraints.NotNullOrEmpty(method, "method");
            Constraints.NotNullOrEmpty(requestUri, "requestUri");

            // Throws UriFormatException when requestUri is not an absolute URI.
            var uri = new Uri(requestUri);

            // Each request gets a logger indexed by its URI and shares m_Client with every other
            // request.
            return new _Net45HttpRequest(m_Log[requestUri], m_Client, new HttpRequestMessage(new HttpMethod(method), uri), method, uri);
        }

        public void Dispose()
        {
            try
            {
                // Disposing the client also disposes m_Handler, because the client was built with
                // the default ownership of its handler.
                m_Client.Dispose();
            }
            catch (Exception x)
            {
                m_Log.Warn("Dispose()", x);
            }
        }
    }
}
