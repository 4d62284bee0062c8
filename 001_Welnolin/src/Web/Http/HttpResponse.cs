/*
 * Forms the base for a received HTTP response, exposing its status, the Content-Disposition header
 * and three ways to read the body: copy it to a stream, open a stream or read a string.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Web.Http
{
	public abstract class HttpResponse : HttpMessage
	{
		public virtual string? ContentDisposition
		{
			get
			{
				return this.Headers["Content-Disposition"];
			}
			set
			{
				this.Headers["Content-Disposition"] = value;
			}
		}
		
		public abstract int StatusCode
		{
			get;
		}
		
		public abstract string StatusText
		{
			get;
		}
		
		public abstract Task CopyBodyToAsync(Stream stream, CancellationToken cancellationToken = default);
		
		public abstract Task<Stream> GetBodyStreamAsync();
		
		public abstract Task<string?> GetBodyStringAsync();
		
		/// <summary>
		/// Gives e.g. "HTTP 404 Not Found".
		/// </summary>
		public override string ToString()
		{
			return "HTTP " + this.StatusCode + " " + this.StatusText;
		}
		
		protected HttpResponse()
		{
		}
	}
}
