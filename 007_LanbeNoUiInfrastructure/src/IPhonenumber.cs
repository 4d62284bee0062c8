/*
 * Exposes a destination string and a flag telling whether one is present.
 */
namespace LanbeNo.Ui.Infrastructure
{
    public interface IPhonenumber
    {
        string Destination { get; }

        bool HaveDestination { get; }
    }
}
