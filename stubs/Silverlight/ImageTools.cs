// Stand-in for ImageTools for Silverlight (ImageTools, ImageTools.IO and its Bmp, Gif, Jpeg and Png decoders; not
// served): an ExtendedImage loads the image at its UriSource when the address changes, and raises LoadingCompleted
// when a registered decoder reads the file's format, LoadingFailed otherwise. An absolute address is downloaded; a
// relative one needs the page that hosts the screen, which is not here, so it fails.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace ImageTools
{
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
                WebClient client = new WebClient();
                client.DownloadDataCompleted += (sender, e) =>
                {
                    if (value != _uriSource)
                        return;
                    if (e.Error != null)
                        Failed(e.Error);
                    else if (!IO.Decoders.CanDecode(e.Result))
                        Failed(new NotSupportedException("No registered decoder reads the image at " + value + "."));
                    else if (LoadingCompleted != null)
                        LoadingCompleted(this, EventArgs.Empty);
                };
                client.DownloadDataAsync(value);
            }
        }

        private void Failed(Exception exception)
        {
            if (LoadingFailed != null)
                LoadingFailed(this, new UnhandledExceptionEventArgs(exception, false));
        }
    }
}

namespace ImageTools.IO
{
    /// <summary>A decoder knows its format by the first bytes of the file.</summary>
    public interface IImageDecoder
    {
        bool IsSupportedFileFormat(byte[] header);
    }

    public static class Decoders
    {
        private static readonly List<IImageDecoder> _decoders = new List<IImageDecoder>();

        public static void AddDecoder<TDecoder>() where TDecoder : IImageDecoder, new()
        {
            lock (_decoders)
                if (!_decoders.OfType<TDecoder>().Any())
                    _decoders.Add(new TDecoder());
        }

        internal static bool CanDecode(byte[] data)
        {
            lock (_decoders)
                return _decoders.Any(d => d.IsSupportedFileFormat(data));
        }

        internal static bool StartsWith(byte[] data, params byte[] header)
        {
            return data.Length >= header.Length && data.Take(header.Length).SequenceEqual(header);
        }
    }
}

namespace ImageTools.IO.Bmp
{
    public class BmpDecoder : IImageDecoder
    {
        public bool IsSupportedFileFormat(byte[] header) { return Decoders.StartsWith(header, 0x42, 0x4D); }
    }
}

namespace ImageTools.IO.Gif
{
    public class GifDecoder : IImageDecoder
    {
        public bool IsSupportedFileFormat(byte[] header) { return Decoders.StartsWith(header, 0x47, 0x49, 0x46, 0x38); }
    }
}

namespace ImageTools.IO.Jpeg
{
    public class JpegDecoder : IImageDecoder
    {
        public bool IsSupportedFileFormat(byte[] header) { return Decoders.StartsWith(header, 0xFF, 0xD8); }
    }
}

namespace ImageTools.IO.Png
{
    public class PngDecoder : IImageDecoder
    {
        public bool IsSupportedFileFormat(byte[] header) { return Decoders.StartsWith(header, 0x89, 0x50, 0x4E, 0x47); }
    }
}
