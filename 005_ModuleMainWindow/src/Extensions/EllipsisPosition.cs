namespace ModuleMainWindow.Extensions
{
    /// <summary>
    /// Specifies how ellipsis is displayed for text that overflows the display area.
    /// </summary>
    public enum EllipsisPosition
    {
        /// <summary>
        /// Text is clipped from the start of a line. Ellipsis is displayed before the text.
        /// </summary>
        Start = 0,

        /// <summary>
        /// Text is clipped in the middle of a line. Ellipsis is displayed in the middle of the text.
        /// </summary>
        Middle = 1,

        /// <summary>
        /// Text is clipped from the end of a line. Ellipsis is displayed after the text.
        /// </summary>
        End = 2,
    }
}
