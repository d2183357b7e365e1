// Stand-in for the ImageTools library for Silverlight (not served for WPF): ExtendedImage (an image known by its
// address, loaded when it changes), the decoder registry, and AnimatedImage, a control that shows an ExtendedImage (through WPF's Image and
// BitmapImage, which decode bmp, gif, jpeg and png themselves) and raises LoadingFailed when the image can't be loaded.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ImageTools
{
    /// <summary>An image known by its address. A string or Uri converts to one (an address bound in XAML). A new address
    /// is loaded: an absolute one is downloaded, then LoadingCompleted or LoadingFailed is raised; a relative one needs
    /// the page that hosts the screen, which is not here, so it fails.</summary>
    [TypeConverter(typeof(ExtendedImageConverter))]
    public class ExtendedImage
    {
        private Uri _uriSource;

        public event EventHandler LoadingCompleted;
        public event EventHandler<UnhandledExceptionEventArgs> LoadingFailed;

        public Uri UriSource
        {
            get { return _uriSource; }
            set
            {
                if (value == _uriSource)
                    return;
                _uriSource = value;
                if (value == null || !value.IsAbsoluteUri)
                {
                    Failed(new InvalidOperationException("The relative address '" + value + "' needs the page that hosts the screen."));
                    return;
                }
                var client = new System.Net.WebClient();
                client.DownloadDataCompleted += (sender, e) =>
                {
                    if (value != _uriSource)
                        return;
                    if (e.Error != null)
                        Failed(e.Error);
                    else
                        LoadingCompleted?.Invoke(this, EventArgs.Empty);
                };
                client.DownloadDataAsync(value);
            }
        }

        private void Failed(Exception exception)
        {
            LoadingFailed?.Invoke(this, new UnhandledExceptionEventArgs(exception, false));
        }
    }

    public class ExtendedImageConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(Uri);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            return new ExtendedImage { UriSource = value as Uri ?? new Uri((string)value, UriKind.RelativeOrAbsolute) };
        }
    }
}

namespace ImageTools.IO
{
    public interface IImageDecoder
    {
    }

    /// <summary>The image formats the application reads.</summary>
    public static class Decoders
    {
        private static readonly List<Type> _decoders = new List<Type>();

        public static void AddDecoder<T>() where T : IImageDecoder, new()
        {
            if (!_decoders.Contains(typeof(T)))
            {
                _decoders.Add(typeof(T));
            }
        }
    }
}

namespace ImageTools.IO.Bmp { public class BmpDecoder : ImageTools.IO.IImageDecoder { } }
namespace ImageTools.IO.Gif { public class GifDecoder : ImageTools.IO.IImageDecoder { } }
namespace ImageTools.IO.Jpeg { public class JpegDecoder : ImageTools.IO.IImageDecoder { } }
namespace ImageTools.IO.Png { public class PngDecoder : ImageTools.IO.IImageDecoder { } }

namespace ImageTools.Controls
{
    public class AnimatedImage : ContentControl
    {
        public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(ExtendedImage), typeof(AnimatedImage), new PropertyMetadata(null, OnSourceChanged));

        public ExtendedImage Source
        {
            get { return (ExtendedImage)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public event EventHandler<UnhandledExceptionEventArgs> LoadingFailed;

        private static void OnSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var image = (AnimatedImage)o;
            var old = e.OldValue as ExtendedImage;
            var source = e.NewValue as ExtendedImage;
            // The same address again (a failed image's fallback set once more) is not loaded again.
            if (source == null || source.UriSource == null || (old != null && source.UriSource.Equals(old.UriSource)))
                return;
            try
            {
                image.Content = new Image { Source = new BitmapImage(source.UriSource) };
            }
            catch (Exception ex)
            {
                image.LoadingFailed?.Invoke(image, new UnhandledExceptionEventArgs(ex, false));
            }
        }
    }
}
