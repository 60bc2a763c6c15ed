using System;
using System.Globalization;
using System.Windows.Data;

namespace CYRIVIA.Desktop.Converters;

/// <summary>
/// XP bar gibi 0-100 arası değerleri panel genişliğine çevirir.
/// Parameter: Maksimum genişlik (px). Örn: 200 → %50 = 100px.
/// </summary>
public class PercentToWidthConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Types other than decimal, double, float or int, and null, give 0 and an empty bar.
        double percent = 0;
        // Used when the parameter is missing or does not parse; parsing follows the current
        // culture, so "150.5" may fail under a comma-decimal culture.
        double maxWidth = 200;

        // Yüzde değerini al
        if (value is decimal dec) percent = (double)dec;
        else if (value is double d) percent = d;
        else if (value is float f) percent = f;
        else if (value is int i) percent = i;

        // Max genişliği parametreden al
        if (parameter != null && double.TryParse(parameter.ToString(), out var pw))
            maxWidth = pw;

        // 0-100 arasında sınırla
        percent = Math.Max(0, Math.Min(100, percent));

        // Clamped first, so 150 gives the full width and -10 gives 0; e.g. 25 with width 200 gives
        // 50.
        return (percent / 100.0) * maxWidth;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
