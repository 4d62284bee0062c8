/*
 * A response type with no fields beyond the inherited Error.
 */
using System.Runtime.Serialization;

namespace Welnolin.LanbeNo.Schema
{
    [DataContract]
    sealed class ErrorResponse : WPResponse
    {
    }
}
