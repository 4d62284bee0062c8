/*
 * Encodes requests and decodes incoming messages for a JSON-RPC connection. Format wraps a
 * WPRequest and its id in a JsonRpcRequest and writes it with a static serializer that every
 * instance shares. Parse logs the bytes, then either splits a batch that opens with '[' into
 * top-level objects or hands a single message to ParseInternal, which finds a method name or an id
 * by regex in the first and last 64 bytes. A message with a method becomes a notification raised
 * through NotificationReceived. A message with a positive id is matched to the waiting request
 * from GetWaitObject, which then receives either the parsed response or an error response built
 * here. Out-of-band payloads are wrapped in a JSON-RPC envelope before being parsed.
 */
using Welnolin.LanbeNo.Connections.JsonRpc;
using Welnolin.LanbeNo.Schema;

using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;

namespace Welnolin.LanbeNo.Connections.Formatters
{
internal sealed class JsonRpcFormatter : Formatter
{
	public override string ContentType
	{
		get
		{
			return "application/vnd.welnolin.wp-api+json";
		}
	}

	public override string WebSocketSubProtocol
	{
		get
		{
			return "vnd.welnolin.wp-api+json-rpc";
		}
	}


	private const string DateTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";
	/// <summary>
	/// Matches a "method" key followed directly by a quoted string, with no whitespace around the
	/// colon, and captures the name.
	/// </summary>
	private const string MethodPattern = "\"method\":\"([^\"]+)\"";
	/// <summary>
	/// Captures only a run of decimal digits, so negative, string or null ids do not match.
	/// </summary>
	private const string IdPattern = "\"id\":(\\d+)";
	private static readonly Regex ms_MethodRegex = new Regex(MethodPattern);
	private static readonly Regex ms_IdRegex = new Regex(IdPattern);
	/// <summary>
	/// One serializer instance is shared by all formatters.
	/// </summary>
	private static readonly JsonRpcSerializer ms_Serializer = JsonRpcSerializer.Create();
	private const int MaxLogLineSize = 4096;

	public JsonRpcFormatter(LogWriter log, Connection connection, RequestHandler requestHandler)
		: base(log, connection, requestHandler)
	{
		// Verbose logs are cut to MaxLogLineSize bytes in every platform mode except
		// InstallerBuild and Release.
		var mode = Platform.Current.Mode;
		if (mode != PlatformConfigurationMode.InstallerBuild &&
			mode != PlatformConfigurationMode.Release)
		{
			m_truncateLogging = true;
		}
	}
	private readonly bool m_truncateLogging;

	public override void Format(WPRequest request, Stream writableStream, int id)
	{
		var embedded = new JsonRpcRequest(id, request);
		ms_Serializer.Serialize(writableStream, embedded);
	}

	/// <summary>
	/// Only its length is read: it sets the 64-byte window that ParseJsonRpc decodes from each end
	/// of a message.
	/// </summary>
	private readonly byte[] m_buffer = new byte[64];
	public override WPResult Parse(ArraySegment<byte> data, Encoding encoding)
	{
		Constraints.NotNull(encoding, nameof(encoding));
		// An empty segment returns NoData before any byte is read.
		if (data.Count == 0) 
		{
			return WPResult.FromCode(ErrorCode.NoData);
		}

		// logging first
		if (p_Log.IsVerboseEnabled)
		{
			var length = data.Count;
			if (m_truncateLogging && length > MaxLogLineSize)
			{
				length = MaxLogLineSize;
			}
			p_Log.Verbose(encoding.GetString(data.Array, data.Offset, length));
		}

		// look for opening array character
		var c = data.Array[data.Offset];
		// Only the first byte is checked, so a batch preceded by whitespace goes to ParseInternal
		// as a single message.
		if (c == '[')
		{
			ParseArray(data);
			// A batch reports Success whatever its elements return; ParseInternal only logs their
			// failures.
			return WPResult.Success;
		}
		else
		{
			return ParseInternal(data);
		}
	}

	public override WPResult ParseOutOfBand(string name, Stream stream, Encoding encoding)
	{
		Constraints.NotNullOrEmpty(name, nameof(name));
		Constraints.NotNull(stream, nameof(stream));
		Constraints.NotNull(encoding, nameof(encoding));

		string data;
		// The reader does not detect a byte-order mark and leaves the caller's stream open.
		using (var reader = new StreamReader(stream, encoding, false, MaxLogLineSize, true))
		{
			data = reader.ReadToEnd();
		}
		return ParseOutOfBand(name, data);
	}

	public override WPResult ParseOutOfBand(string name, string text)
	{
		// Example: name "foo" with text {"a":1} gives
		// {"json-rpc":"2.0","method":"foo","params":{"a":1}}; text must already be a JSON value,
		// and name is inserted as is.
		text = $"{{\"json-rpc\":\"2.0\",\"method\":\"{name}\",\"params\":{text}}}";
		return this.Parse(text);
	}

	private WPResponse CreateErrorResponse(Type type, int code, int subCode, string message)
	{
		// type must be a WPResponse with a public parameterless constructor, or the creation or
		// the cast throws.
		var response = (WPResponse)Activator.CreateInstance(type);
		response.Error = new ErrorInfo
		{
			Code = code,
			SubCode = subCode,
			Message = message,
		};
		return response;
	}

	/// <summary>
	/// Scans the bytes while tracking string mode and brace depth. The first '{' outside a string
	/// opens a chunk and the matching '}' at depth 0 closes it. The chunk is passed to
	/// ParseInternal at the start of the next iteration. Example:
	/// [{"id":1,"result":{"a":1}},{"method":"x"}] yields the first object when the ',' is reached
	/// and the second when the ']' is reached. The opening '[' keeps innerStart above 0, which is
	/// the value the "&gt; 0" test checks.
	/// </summary>
	private void ParseArray(ArraySegment<byte> data)
	{
		var isStringMode = false;
		var innerStart = -1;
		var innerEnd = -1;
		var innerDepth = 0;
		var array = data.Array;
		for (var i = data.Offset; i < data.Offset + data.Count; i++)
		{
			// handle chunk we've delimited
			if (innerStart > 0 && innerEnd > 0)
			{
				// process this chunk
				ParseInternal(new ArraySegment<byte>(array, innerStart, innerEnd - innerStart + 1));

				// reset
				innerStart = innerEnd = -1;
			}

			// start/end of an inner chunk
			var c = array[i];
			if (c == '{')
			{
				if (!isStringMode)
				{
					if (innerStart < 0)
					{
						innerStart = i;
					}
					else
					{
						innerDepth++;
					}
				}
			}
			else if (c == '}')
			{
				if (!isStringMode)
				{
					if (innerDepth > 0)
					{
						innerDepth--;
					}
					else
					{
						innerEnd = i;
					}
				}
			}
			else if (c == '"') // start/end of string
			{
				isStringMode = !isStringMode;
			}
			else if (c == '\\') // escape character
			{
				// peek the next character
				c = array[i + 1];
				// Skipping an escaped backslash or quote keeps an escaped quote from toggling
				// string mode. A doubled backslash is consumed as a pair, so a quote after it
				// still counts.
				if (c == '\\' || c == '"')
				{
					// if this is an escape character, we may only skip over escaped characters
					// everything else will simply be passed through
					++i;
				}
			}
		}
	}

	private WPResult ParseInternal(ArraySegment<byte> data)
	{
		var result = this.ParseInternalExecute(data);
		if (!result)
		{
			p_Log.Warn($"{nameof(ParseInternal)}: data.Count={data.Count} result={result}");
		}
		return result;
	}

	private WPResult ParseInternalExecute(ArraySegment<byte> data)
	{
		try
		{
			// JSON-RPC detection
			if (!this.ParseJsonRpc(data, out var method, out var id))
			{
				return new WPResult(ErrorCode.ParseError, "invalid JSON-RPC");
			}

			// An id is only set when no method matched in the same window, so a message is treated
			// as a response when its window shows a positive id and no method.
			if (id > 0)
			{
				return this.ParseResponse(data, id);
			}
			else
			{
				return this.ParseNotification(data, method);
			}
		}
		catch (Exception e)
		{
			p_Log.Error($"unhandled exception when processing {data.Count} bytes of data", e);
			return new WPResult(ErrorCode.Exception, e.Message);
		}
	}

	[TODO("better detection; though this is faster then the previous")]
	private bool ParseJsonRpc(ArraySegment<byte> data, out string method, out int id)
	{
		method = null;
		id = 0;

		// Example: in a 300-byte response, an id inside the first 64 bytes matches here; an id
		// only near the end is found by the second window, bytes 236 to 299.
		var text = Encoding.UTF8.GetString(data.Array, data.Offset, Math.Min(data.Count, m_buffer.Length));
		if (ParseJsonRpc(text, ref method, ref id))
		{
			return true;
		}

		if (data.Count > m_buffer.Length)
		{
			text = Encoding.UTF8.GetString(data.Array, data.Offset + data.Count - m_buffer.Length, m_buffer.Length);
			if (ParseJsonRpc(text, ref method, ref id))
			{
				return true;
			}
		}
		return false;
	}

	private bool ParseJsonRpc(string text, ref string method, ref int id)
	{
		// quick and dirty regex
		var m = ms_MethodRegex.Match(text);
		if (m.Success)
		{
			method = m.Groups[1].Value;
			return true;
		}
		m = ms_IdRegex.Match(text);
		if (m.Success)
		{
			// A digit run too large for int throws, and the catch in ParseInternalExecute turns
			// that into an ErrorCode.Exception result.
			id = int.Parse(m.Groups[1].Value);
			return true;
		}
		return false;
	}

	private WPResult ParseNotification(ArraySegment<byte> data, string methodName)
	{
		JsonRpcNotification notification;

		// deserialize
		using (var rs = new MemoryStream(data.Array, data.Offset, data.Count))
		{
			// Fails with NotFound when the method name has no atom type.
			var result = ms_Serializer.Deserialize(rs, methodName, out notification);
			if (!result)
			{
				return result;
			}
		}

		// check we got something
		if (notification == null || notification.Notification == null)
		{
			return new WPResult(ErrorCode.ParseError, $"unable to parse or detect notification object: {methodName}");
		}

		// signal
		this.NotificationReceived(notification.Notification);
		return WPResult.Success;
	}

	private WPResult ParseResponse(ArraySegment<byte> data, int id)
	{
		// retrieve from dictionary
		var obj = GetWaitObject(id);
		// Without a waiter for this id, the data is never deserialized.
		if (obj == null)
		{
			return new WPResult(ErrorCode.Exception, $"unable to correlate response id: {id}");
		}

		// response type
		var responseType = obj.ResponseType;

		// parse
		return this.ParseResponse(data, obj, responseType, id);
	}

	private WPResult ParseResponse(ArraySegment<byte> data, RequestHandler.WaitObject waitObj, Type responseType, int id)
	{
		WPResponse response;
		WPResult result;
		JsonRpcResponse rpcResponse;

		// deserialize
		using (var rs = new MemoryStream(data.Array, data.Offset, data.Count))
		{
			result = ms_Serializer.Deserialize(rs, responseType, out rpcResponse);
		}

		// A failed deserialization still produces a response, a 500 error of the expected type, so
		// the waiter is released.
		if (!result || rpcResponse == null)
		{
			// unable to perform byte-by-byte de-serialization
			response = CreateErrorResponse(responseType, 500, 0, "unable to parse response");
			result = new WPResult(ErrorCode.ParseError, $"unable to parse response for id: {id}");
		}
		else
		{
			if (rpcResponse.Response == null)
			{
				if (rpcResponse.Error == null)
				{
					response = CreateErrorResponse(responseType, 500, 0, "response object did not contain a result or error");
				}
				else
				{
					var code = rpcResponse.Error.code;
					var message = rpcResponse.Error.message;
					// -32601 is the JSON-RPC "Method not found" code and becomes 501. Any other
					// code becomes 500, and its default message is built from the original code
					// first, so -32000 with no message gives "unknown error: -32000".
					if (code == -32601)
					{
						code = 501;
						if (String.IsNullOrEmpty(message))
						{
							message = "unknown method";
						}
					}
					else
					{
						if (String.IsNullOrEmpty(message))
						{
							message = "unknown error: " + code;
						}
						code = 500;
					}
					response = CreateErrorResponse(responseType, code, 0, message);
				}
				// A server-reported error still gives a ParseError result, while the waiter gets
				// the error response built above.
				result = new WPResult(ErrorCode.ParseError, $"unable to parse or detect response object for id: {id}");
			}
			else
			{
				response = rpcResponse.Response;
				result = WPResult.Success;

				// ResponseReceived is raised only for a response that carries a result.
				this.ResponseReceived(rpcResponse.Response);
			}
		}

		// Every branch reaches here, so the waiter gets the parsed response or an error response.
		// An exception during deserialization skips this line and surfaces as an
		// ErrorCode.Exception result.
		waitObj.SetResponse(response);
		return result;
	}
}

}
