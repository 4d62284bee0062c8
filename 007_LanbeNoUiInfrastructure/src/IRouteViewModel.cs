/*
 * Presents an IRoute for display with a title, subtitle, tooltip, image and activation flag. It
 * also supports context menus, double-click, search and disposal.
 */
using System;
using System.Windows.Media.Imaging;

namespace LanbeNo.Ui.Infrastructure
{
    public interface IRouteViewModel : IViewModel, IShowContextMenu, IDoubleClickable, IContentSearch, IDisposable
    {
        string Title { get; }

        string Subtitle { get; }

        bool Activated { get; }

        string ToolTip { get; }

        BitmapImage Image { get; }

        IRoute Route { get; }
    }
}
