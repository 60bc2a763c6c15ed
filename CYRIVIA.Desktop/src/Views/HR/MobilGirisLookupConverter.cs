using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace CYRIVIA.Desktop.Views.HR;

/// <summary>
/// Mobil giriş lookup converter: satır id'si lookup dictionary'de yoksa «YOK»,
/// varsa karşılık gelen metni döndürür.
/// </summary>
public class MobilGirisLookupConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Wrong value types fall back to «YOK», just like an id missing from the lookup. A found
        // entry is returned as stored, even when it is empty.
        if (values.Length >= 2 && values[0] is int teamId
            && values[1] is Dictionary<int, string> lookup)
        {
            if (!lookup.TryGetValue(teamId, out var t))
                return "YOK";
            return t;
        }
        return "YOK";
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
