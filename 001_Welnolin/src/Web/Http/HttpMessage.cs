/*
 * Forms the base for HTTP requests and responses: subclasses supply the header collection, content
 * length and disposal, and ContentType reads and writes the Content-Type header through that
 * collection.
 */
using System;

namespace Welnolin.Web.Http
{
	public abstract class HttpMessage : IDisposable
	{
		protected HttpMessage()
		{
		}
		
		public virtual string? ContentType
		{
			get
			{
				return this.Headers["Content-Type"];
			}
			set
			{
				this.Headers["Content-Type"] = value;
			}
		}
		
		public abstract HttpHeaderCollection Headers
		{
			get;
		}
		
		public abstract long ContentLength
		{
			get;
		}
		
		public abstract void Dispose();
	}
}
