/*
 * Loads an avatar picture from a file on disk, from a data URI or bare base64 text, or from a web
 * address, in that order of preference, and returns null when nothing loads. A square crop is
 * rendered by scaling and shifting the source with the same zoom and pan as the preview viewport,
 * mapped onto output pixels. The crop is encoded as PNG, written to disk and also returned as a
 * data URI, which LoadBitmap can decode again later.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ALDADOR.UI.Utils
{
    public static class AvatarImageHelper
    {
        /// <summary>
        /// Loads an avatar image from local cache first. If not present, decodes a base64 payload 
        /// or streams from an HTTP(S) URL.
        /// </summary>
        public static BitmapImage? LoadBitmap(string? avatarUrl, string? localPath)
        {
            try
            {
                // An existing local file wins over avatarUrl, so a saved crop is used even when a
                // URL is also given.
                if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
                {
                    // Read file bytes into memory and freeze to avoid file locking
                    var bytes = File.ReadAllBytes(localPath);
                    using var ms = new MemoryStream(bytes);
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad decodes the whole stream during EndInit, so the using can dispose the
                    // stream and the bitmap keeps no hold on the file; Freeze then lets other
                    // threads use it.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    bmp.Freeze();
                    return bmp;
                }

                if (!string.IsNullOrWhiteSpace(avatarUrl))
                {
                    var uri = avatarUrl;
                    string? base64 = null;

                    // For "data:image/png;base64,AAAA" the text after the first comma, "AAAA", is
                    // taken as base64; with no comma base64 stays null and the method ends up
                    // returning null.
                    if (uri.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                    {
                        var idx = uri.IndexOf(',');
                        if (idx > 0) base64 = uri.Substring(idx + 1);
                    }
                    else if (!uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                             !uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        // Raw base64 string
                        if (uri.Length > 100) base64 = uri;
                    }

                    if (!string.IsNullOrWhiteSpace(base64))
                    {
                        // Invalid base64 makes Convert.FromBase64String throw, and the catch below
                        // turns that into null.
                        var bytes = Convert.FromBase64String(base64.Trim());
                        using var ms = new MemoryStream(bytes);
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.StreamSource = ms;
                        bmp.EndInit();
                        bmp.Freeze();
                        return bmp;
                    }

                    if (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                        uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        // A malformed address makes the Uri constructor throw, which also ends in
                        // null.
                        bmp.UriSource = new Uri(uri, UriKind.Absolute);
                        bmp.EndInit();
                        // A web address is still downloading here and cannot be frozen yet.
                        if (!bmp.IsDownloading) bmp.Freeze();
                        return bmp;
                    }
                }
            }
            catch
            {
                // decode or load failure — return null
            }

            // Also reached when both inputs are empty or the local file does not exist and
            // avatarUrl is blank.
            return null;
        }

        /// <summary>
        /// Renders a cropped and scaled image matching the preview viewport.
        /// </summary>
        /// <param name="source">Original source image</param>
        /// <param name="panX">Pan offset X</param>
        /// <param name="panY">Pan offset Y</param>
        /// <param name="zoomScale">Zoom scale</param>
        /// <param name="viewportDiameter">Viewport diameter coordinate plane</param>
        /// <param name="targetResolution">Output image width/height in pixels</param>
        public static BitmapSource CreateCroppedBitmap(
            BitmapSource source, double panX, double panY, double zoomScale, double viewportDiameter, int targetResolution = 256)
        {
            var drawingVisual = new DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
            {
                // Maps viewport units to output pixels: a viewport of 200 and a target of 256 give
                // 1.28, so a pan of 10 becomes 12.8 pixels.
                double renderScale = targetResolution / viewportDiameter;

                // Fill the full output area with a transparent background
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, targetResolution, targetResolution));
                
                // Apply zoom and panX/panY, scaled from viewport to output size
                var transformGroup = new TransformGroup();
                // The scale is applied before the translation, so the pan is not multiplied by the
                // zoom; with zoom 2 and renderScale 1.28 a source point at x 50 lands at 50 × 2.56
                // + panX × 1.28.
                transformGroup.Children.Add(new ScaleTransform(zoomScale * renderScale, zoomScale * renderScale));
                transformGroup.Children.Add(new TranslateTransform(panX * renderScale, panY * renderScale));
                
                dc.PushTransform(transformGroup);
                // Drawing at the pixel size makes the crop independent of the DPI stored in the
                // source.
                dc.DrawImage(source, new Rect(0, 0, source.PixelWidth, source.PixelHeight));
                dc.Pop(); // Pop transformation
            }

            // At 96 DPI one unit is one pixel, so the output is exactly targetResolution pixels
            // square, and Pbgra32 keeps uncovered areas transparent.
            var rtb = new RenderTargetBitmap(targetResolution, targetResolution, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(drawingVisual);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Saves a BitmapSource to a local disk path as PNG and returns its data URI base64 string.
        /// </summary>
        public static string SaveBitmapToFileAndBase64(BitmapSource bitmap, string localFilePath)
        {
            // PNG keeps the transparent corners of the crop.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            
            byte[] bytes;
            using (var ms = new MemoryStream())
            {
                encoder.Save(ms);
                // Encoding into memory first lets the same bytes go both to disk and into the
                // base64 text.
                bytes = ms.ToArray();
            }

            var dirPath = Path.GetDirectoryName(localFilePath);
            // A bare file name has no directory part, so nothing is created and the file goes to
            // the current directory.
            if (!string.IsNullOrWhiteSpace(dirPath) && !Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            // Overwrites any existing file at that path.
            File.WriteAllBytes(localFilePath, bytes);
            var base64 = Convert.ToBase64String(bytes);
            return "data:image/png;base64," + base64;
        }
    }
}
