using System;

namespace ModuleMainWindow.Annotations
{
    /// <summary>
    /// Specify what is considered to be used implicitly and should not be reported as unused.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Same as <see cref="Itself"/>.
        /// </summary>
        Default = Itself,
        /// <summary>
        /// The entity marked with the attribute is considered used.
        /// </summary>
        Itself = 1,
        /// <summary>
        /// Members of the entity marked with the attribute are considered used.
        /// </summary>
        Members = 2,
        /// <summary>
        /// Entity marked with attribute and all its members.
        /// </summary>
        WithMembers = Itself | Members
    }
}
