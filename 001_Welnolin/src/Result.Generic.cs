/*
 * Pairs a Result with a typed value and forwards Code and Message to the wrapped Result. Failures
 * normally carry default(T), and the conversion to bool is true only for Success.
 */
namespace Welnolin
{
    public struct Result<T>
    {
        readonly Result m_result;
        public readonly T Value;

        public ErrorCode Code => m_result.Code;
        public string Message => m_result.Message;

        public Result(ErrorCode code, string message)
        {
            m_result = new Result(code, message);
            Value = default(T);
        }

        /// <summary>
        /// Passes on another call's outcome, with a default value when none is given, or pairs a
        /// given result with a value.
        /// </summary>
        public Result(Result result, T value = default(T))
        {
            m_result = result;
            Value = value;
        }

        public Result(T value)
        {
            m_result = Result.Success;
            Value = value;
        }

        public static Result<T> FromCode(ErrorCode code)
            => new Result<T>(code, null);

        /// <summary>
        /// The implicit conversion drops Value, so a Result&lt;T&gt; can be returned wherever a
        /// plain Result is expected.
        /// </summary>
        public static implicit operator Result(Result<T> result)
            => result.m_result;

        public static implicit operator bool(Result<T> result)
            => result.m_result.Code == ErrorCode.Success;

        public override string ToString()
            => ((Result)m_result).ToString();
    }
}
