/*
 * Four 32-bit edges; sequential layout keeps them in declared order so the struct can be
 * marshalled to native code.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
