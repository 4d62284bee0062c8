/*
 * Creates WPF BitmapImage objects from a memory stream, a URI, or a file name under the Resources
 * folder of the ModuleMainWindow assembly. The static methods do the work, and the explicit
 * interface members forward to them, so both static and interface callers get the same behaviour.
 */
namespace LanbeNo.Ui.Services
{
    using System.IO;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using Welnolin;
    using System;
    using System.Windows.Media.Imaging;
    using LanbeNo.Ui.Infrastructure;

    [SuppressMessage("Microsoft.Maintainability", "CA1812:AvoidUninstantiatedInternalClasses")]
    public class LanbeNoBitmapImage : ILanbeNoBitmapImage
    {
        public static BitmapImage BitmapImageFromStream(MemoryStream stream)
        {
            try
            {
                // Rewinds the stream so decoding starts at the first byte, whatever position
                // earlier writes left it at.
                stream.Seek(0, SeekOrigin.Begin);
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the stream is no longer needed
                // afterwards. Freeze makes the image read-only, so it can be used from other
                // threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = stream;
                bi.EndInit();
                bi.Freeze();

                return bi;

            }
            catch (Exception error)
            {
                // A decode failure is logged and reported as null instead of an exception.
                Platform.Current.GetLogWriter("error").Error("Failed to create bitmap image from stream", error);
                return null;
            }
        }

        public static BitmapImage BitmapImageFromUri(Uri uri)
        {
            return new BitmapImage(uri);
        }

        public static BitmapImage BitmapImageFromResources(string fileName)
        {
            return BitmapImageFromUri(new Uri("pack://application:,,,/" + @"ModuleMainWindow" + ";component/" + @"Resources" + @"/" + fileName, System.UriKind.Absolute));
        }

        /// <summary>
        /// Creates a <see cref="BitmapImage"/> from the specified <see cref="Uri"/>.
        /// </summary>
        BitmapImage ILanbeNoBitmapImage.BitmapImageFromUri(Uri uri)
        {
            return BitmapImageFromUri(uri);
        }

        /// <summary>
        /// Creates a <see cref="BitmapImage"/> from the specified <see cref="MemoryStream"/>.
        /// </summary>
        BitmapImage ILanbeNoBitmapImage.BitmapImageFromStream(MemoryStream stream)
        {
            return BitmapImageFromStream(stream);
        }

        /// <summary>
        /// Returns the requested <see cref="BitmapImage"/>.
        /// </summary>
        BitmapImage ILanbeNoBitmapImage.BitmapImageFromResources(string fileName)
        {
            return BitmapImageFromResources(fileName);
        }
    }
}
