/*
 * Carries an operation result together with an optional value, and converts to true only when the
 * result converts to true and a value is present.
 */
namespace Welnolin.LanbeNo
{
    public struct WPOutput<T> where T : class
    {
        public readonly WPResult Result;
        public T Value;

        internal WPOutput(WPResult result)
        {
            this.Result = result;
            this.Value = null;
        }

        internal WPOutput(T value)
        {
            this.Result = WPResult.Success;
            this.Value = value;
        }

        internal WPOutput(ErrorCode code, string detailed, string localized = null)
        {
            this.Result = new WPResult(code, detailed, localized);
            this.Value = null;
        }

        /// <summary>
        /// A successful result with a null value still converts to false.
        /// </summary>
        public static implicit operator bool(WPOutput<T> @this)
        {
            return @this.Result && @this.Value != null;
        }

        public override string ToString()
        {
            return Result.ToString();
        }
    }
}
