using System;

/// <summary>To-do item (used to suppress build errors).</summary>
[AttributeUsage(AttributeTargets.All, Inherited = false, AllowMultiple = true)]
[TODO("remove self; only added due to reference errors in TFS build process")]
public sealed class TODOAttribute : Attribute
{
    /// <summary>
    /// Accepts and discards any text, so the attribute only marks a place and carries no data.
    /// </summary>
    public TODOAttribute() { }

    public TODOAttribute(string text) { }
}
