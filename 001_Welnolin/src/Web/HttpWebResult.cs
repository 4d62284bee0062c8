/*
 * Presents a received HTTP response as a WebResult. Code, message and metadata are read from the
 * response on each access. The body comes from the stream the reader chose, which may be a
 * progress wrapper. Dispose releases the response, request and client that the reader handed over.
 */
using System.IO;
using Welnolin.IO;
using Welnolin.Web.Http;

namespace Welnolin.Web
{
	internal sealed class HttpWebResult : WebResult
	{
		private readonly HttpClient m_Client;
		
		private readonly HttpRequest m_Request;
		
		private readonly HttpResponse m_Response;
		
		private readonly Stream m_Stream;
		
		public ErrorCode Code
		{
			get
			{
				// Maps statuses its own way: 2xx is Success, a few exact codes get their own
				// values, other 4xx become LocalInternalError and other 5xx RemoteInternalError;
				// e.g. 400 gives LocalInternalError, 503 RemoteInternalError and 304 Unknown.
				switch (this.m_Response.StatusCode)
				{
					case 401:
						return ErrorCode.Unauthorized;
					case 403:
						return ErrorCode.Forbidden;
					case 404:
						return ErrorCode.NotFound;
					case 412:
						return ErrorCode.PreconditionFailed;
					case 501:
						return ErrorCode.NotImplemented;
					default:
						if (this.m_Response.StatusCode >= 200 && this.m_Response.StatusCode < 300)
						{
							return ErrorCode.Success;
						}
						if (this.m_Response.StatusCode >= 400 && this.m_Response.StatusCode < 500)
						{
							return ErrorCode.LocalInternalError;
						}
						if (this.m_Response.StatusCode >= 500 && this.m_Response.StatusCode < 600)
						{
							return ErrorCode.RemoteInternalError;
						}
						return ErrorCode.Unknown;
				}
			}
		}
		
		public string? ContentHash
		{
			get
			{
				// The ETag header serves as the content hash.
				return this.m_Response.Headers["ETag"];
			}
		}
		
		public long ContentLength
		{
			get
			{
				return this.m_Response.ContentLength;
			}
		}
		
		public string ContentType
		{
			get
			{
				return this.m_Response.ContentType!;
			}
		}
		
		public string? FileName
		{
			get
			{
				// Null unless Content-Disposition names a quoted attachment file.
				return HttpUtility.GetFileName(this.m_Response.ContentDisposition)!;
			}
		}
		
		public string Message
		{
			get
			{
				return this.m_Response.StatusText;
			}
		}
		
		public Stream Stream
		{
			get
			{
				return this.m_Stream;
			}
		}
		
		public HttpWebResult(HttpClient client, HttpRequest request, HttpResponse response, Stream stream)
		{
			Constraints.NotNull(client, nameof(client));
			Constraints.NotNull(request, nameof(request));
			Constraints.NotNull(response, nameof(response));
			Constraints.NotNull(stream, nameof(stream));
			this.m_Client = client;
			this.m_Request = request;
			this.m_Response = response;
			this.m_Stream = stream;
		}
		
		/// <summary>
		/// Releases in reverse order of creation: response, then request, then client.
		/// </summary>
		public void Dispose()
		{
			this.m_Response.Dispose();
			this.m_Request.Dispose();
			this.m_Client.Dispose();
		}
	}
}
