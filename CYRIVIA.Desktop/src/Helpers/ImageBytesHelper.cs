using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>Pictures from stored bytes or files, decoded at a given width; null when there is none.</summary>
public static class ImageBytesHelper
{
    public static ImageSource? ToBitmap(byte[]? bytes, int decodeWidth)
    {
        if (bytes == null || bytes.Length == 0) return null;
        try
        {
            using var stream = new MemoryStream(bytes);
            return Decode(stream, decodeWidth);
        }
        catch
        {
            return null;
        }
    }

    public static ImageSource? FromFile(string? path, int decodeWidth)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var stream = File.OpenRead(path);
            return Decode(stream, decodeWidth);
        }
        catch
        {
            return null;
        }
    }

    private static BitmapImage Decode(Stream stream, int decodeWidth)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream now, so it can be closed afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        if (decodeWidth > 0) bitmap.DecodePixelWidth = decodeWidth;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
