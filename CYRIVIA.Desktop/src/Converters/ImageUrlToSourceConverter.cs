using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.Converters;

/// <summary>
/// An image URL to the picture of its local copy (see IImageCacheService); null, and so no
/// picture, while there is no copy.
/// </summary>
public class ImageUrlToSourceConverter : IValueConverter
{
    /// <summary>Set by App at startup.</summary>
    public static IImageCacheService? CacheService { get; set; }

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var path = CacheService?.GetLocalPath(value as string);
        if (path == null) return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad reads the file at once, so the cached file is not held open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            if (int.TryParse(parameter as string, out var width) && width > 0) bitmap.DecodePixelWidth = width;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
