using System;

namespace Welnolin
{
    /// <summary>
    /// Argument guards. Each throws the matching Argument*Exception naming the parameter, and
    /// can also be called as an extension on the value itself.
    /// </summary>
    public static class Constraints
    {
        /// <summary>
        /// A value type that can't be null never throws here. Only a null reference or an empty
        /// Nullable&lt;T&gt; does.
        /// </summary>
        public static void NotNull<T>(this T value, string paramName = null)
        {
            if (value == null)
                throw new ArgumentNullException(paramName);
        }

        /// <summary>
        /// A whitespace-only string passes.
        /// </summary>
        public static void NotNullOrEmpty(this string value, string paramName = null)
        {
            if (value == null)
                throw new ArgumentNullException(paramName);
            if (value.Length == 0)
                throw new ArgumentException("Value must not be empty.", paramName);
        }

        /// <summary>
        /// Zero is rejected. Use ZeroOrGreater where zero is allowed.
        /// </summary>
        public static void PositiveInteger(this int value, string paramName = null)
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(paramName, value, "Value must be greater than zero.");
        }

        public static void PositiveInteger(this long value, string paramName = null)
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(paramName, value, "Value must be greater than zero.");
        }

        /// <summary>
        /// Zero passes. Only negative values throw.
        /// </summary>
        public static void ZeroOrGreater(this int value, string paramName = null)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(paramName, value, "Value must not be negative.");
        }

        public static void ZeroOrGreater(this long value, string paramName = null)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException(paramName, value, "Value must not be negative.");
        }
    }
}
