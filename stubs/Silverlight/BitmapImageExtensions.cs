// Stand-in for Silverlight's BitmapImage.SetSource(Stream), which WPF's BitmapImage lacks: the image is decoded from
// the stream at once, so the caller may close the stream afterwards.
using System.IO;
using System.Windows.Media.Imaging;

namespace System.Windows.Media.Imaging
{
    public static class BitmapImageExtensions
    {
        public static void SetSource(this BitmapImage image, Stream source)
        {
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = source;
            image.EndInit();
        }
    }
}
