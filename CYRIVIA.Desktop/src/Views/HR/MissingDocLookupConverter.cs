/*
 * Multi-binding converter for a row's missing-document count, where values[0] is an int id and
 * values[1] a Dictionary<int,int>. Any other input shape, or an absent id, gives 0; id 7 with
 * {7:3} gives 3.
 */
using System.Windows.Data;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Eksik belge lookup converter.
/// Satır id'si ile lookup dictionary'den count'u döndürür; bulunamazsa 0.
/// </summary>
public class MissingDocLookupConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Length >= 2 && values[0] is int teamId
            && values[1] is Dictionary<int, int> lookup)
        {
            return lookup.TryGetValue(teamId, out var count) ? count : 0;
        }
        return 0;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
