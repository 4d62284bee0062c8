/*
 * Serializes JSON-RPC requests and deserializes responses and notifications with Newtonsoft.Json,
 * choosing the concrete target type at runtime. A response type maps to JsonRpcResponse<T>, and a
 * method name maps to JsonRpcNotification<T> of the atom type that WPAtom reports for that name.
 * Both maps are static caches, shared by every instance and filled on first use under a lock.
 */
using Welnolin.Text;
using Welnolin.LanbeNo.Connections.JsonRpc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Welnolin.LanbeNo.Connections.Formatters
{

internal sealed class NewtonsoftJsonRpcSerializer : JsonRpcSerializer
{
	private static readonly JsonSerializerSettings ms_JsonSerializerSettings = new JsonSerializerSettings
	{
		DateFormatHandling = DateFormatHandling.IsoDateFormat,
		DateParseHandling = DateParseHandling.DateTime,
		TypeNameHandling = TypeNameHandling.None,
	};
	/// <summary>
	/// These static dictionaries are not synchronized themselves, so every lookup and Add takes
	/// a lock on the dictionary.
	/// </summary>
	private static readonly IDictionary<String, Type> ms_NotificationTypes = new Dictionary<String, Type>();
	private static readonly IDictionary<Type, Type> ms_ResponseTypes = new Dictionary<Type, Type>();
	private readonly Newtonsoft.Json.JsonSerializer m_Serializer;

	public NewtonsoftJsonRpcSerializer()
	{
		m_Serializer = JsonSerializer.Create(ms_JsonSerializerSettings);
	}

	public override WPResult Deserialize(Stream stream, Type responseType, out JsonRpcResponse response)
	{
		// lookup
		Type type;
		lock (ms_ResponseTypes)
		{
			if (!ms_ResponseTypes.TryGetValue(responseType, out type))
			{
				// Example: the first call for response type R builds JsonRpcResponse<R> and caches
				// it, and later calls reuse the cached type.
				ms_ResponseTypes.Add(responseType, type = typeof(JsonRpcResponse<>).MakeGenericType(responseType));
			}
		}

		using (var reader = new StreamReader(stream))
		{
			// A JSON null deserializes to null and leads to ParseError; disposing the reader also
			// disposes the stream.
			response = m_Serializer.Deserialize(reader, type) as JsonRpcResponse;
		}

		if (response != null)
		{
			return WPResult.Success;
		}
		else
		{
			return new WPResult(ErrorCode.ParseError, $"unable to parse response");
		}
	}
	public override WPResult Deserialize(Stream stream, String methodName, out JsonRpcNotification notification)
	{
		// lookup
		Type type;
		lock (ms_NotificationTypes)
		{
			if (!ms_NotificationTypes.TryGetValue(methodName, out type))
			{
				// A name with no atom type is not cached, so each later call with that name
				// repeats the lookup and returns NotFound again.
				if (!Schema.WPAtom.TryGetAtomType(methodName, out var atomType))
				{
					notification = null;
					return new WPResult(ErrorCode.NotFound, $"unknown notification: {methodName}");
				}
				ms_NotificationTypes.Add(methodName, type = typeof(JsonRpcNotification<>).MakeGenericType(atomType));
			}
		}

		using (var reader = new StreamReader(stream))
		{
			try
			{
				notification = m_Serializer.Deserialize(reader, type) as JsonRpcNotification;
			}
			catch
			{
				throw;
			}
		}

		if (notification != null)
		{
			return WPResult.Success;
		}
		else
		{
			return new WPResult(ErrorCode.ParseError, $"failed to parse notification: {methodName}");
		}
	}

	public override void Serialize(Stream stream, JsonRpcRequest request)
	{
		// The writer uses UTF-8 with a 1024-byte buffer and leaves the stream open for the caller.
		using (var writer = new StreamWriter(stream, EncodingUtility.UTF8, 1024, true))
		{
			this.m_Serializer.Serialize(writer, request);
			writer.Flush();
		}
	}
}

}
