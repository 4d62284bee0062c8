/*
 * Kinds of sound player: standard or ringer.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum SoundPlayerType
    {
        Standard,
        Ringer,
    }
}
