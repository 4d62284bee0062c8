/*
 * Describes a context menu entry as a tree: each item has a priority, ID, header, icon in several
 * forms, a command with parameters, enabled and check state, a validity flag and optional
 * children. Items can be looked up by ID among children or anywhere, and children are added under
 * or cleared from a parent given by its ID, which lets nested menus be built by ID.
 */
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IContextMenuItem : IDisposable
    {
        int Priority { get; }
        string Id { get; }
        string Header { get; }
        Icon Icon { get; }

        System.Windows.Controls.Image IconImage { get; }
        ImageSource IconImageSource { get; }

        ICommand Command { get; }
        object CommandParameters { get; }

        bool IsEnabled { get; set; }
        bool IsCheckable { get; set; }
        bool IsChecked { get; set; }

        bool IsValid { get; }

        bool HasChildren { get; }
        List<IContextMenuItem> Children { get; }

        IContextMenuItem GetChildWithId(string id);

        IContextMenuItem GetItemWithId(string id);

        void AddChild(string parentId, IContextMenuItem child, bool ignoreOnPropertyChanged = false);

        void ClearChildren(string parentId);
    }
}
