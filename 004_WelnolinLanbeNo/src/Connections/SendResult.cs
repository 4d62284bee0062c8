/*
 * Pairs the outcome of a send with its typed response. The one-argument constructor leaves
 * Response at default(T) for results that carry no reply.
 */
using Welnolin.LanbeNo.Schema;

namespace Welnolin.LanbeNo.Connections {

    struct SendResult<T>
        where T : WPResponse {

        public readonly WPResult    Result;

        public readonly T           Response;

        public SendResult(WPResult result) : this(result, default(T)) {
        }

        public SendResult(WPResult result, T response) {
            this.Result = result;
            this.Response = response;
        }
    }
}
