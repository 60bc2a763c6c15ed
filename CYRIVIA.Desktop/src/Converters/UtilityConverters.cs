/*
 * Two one-way WPF converters. One turns an int into a Visibility depending on whether it is zero,
 * optionally inverted by the parameter; the other shows an enum value's Description attribute
 * text, falling back to its name.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Data;

namespace CYRIVIA.Desktop.Converters
{
    public class ZeroToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any parameter other than "Inverse" (case ignored), including null, keeps the normal
            // mapping: zero shows the element and non-zero collapses it.
            var isInverse = (parameter as string)?.Equals("Inverse", StringComparison.OrdinalIgnoreCase) == true;

            if (value is int intValue)
            {
                var isZero = (intValue == 0);
                return isInverse
                    ? isZero ? Visibility.Collapsed : Visibility.Visible
                    : isZero ? Visibility.Visible : Visibility.Collapsed;
            }

            // Values that are not a boxed int, such as null, long or decimal, are treated like
            // non-zero: collapsed normally and visible with Inverse.
            return isInverse ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    public class EnumDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is Enum enumValue)
            {
                // Finds the field named by the value. A combined flags value such as "Read,
                // Write", or an undefined number, has no such field, so the result is null and the
                // plain ToString text is shown.
                var field = enumValue.GetType().GetField(enumValue.ToString());
                var desc = field?.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>();
                return desc?.Description ?? enumValue.ToString();
            }
            return value?.ToString() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
