/*
 * Supplies taskbar content: a description, an icon, an overlay icon flagged by HasOverlay, and
 * thumbnail buttons, prepared by Initialize.
 */
using System;
using System.Windows.Media;
using System.Windows.Shell;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ITaskbarModel : IDisposable
    {
        string ApplicationDescription { get; }

        bool HasOverlay { get; }

        ImageSource IconOverlay { get; }

        ImageSource Icon { get; }

        ThumbButtonInfoCollection Buttons { get; }

        void Initialize();
    }
}
