/*
 * Property access levels: none, read-only, or read and write.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum PropertyPermission
    {
        None,
        ReadOnly,
        ReadAndWrite
    }
}
