/*
 * Tells whether a setting change stored a value or removed it.
 */
namespace LanbeNo.Ui.Infrastructure.Events
{
    public enum SettingStateChange
    {
        StoredValue,
        RemovedValue,
    }
}
