/*
 * Defines the data-contract shapes of JSON-RPC 2.0 messages. The base message carries the jsonrpc,
 * id and method fields. A request wraps a WPRequest as params. The generic notification and
 * response types have non-generic bases that expose their payload as WPNotification or WPResponse,
 * so callers can handle them without knowing T. Order fixes the member sequence in serialized
 * output: the common fields come first, then params or result at 3, then error at 4.
 */
using System.Runtime.Serialization;

using Welnolin.LanbeNo.Schema;

namespace Welnolin.LanbeNo.Connections.JsonRpc {
    [DataContract]
    sealed class JsonRpcError {

        [DataMember]
        public int code;

        [DataMember]
        public string message;
    }

    [DataContract]
    class JsonRpcMessage {

        [DataMember(Name = "jsonrpc", Order = 0)]
        public string JsonRpc;

        [DataMember(Name = "id", Order = 1)]
        public int Id;

        [DataMember(Name = "method", Order = 2)]
        public string MethodName;

    }

    [DataContract]
    abstract class JsonRpcNotification : JsonRpcMessage {

        public abstract WPNotification Notification { get; }

    }

    [DataContract]
    class JsonRpcNotification<T> : JsonRpcNotification
        where T : WPNotification {

        [DataMember(Name = "params", Order = 3)]
        public T                Params;

        public override WPNotification    Notification
            { get { return Params; } }

    }

    [DataContract]
    sealed class JsonRpcRequest : JsonRpcMessage {

        [DataMember(Name = "params", Order = 3)]
        public readonly WPRequest  Request;

        /// <summary>
        /// Version is fixed at "2.0" and the method name comes from the request's AtomName. The id
        /// is the value a reply must echo to be matched to this request.
        /// </summary>
        public JsonRpcRequest(int id, WPRequest request) {
            this.JsonRpc = "2.0";
            this.Id = id;
            this.Request = request;
            this.MethodName = request.AtomName;
        }
    }

    [DataContract]
    abstract class JsonRpcResponse : JsonRpcMessage {

        [DataMember(Name = "error", Order = 4)]
        public JsonRpcError     Error;

        /// <summary>
        /// Each concrete response type returns its typed Result here, so a reply can be read as a
        /// plain WPResponse.
        /// </summary>
        public abstract WPResponse      Response { get; }

    }

    [DataContract]
    class JsonRpcResponse<T> : JsonRpcResponse
        where T : WPResponse {

        [DataMember(Name = "result", Order = 3)]
        public T                Result;

        public override WPResponse Response { get { return Result; } }

    }
}
