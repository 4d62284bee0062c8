/*
 * Forms the base for an outgoing HTTP request; Accept and User-Agent are views over its headers,
 * and subclasses supply the method, URI, timeout, compression, body setters and sending.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Welnolin.Web.Http
{
	public abstract class HttpRequest : HttpMessage
	{
		public virtual string? Accept
		{
			get
			{
				return this.Headers["Accept"];
			}
			set
			{
				this.Headers["Accept"] = value;
			}
		}
		
		public abstract string Method
		{
			get;
		}
		
		public abstract int RequestTimeout
		{
			get;set;
		}
		
		public abstract Uri RequestUri
		{
			get;
		}
		
		public virtual string? UserAgent
		{
			get
			{
				return this.Headers["User-Agent"];
			}
			set
			{
				this.Headers["User-Agent"] = value;
			}
		}
		
		public abstract bool UseBodyCompression
		{
			get;set;
		}
		
		public abstract Task<Result<HttpResponse>> SendAsync(CancellationToken cancellationToken = default);
		
		public abstract void SetBody(byte[] data);
		
		public abstract void SetBody(Stream stream);
		
		/// <summary>
		/// Encodes the text with the given encoding and forwards the bytes to the byte-array
		/// overload, so subclasses only implement the byte and stream forms.
		/// </summary>
		public virtual void SetBody(string text, Encoding textEncoding)
		{
			Constraints.NotNullOrEmpty(text, "text");
			Constraints.NotNull(textEncoding, "textEncoding");
			this.SetBody(textEncoding.GetBytes(text));
		}
		
		/// <summary>
		/// Gives the method, a space and the request URI, e.g. "GET /a" for a relative URI.
		/// </summary>
		public override string ToString()
		{
			return this.Method + " " + this.RequestUri;
		}
		
		protected HttpRequest()
		{
		}
	}
}
