/*
 * Saves a generic setting under a key and name, deletes a whole key or one named entry, registers
 * a protocol, toggles start-with-Windows and reloads settings.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoSettings
    {
        void SaveSetting<T>(string key, string name, T value);

        void DeleteSetting(string key);

        void DeleteSetting(string key, string name);

        void RegisterProtocol(string protocolName);

        bool IsApplicationRegisterdForStartWithWindows();

        void RegisterApplicationForStartWithWindows(bool enable);

        void ReloadSettings();
    }
}
