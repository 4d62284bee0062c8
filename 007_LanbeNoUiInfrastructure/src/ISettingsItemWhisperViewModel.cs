using System.ComponentModel;
using System.IO;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Whispers provide configurable alert. When wondercti settings are saved whispers are always called for updating.
    /// </summary>
    public interface ISettingsItemWhisperViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        /// <summary>
        /// Imports a file to serve as the whisper's alert.
        /// </summary>
        void ImportFile(FileInfo fileToImport);
    }
}
