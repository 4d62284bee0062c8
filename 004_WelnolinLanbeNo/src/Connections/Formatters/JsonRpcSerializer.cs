/*
 * Abstract contract for reading JSON-RPC notifications and responses and writing requests; Create
 * always returns the Newtonsoft.Json implementation, which JsonRpcFormatter holds as its shared
 * serializer.
 */
using Newtonsoft.Json;

using System;
using System.IO;

using Welnolin.LanbeNo.Connections.JsonRpc;

namespace Welnolin.LanbeNo.Connections.Formatters
{
internal abstract class JsonRpcSerializer
{
	public abstract WPResult Deserialize(Stream stream, String methodName, out JsonRpcNotification notification);
	public abstract WPResult Deserialize(Stream stream, Type responseType, out JsonRpcResponse response);
	public abstract void Serialize(Stream stream, JsonRpcRequest request);

	public static JsonRpcSerializer Create()
	{
		return new NewtonsoftJsonRpcSerializer();
	}
}

}
