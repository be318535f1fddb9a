/*
 * Makes the card thumbnail of a personal-library family. A Revit family (.rfa) is an OLE compound
 * file; its "RevitPreview4.0" stream holds a short header followed by a PNG preview. The stream is
 * read with OpenMcdf, the PNG is found by its signature, scaled so its longest side is `size`
 * pixels and written to the thumbnail folder. The path of the PNG is returned, or null when the
 * file has no preview or cannot be read. It runs on pool threads, so it uses no visuals.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OpenMcdf;

namespace ALDADOR.UI.Utils
{
    public static class RfaThumbnailExtractor
    {
        private const string PreviewStreamName = "RevitPreview4.0";
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        public static string? ExtractAndSavePng(string rfaPath, string thumbsDirectory, int size)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(rfaPath) || !File.Exists(rfaPath) || size <= 0) return null;

                byte[] preview;
                using (var root = RootStorage.OpenRead(rfaPath))
                {
                    if (!root.TryOpenStream(PreviewStreamName, out var stream)) return null;
                    using (stream)
                    using (var ms = new MemoryStream())
                    {
                        stream.CopyTo(ms);
                        preview = ms.ToArray();
                    }
                }

                int start = preview.AsSpan().IndexOf(PngSignature);
                if (start < 0) return null;

                BitmapSource image;
                using (var png = new MemoryStream(preview, start, preview.Length - start))
                {
                    var decoder = new PngBitmapDecoder(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    image = decoder.Frames[0];
                }

                double scale = (double)size / Math.Max(image.PixelWidth, image.PixelHeight);
                if (Math.Abs(scale - 1.0) > 0.001)
                {
                    image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
                }

                Directory.CreateDirectory(thumbsDirectory);
                // The name follows the family's path and size, so a changed file gets a new
                // thumbnail.
                var info = new FileInfo(rfaPath);
                var hash = SHA256.HashData(Encoding.UTF8.GetBytes(info.FullName.ToLowerInvariant() + "|" + info.Length));
                string outPath = Path.Combine(thumbsDirectory, "rfa_" + Convert.ToHexString(hash, 0, 8) + ".png");

                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                using (var output = File.Create(outPath))
                {
                    encoder.Save(output);
                }
                return outPath;
            }
            catch
            {
                return null;
            }
        }
    }
}
