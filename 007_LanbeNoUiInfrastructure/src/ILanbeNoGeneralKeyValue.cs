/*
 * A read-only pair of a string key and a string value.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoGeneralKeyValue
    {
        string Key { get; }

        string Value { get; }
    }
}
