/*
 * Shrinks images attached to bug reports. The image is decoded, scaled down so its longest side is
 * at most 2048 pixels (smaller images keep their size) and re-encoded as JPEG at the given quality
 * (1-100). Decoding errors are left to the caller, which reports them.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ALDADOR.UI.Utils
{
    public static class ImageCompressor
    {
        private const int MaxSide = 2048;

        public static byte[] CompressImageTo2KJpeg(string filePath, int quality)
        {
            return CompressImageTo2KJpeg(File.ReadAllBytes(filePath), quality);
        }

        public static byte[] CompressImageTo2KJpeg(byte[] imageBytes, int quality)
        {
            BitmapSource source;
            using (var input = new MemoryStream(imageBytes))
            {
                var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                source = decoder.Frames[0];
            }

            int longest = Math.Max(source.PixelWidth, source.PixelHeight);
            if (longest > MaxSide)
            {
                double scale = (double)MaxSide / longest;
                source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
            }

            // JPEG has no alpha channel, so the pixels are converted to plain 24-bit colour first.
            var opaque = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
            var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 1, 100) };
            encoder.Frames.Add(BitmapFrame.Create(opaque));
            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        }
    }
}
