/*
 * Loads the ribbon images embedded in this assembly (Resources/*.png) by bare file name. A missing
 * or unreadable image gives null, which Revit accepts, so one bad icon cannot stop the ribbon.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ALDADOR.Revit2025
{
    public static class ResourceUtils
    {
        public static ImageSource? LoadEmbeddedImage(string fileName)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Manifest names are "ALDADOR.Revit2025.Resources.<file>", so the bare name is matched as a suffix.
                string? resource = assembly.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
                if (resource == null) return null;

                using var stream = assembly.GetManifestResourceStream(resource);
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }
}
