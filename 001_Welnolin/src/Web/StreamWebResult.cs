/*
 * Presents an already open stream as a successful WebResult with a caller-supplied type, file name
 * and hash. Code is always Success and Message is null. Dispose disposes the stream, so the result
 * takes ownership of it.
 */
using System.IO;
using Welnolin.IO;

namespace Welnolin.Web
{
	internal sealed class StreamWebResult : WebResult
	{
		private readonly string? m_contentHash;
		
		private readonly string? m_contentType;
		
		private readonly string? m_fileName;
		
		private readonly Stream m_Stream;
		
		public ErrorCode Code
		{
			get
			{
				return ErrorCode.Success;
			}
		}
		
		public string? ContentHash
		{
			get
			{
				return m_contentHash;
			}
		}
		
		public long ContentLength
		{
			get
			{
				// Length needs a seekable stream, so other streams report -1.
				if (m_Stream.CanSeek)
				{
					return m_Stream.Length;
				}
		
				return -1;
			}
		}
		
		public string? ContentType
		{
			get
			{
				return m_contentType;
			}
		}
		
		public string? FileName
		{
			get
			{
				return m_fileName;
			}
		}
		
		public string? Message
		{
			get
			{
				return null;
			}
		}
		
		public Stream Stream
		{
			get
			{
				return m_Stream;
			}
		}
		
		public StreamWebResult(Stream stream, string? contentType, string? fileName, string? contentHash)
		{
			Constraints.NotNull(stream, nameof(stream));
			m_Stream = stream;
			m_contentType = contentType;
			m_fileName = fileName;
			m_contentHash = contentHash;
		}
		
		public void Dispose()
		{
			m_Stream.Dispose();
		}
	}
}
