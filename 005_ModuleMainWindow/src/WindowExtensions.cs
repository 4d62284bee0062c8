using System;
using System.Windows;

namespace ModuleMainWindow
{
    internal static class WindowExtensions
    {
        /// <summary>
        /// Moves the window so that its centre is at the mouse pointer, kept inside the work area.
        /// </summary>
        internal static void ShowCenteredToMouse(this Window window)
        {
            if (!NativeMethods.GetCursorPos(out var cursor))
                return;

            // The cursor is in device pixels; window positions are in device independent units.
            var position = new Point(cursor.X, cursor.Y);
            var target = PresentationSource.FromVisual(window)?.CompositionTarget;
            if (target != null)
                position = target.TransformFromDevice.Transform(position);

            var workArea = SystemParameters.WorkArea;
            var left = position.X - window.ActualWidth / 2;
            var top = position.Y - window.ActualHeight / 2;
            window.Left = Math.Max(workArea.Left, Math.Min(left, workArea.Right - window.ActualWidth));
            window.Top = Math.Max(workArea.Top, Math.Min(top, workArea.Bottom - window.ActualHeight));
        }
    }
}
