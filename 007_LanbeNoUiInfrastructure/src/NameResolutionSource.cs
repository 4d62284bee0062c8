/*
 * Sources a resolved name can come from, with None as 0.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public enum NameResolutionSource
    {
        None,
        Flexi,
        Outlook,

        ExtensionInfoLookup
    }
}
