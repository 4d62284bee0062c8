using System;

namespace ModuleMainWindow.Annotations
{
    /// <summary>
    /// Defines the kinds of implicit use.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Indicates implicit access, assign and instantiation with fixed constructor signature.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        /// <summary>
        /// Indicates implicit access.
        /// </summary>
        Access = 1,
        /// <summary>
        /// Indicates implicit assign.
        /// </summary>
        Assign = 2,
        /// <summary>
        /// Indicates implicit instantiation with fixed constructor signature.
        /// It means that constructor signature will never change, and attribute can be applied to the constructor only.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>
        /// Indicates implicit instantiation with any constructor signature.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8
    }
}
