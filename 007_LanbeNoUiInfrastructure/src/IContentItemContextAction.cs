/*
 * A context menu entry for a content item: ID, name, a Prism command taking an IContentItemAction
 * parameter, icon in System.Drawing and WPF forms, and gesture text.
 */
using Prism.Commands;
using System;
using System.Drawing;
using System.Windows.Controls;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContentItemContextAction : IDisposable
    {
        string Id { get; set; }
        string Name { get; set; }
        DelegateCommand<IContentItemAction> MenuCommand { get; set; }
        Icon Icon { get; }
        System.Windows.Controls.Image IconImage { get; }
        IContentItemAction MenuCommandParameter { get; set; }
        string InputGestureText { get; set; }
    }
}
