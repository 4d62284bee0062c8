/*
 * Holds an error code and an optional message. A value converts to true only when Code is Success,
 * so a result can be tested directly in an if statement.
 */
namespace Welnolin
{
    public struct Result
    {
        public readonly ErrorCode Code;
        public readonly string Message;

        public Result(ErrorCode code, string message = null)
        {
            Code = code;
            Message = message;
        }

        public static readonly Result NotImplemented = new Result(ErrorCode.NotImplemented);
        public static readonly Result Success = new Result(ErrorCode.Success);

        public static implicit operator bool(Result result)
            => result.Code == ErrorCode.Success;

        /// <summary>
        /// A null or empty Message gives only the bracketed code; otherwise a space and the message
        /// follow it.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Message))
                return $"[{Code}] {Message}";
            return $"[{Code}]";
        }
    }
}
