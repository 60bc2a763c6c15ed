/*
 * Two one-way WPF converters that turn bound values into SolidColorBrush backgrounds.
 * StatusColorConverter looks a status string up in a case-insensitive table of theme resource
 * keys. It then hands the chosen key and its fallback hex to ThemeBrushResolver, which prefers the
 * application's resource brush and otherwise builds a brush from the hex. BoolToColorConverter
 * skips the resource lookup and parses one of two hex strings, chosen by the bound bool and
 * optionally replaced through the binding parameter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace CYRIVIA.Desktop.Converters
{
    /// <summary>
    /// Resolves a shared theme brush with a fallback color.
    /// </summary>
    internal static class ThemeBrushResolver
    {
        /// <summary>
        /// Returns the resource under resourceKey only when it is a SolidColorBrush. No running
        /// Application, a missing key, or a resource of another brush type all fall through to a
        /// new brush parsed from fallbackHex. ColorConverter.ConvertFromString throws on text it
        /// cannot parse, and nothing in this method catches that.
        /// </summary>
        public static SolidColorBrush Resolve(string resourceKey, string fallbackHex)
        {
            return System.Windows.Application.Current?.TryFindResource(resourceKey) as SolidColorBrush
                ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString(fallbackHex));
        }
    }

    public class StatusColorConverter : IValueConverter
    {
        /// <summary>
        /// Maps status text to a resource key and a fallback hex. The OrdinalIgnoreCase comparer
        /// lets "aktif" or "AKTIF" match "Aktif", but Turkish keys are spelled with plain ASCII
        /// letters, so "Tamamlandı" with a dotless ı is not found and gets the default brush. Many
        /// statuses share a key, so recolouring a group means changing one resource, while a new
        /// status needs its own entry here.
        /// </summary>
        private static readonly Dictionary<string, (string ResourceKey, string FallbackHex)> StatusBackgrounds =
            new(StringComparer.OrdinalIgnoreCase)
            {
                // Yesil (Olumlu)
                { "Aktif", ("SuccessLightBrush", "#DCFCE7") },
                { "Active", ("SuccessLightBrush", "#DCFCE7") },
                { "Tamamlandi", ("SuccessLightBrush", "#DCFCE7") },
                { "Completed", ("SuccessLightBrush", "#DCFCE7") },
                { "Basarili", ("SuccessLightBrush", "#DCFCE7") },
                { "Success", ("SuccessLightBrush", "#DCFCE7") },
                { "Onaylandi", ("SuccessLightBrush", "#DCFCE7") },
                { "Approved", ("SuccessLightBrush", "#DCFCE7") },

                { "Confirmed", ("InfoLightBrush", "#DBEAFE") },
                { "Shipped", ("InfoLightBrush", "#DBEAFE") },
                { "Sent", ("InfoLightBrush", "#DBEAFE") },
                { "Delivered", ("PurpleLightBrush", "#F3E8FF") },
                { "Received", ("SuccessLightBrush", "#DCFCE7") },
                { "Paid", ("SuccessLightBrush", "#DCFCE7") },
                { "PartiallyPaid", ("WarningLightBrush", "#FEF3C7") },
                { "Unpaid", ("DangerLightBrush", "#FEE2E2") },
                { "Overdue", ("DangerLightBrush", "#FEE2E2") },
                { "Processed", ("SuccessLightBrush", "#DCFCE7") },
                { "Bekliyor", ("WarningLightBrush", "#FEF3C7") },
                { "Pending", ("WarningLightBrush", "#FEF3C7") },
                { "Taslak", ("WarningLightBrush", "#FEF3C7") },
                { "Draft", ("WarningLightBrush", "#FEF3C7") },

                { "Devam Ediyor", ("InfoLightBrush", "#DBEAFE") },
                { "InProgress", ("InfoLightBrush", "#DBEAFE") },
                { "Processing", ("InfoLightBrush", "#DBEAFE") },
                { "Calculating", ("InfoLightBrush", "#DBEAFE") },
                { "Calculated", ("WarningLightBrush", "#FEF3C7") },

                { "Present", ("SuccessLightBrush", "#DCFCE7") },
                { "Absent", ("DangerLightBrush", "#FEE2E2") },
                { "Late", ("WarningLightBrush", "#FEF3C7") },
                { "EarlyLeave", ("WarningLightBrush", "#FEF3C7") },
                { "HalfDay", ("InfoLightBrush", "#DBEAFE") },
                { "OnLeave", ("InfoLightBrush", "#DBEAFE") },
                { "Holiday", ("PurpleLightBrush", "#F3E8FF") },
                { "Weekend", ("BorderLightBrush", "#F3F4F6") },

                // Kirmizi (Olumsuz)
                { "Pasif", ("DangerLightBrush", "#FEE2E2") },
                { "Inactive", ("DangerLightBrush", "#FEE2E2") },
                { "Iptal", ("DangerLightBrush", "#FEE2E2") },
                { "Cancelled", ("DangerLightBrush", "#FEE2E2") },
                { "Hata", ("DangerLightBrush", "#FEE2E2") },
                { "Error", ("DangerLightBrush", "#FEE2E2") },
                { "Failed", ("DangerLightBrush", "#FEE2E2") },
                { "Basarisiz", ("DangerLightBrush", "#FEE2E2") },
                { "Rejected", ("DangerLightBrush", "#FEE2E2") }
            };

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null becomes an empty string, which is not a key, so it lands on the default brush.
            // Any other object is matched by its ToString text; for example, an enum value named
            // Pending matches "Pending".
            var statusStr = value?.ToString() ?? string.Empty;
            
            if (StatusBackgrounds.TryGetValue(statusStr, out var brushDefinition))
            {
                return ThemeBrushResolver.Resolve(brushDefinition.ResourceKey, brushDefinition.FallbackHex);
            }

            // Varsayilan
            return ThemeBrushResolver.Resolve("BorderLightBrush", "#F3F4F6"); 
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
    
    public class BoolToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true selects the first colour; false, null or any non-bool value
            // selects the second.
            var isTrue = value is bool b && b;
            
            // Parametre: "TrueColor|FalseColor" formatinda
            string hexTrue = "#FFA500"; // Orange
            string hexFalse = "#10B981"; // Green
            
            // A parameter "#EF4444|#10B981" gives hexTrue "#EF4444" and hexFalse "#10B981".
            // Segments after the second are ignored, and a parameter without a bar keeps the
            // built-in pair.
            if (parameter is string paramStr && paramStr.Contains('|'))
            {
                var parts = paramStr.Split('|');
                if (parts.Length >= 2)
                {
                    hexTrue = parts[0];
                    hexFalse = parts[1];
                }
            }

            var targetHex = isTrue ? hexTrue : hexFalse;
            
            // Parameter text is not checked before this point, so a string ColorConverter cannot
            // parse throws here and becomes a gray brush instead of failing the binding. Named
            // colours such as "Red" parse as well as hex.
            try 
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(targetHex));
            } 
            catch 
            {
                return new SolidColorBrush(Colors.Gray);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
