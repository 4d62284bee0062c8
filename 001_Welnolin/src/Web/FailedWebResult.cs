/*
 * Represents a read that failed before any content arrived. It carries only an error code and a
 * message, storing a null message as empty. It reports Stream.Null, length 0 and null metadata, so
 * callers can read it like any other result. Dispose does nothing because it holds no resources.
 */
using System;
using System.IO;

namespace Welnolin.Web
{
	internal sealed class FailedWebResult : WebResult
	{
		private readonly ErrorCode m_code;
		
		private readonly string m_message;
		
		ErrorCode WebResult.Code
		{
			get
			{
				return this.m_code;
			}
		}
		
		string? WebResult.ContentHash
		{
			get
			{
				return null;
			}
		}
		
		long WebResult.ContentLength
		{
			get
			{
				return 0;
			}
		}
		
		string? WebResult.ContentType
		{
			get
			{
				return null;
			}
		}
		
		string? WebResult.FileName
		{
			get
			{
				return null;
			}
		}
		
		string WebResult.Message
		{
			get
			{
				return this.m_message;
			}
		}
		
		Stream WebResult.Stream
		{
			get
			{
				return Stream.Null;
			}
		}
		
		public FailedWebResult(Result result)
		{
			this.m_code = result.Code;
			this.m_message = result.Message ?? string.Empty;
		}
		
		public FailedWebResult(ErrorCode code, string message)
		{
			this.m_code = code;
			this.m_message = (message ?? string.Empty);
		}
		
		void IDisposable.Dispose()
		{
		}
	}
}
