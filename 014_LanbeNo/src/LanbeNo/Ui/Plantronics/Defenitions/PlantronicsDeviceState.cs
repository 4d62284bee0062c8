/*
 * Device presence states whose values equal DeviceChangeState's, 0 through 2.
 */
namespace LanbeNo.Ui.Plantronics.Defenitions
{
    public enum PlantronicsDeviceState : int
    {
        Unknown = 0,
        Added = 1,
        Removed = 2,
    }
}
