/*
 * Fetches a URI with an HTTP GET and returns it as a WebResult. Both ReadAsync overloads answer
 * schemes other than http and https with a NotImplemented result rather than an exception. They
 * rebuild the query from the parameters in GetUri and hand off to ReadHttpAsync. A server response
 * of any status becomes an HttpWebResult, which owns the client, request and response until the
 * caller disposes it; a send that yields no response becomes a FailedWebResult. Disposing the
 * reader itself only logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Welnolin.IO;

namespace Welnolin.Web
{
	internal sealed class DefaultWebReader : WebReader
	{
		private readonly WebReaderFlag m_flags;
		
		private readonly LogWriter m_Log;
		
		internal DefaultWebReader(LogWriter log, WebReaderFlag flags)
		{
			Constraints.NotNull(log, nameof(log));
			this.m_Log = log;
			this.m_flags = flags;
		}
		
		public void Dispose()
		{
			this.m_Log.Verbose("Dispose()");
		}
		
		public Task<WebResult> ReadAsync(Uri uri, IEnumerable<KeyValuePair<string, string>> parameters, IProgress<StreamProgress>? progress, CancellationToken cancellationToken)
		{
			Constraints.NotNull(uri, nameof(uri));
		
			if (this.m_Log.IsVerboseEnabled)
			{
				this.m_Log.Verbose(string.Format("ReadAsync({0}, {1}, {2}, {3})", uri, parameters, progress, cancellationToken));
			}
		
			// System.Uri reports the scheme in lowercase, so an uppercase HTTP scheme passes this
			// check.
			if (uri.Scheme != "http" && uri.Scheme != "https")
			{
				return Task.FromResult<WebResult>(new FailedWebResult(ErrorCode.NotImplemented, "scheme not implemented: " + uri.Scheme));
			}
		
			uri = GetUri(uri, parameters);
			return ReadHttpAsync(uri, null, progress, cancellationToken);
		}
		
		public Task<WebResult> ReadAsync(Uri uri, WebReaderOptions? options, IProgress<StreamProgress>? progress, CancellationToken cancellationToken)
		{
			Constraints.NotNull(uri, nameof(uri));
		
			if (this.m_Log.IsVerboseEnabled)
			{
				this.m_Log.Verbose(string.Format("ReadAsync({0}, {1}, {2}, {3})", uri, options, progress, cancellationToken));
			}
		
			if (uri.Scheme != "http" && uri.Scheme != "https")
			{
				return Task.FromResult<WebResult>(new FailedWebResult(ErrorCode.NotImplemented, "scheme not implemented: " + uri.Scheme));
			}
		
			// Null options leave the URI unchanged and pass no timeout or If-Match value on.
			IEnumerable<KeyValuePair<string, string>>? parameters = options?.Parameters;
			uri = GetUri(uri, parameters);
			return ReadHttpAsync(uri, options, progress, cancellationToken);
		}
		
		/// <summary>
		/// Builds key=value pairs with both parts percent-escaped: a null value leaves the bare key
		/// and an empty one leaves "key=", so {a:"1 2", b:null, c:""} gives a=1%202&amp;b&amp;c=.
		/// The result replaces any query already on the URI, while null or no parameters return the
		/// URI as it was.
		/// </summary>
		private Uri GetUri(Uri uri, IEnumerable<KeyValuePair<string, string>>? parameters)
		{
			if (parameters == null)
			{
				return uri;
			}
		
			StringBuilder sb = new StringBuilder();
			bool first = true;
		
			foreach (KeyValuePair<string, string> current in parameters)
			{
				if (first)
				{
					first = false;
				}
				else
				{
					sb.Append('&');
				}
		
				sb.Append(Uri.EscapeDataString(current.Key));
		
				if (current.Value != null)
				{
					sb.Append('=');
		
					if (current.Value.Length != 0)
					{
						sb.Append(Uri.EscapeDataString(current.Value));
					}
				}
			}
		
			if (sb.Length == 0)
			{
				return uri;
			}
		
			UriBuilder uriBuilder = new UriBuilder(uri);
			uriBuilder.Query = sb.ToString();
			return uriBuilder.Uri;
		}
		
		private async Task<WebResult> ReadHttpAsync(Uri uri, WebReaderOptions? options, IProgress<StreamProgress>? progress, CancellationToken cancellationToken)
		{
			Web.Http.HttpClient client = Platform.Current.Networking.CreateHttpClient();
			if ((this.m_flags & WebReaderFlag.DisableCache) == WebReaderFlag.DisableCache)
			{
				client.CacheEnabled = false;
			}
			// A timeout of zero or less keeps the client's own setting.
			if (options != null && options.Timeout > 0)
			{
				client.Timeout = options.Timeout;
			}
			
			Web.Http.HttpRequest? request = null;
			Web.Http.HttpResponse? response = null;
		
			try
			{
				client.PreAuthenticate = true;
				client.Credentials = Platform.Current.Security;
				request = client.CreateRequest("GET", uri.ToString());
				request.UserAgent = Platform.Current.UserAgent;
				request.Headers.Add("Accept-Language", Platform.Current.Culture.Name);
		
				if (options != null && !string.IsNullOrEmpty(options.IfMatch))
				{
					request.Headers.Add("If-Match", options.IfMatch!);
				}
		
				Result<Web.Http.HttpResponse> result = await request.SendAsync(cancellationToken).SuppressContextFlow();
				
				if (result)
				{
					response = result.Value;
		
					if (this.m_Log.IsDebugEnabled)
					{
						this.m_Log.Debug(uri + ": HTTP " + response.StatusCode + " " + response.StatusText);
					}
		
					Stream stream = await response.GetBodyStreamAsync().SuppressContextFlow();
		
					// Progress is reported only for 2xx bodies and is measured against the
					// response's ContentLength.
					if (progress != null && response.StatusCode >= 200 && response.StatusCode < 300)
					{
						stream = new StreamWithProgress(stream, false, response.ContentLength, progress);
					}
		
					// Non-2xx statuses also arrive here, so callers must check the result's Code.
					return new HttpWebResult(client, request, response, stream);
				}
		
				client.Dispose();
				// With no response, the Result's code and message carry the failure.
				return new FailedWebResult(result.Code, result.Message!);
			}
			catch
			{
				// On any exception, the objects created so far are disposed and the exception is
				// rethrown.
				response?.Dispose();
				request?.Dispose();
				client?.Dispose();
				throw;
			}
		}
	}
}
