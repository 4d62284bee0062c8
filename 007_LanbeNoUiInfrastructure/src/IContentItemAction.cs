/*
 * One action attached to a content item, with its parameter, data type, class, display name,
 * target, hint and check flags, and cloning.
 */
using System;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentItemAction : IDisposable
    {
        bool IsHint { get; set; }
        object Parameter { get; set; }
        /// <summary>
        /// The delegate receives the action instance itself, so it can read Parameter and Target
        /// when invoked.
        /// </summary>
        Action<IContentItemAction> Execute { get; set; }
        ActionDataType DataType { get; set; }
        ActionClasses ActionClass { get; set; }
        string Displayname { get; set; }
        string Target { get; }
        bool IsCallable();

        bool IsCheckable { get; }
        bool IsChecked { get; }

        IContentItemAction Clone();
    }
}
