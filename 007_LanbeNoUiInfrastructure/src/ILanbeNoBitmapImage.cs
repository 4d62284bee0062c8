/*
 * Builds WPF BitmapImage objects from a memory stream, a URI or a resource file name.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace LanbeNo.Ui.Infrastructure
{
    public interface ILanbeNoBitmapImage
    {
        BitmapImage BitmapImageFromStream(MemoryStream stream);

        BitmapImage BitmapImageFromUri(Uri uri);

        BitmapImage BitmapImageFromResources(string fileName);
    }
}
