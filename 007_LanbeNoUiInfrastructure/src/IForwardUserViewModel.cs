/*
 * Display data for a forwarding user: extension, display name and a combined name-and-extension
 * string.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IForwardUserViewModel
    {
        string Extension { get; }
        string Displayname { get; }
        string DisplaynameExtension { get; }
    }
}
