using System;

namespace ModuleMainWindow.Annotations
{
    /// <summary>
    /// Defines collection access types.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// Indicates no access.
        /// </summary>
        None = 0,
        /// <summary>
        /// Indicates read operations.
        /// </summary>
        Read = 1,
        /// <summary>
        /// Indicates modification of existing content.
        /// </summary>
        ModifyExistingContent = 2,
        /// <summary>
        /// Indicates that content may be added as well as modified.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4
    }
}
