namespace ModuleMainWindow.Annotations
{
    /// <summary>
    /// Defines types of assert annotations.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// Indicates that the marked element is expected to be <c>true</c>.
        /// </summary>
        IS_TRUE = 0,

        /// <summary>
        /// Indicates that the marked element is expected to be <c>false</c>.
        /// </summary>
        IS_FALSE = 1,

        /// <summary>
        /// Indicates that the marked element is expected to be <c>null</c>.
        /// </summary>
        IS_NULL = 2,

        /// <summary>
        /// Indicates that the value of the marked element couldn't be <c>null</c>.
        /// </summary>
        IS_NOT_NULL = 3
    }
}
