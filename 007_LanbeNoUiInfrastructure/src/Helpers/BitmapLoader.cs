using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace LanbeNo.Ui.Infrastructure.Helpers
{
    /// <summary>
    /// Decodes pictures into frozen bitmaps, usable from any thread, and keeps them by key so a
    /// picture is decoded once.
    /// </summary>
    public static class BitmapLoader
    {
        private static readonly ConcurrentDictionary<string, BitmapImage> Cache = new ConcurrentDictionary<string, BitmapImage>();

        public static Task<BitmapImage> FromStreamAsync(string cacheKey, Stream stream)
        {
            // A null or empty key is never cached, so such pictures are decoded every time.
            if (!string.IsNullOrEmpty(cacheKey) && Cache.TryGetValue(cacheKey, out var cached))
                return Task.FromResult(cached);

            return Task.Run(() =>
            {
                // Rewinds first, because the caller may already have read the stream. The stream
                // must be seekable.
                stream.Seek(0, SeekOrigin.Begin);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the bitmap does not need the
                // stream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                if (!string.IsNullOrEmpty(cacheKey))
                    Cache[cacheKey] = image;
                return image;
            });
        }
    }
}
