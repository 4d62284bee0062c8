/*
 * One name resolution result: name, extension, image and data-object reference, each paired with a
 * Have flag, plus the NameResolutionSource it came from.
 */
using System.Windows.Media.Imaging;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoNameResolutionItem
    {
        string               Name { get; }

        string               Extension { get; }

        NameResolutionSource Source { get; }

        BitmapImage          Image { get; }

        string               DataObjectReference { get; }

        bool                 HaveName { get; }

        bool                 HaveExtension { get; }

        bool                 HaveImage { get; }

        bool                 HaveDataObjectReference { get; }
    }
}
