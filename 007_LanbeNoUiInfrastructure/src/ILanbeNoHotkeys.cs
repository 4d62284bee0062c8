using System.Collections.Generic;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Holds a settable list of IHotkey entries.
    /// </summary>
    public interface ILanbeNoHotkeys
    {
        List<IHotkey> Hotkeys { get; set; }
    }
}
