/*
 * Loads card and tip images from the web once and keeps them. A request is answered from the
 * in-memory cache, then from the disk cache under %AppData%\ALDADOR\image_cache (one file per URL,
 * named by its SHA-256), and only then downloaded with HttpClient and written to disk. The bytes
 * are decoded into a frozen bitmap, so any thread may use it. The callbacks run on the dispatcher
 * of the thread that asked (the page's UI thread); onFailure runs on any error.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ALDADOR.UI.Services
{
    public class ImageCacheService
    {
        private static readonly Lazy<ImageCacheService> _instance = new Lazy<ImageCacheService>(() => new ImageCacheService());
        public static ImageCacheService Instance => _instance.Value;

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private static readonly string CacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ALDADOR",
            "image_cache");

        private readonly ConcurrentDictionary<string, BitmapSource> _memoryCache = new ConcurrentDictionary<string, BitmapSource>();

        public async Task LoadImageAsync(string url, Action<BitmapSource> onSuccess, Action? onFailure = null)
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            BitmapSource? bitmap = null;
            try
            {
                if (!string.IsNullOrWhiteSpace(url))
                {
                    if (!_memoryCache.TryGetValue(url, out bitmap))
                    {
                        bitmap = await Task.Run(() => LoadFromDiskOrWebAsync(url));
                        if (bitmap != null) _memoryCache[url] = bitmap;
                    }
                }
            }
            catch
            {
                bitmap = null;
            }

            var result = bitmap;
            Action callback = result != null
                ? () => onSuccess?.Invoke(result)
                : () => onFailure?.Invoke();
            if (dispatcher.CheckAccess())
            {
                try { callback(); } catch { }
            }
            else
            {
                _ = dispatcher.BeginInvoke(new Action(() => { try { callback(); } catch { } }));
            }
        }

        private static async Task<BitmapSource?> LoadFromDiskOrWebAsync(string url)
        {
            string path = Path.Combine(CacheDirectory, HashUrl(url));
            if (File.Exists(path))
            {
                try
                {
                    return Decode(await File.ReadAllBytesAsync(path));
                }
                catch
                {
                    // A damaged cache file is downloaded again below.
                }
            }

            byte[] bytes = await _httpClient.GetByteArrayAsync(url);
            var bitmap = Decode(bytes);
            try
            {
                Directory.CreateDirectory(CacheDirectory);
                await File.WriteAllBytesAsync(path, bytes);
            }
            catch
            {
                // The image still shows when the disk cache cannot be written.
            }
            return bitmap;
        }

        private static BitmapSource Decode(byte[] bytes)
        {
            using var ms = new MemoryStream(bytes);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad decodes everything now, so the stream can be closed; Freeze lets the UI
            // thread use a bitmap built on a pool thread.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }

        private static string HashUrl(string url)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(url));
            return Convert.ToHexString(hash) + ".img";
        }
    }
}
