/*
 * WPF value converters that turn domain values into display text, brushes or a Visibility value
 * for XAML bindings. Each Convert checks the runtime type of the bound value with a pattern match
 * and returns a fixed default when the type or value does not match. The classes are independent
 * of each other and hold no state apart from one static lookup table. Several converters read the
 * current theme or application resources on each call, so the brush they return matches the theme
 * in effect when the binding last evaluated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace CYRIVIA.Desktop.Converters;

/// <summary>
/// SalesOrderDetail koleksiyonu → "3 kalem / 45 ad" formatında özet
/// </summary>
public class DetailsSummaryConverter : IValueConverter
{
    /// <summary>
    /// Builds a summary of the line count and total quantity; for example, three details with
    /// ordered quantities 10, 20 and 15 give "3 kalem / 45 ad".
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The value must be an ICollection of details at runtime, so a list matches but a lazily
        // evaluated sequence does not; such a sequence, null and an empty collection all fall
        // through to the plain text below.
        if (value is ICollection<Domain.Entities.Sales.SalesOrderDetail> details && details.Count > 0)
        {
            var totalQty = details.Sum(d => d.OrderedQuantity);
            // N0 rounds to no decimals and adds group separators; string interpolation formats
            // with the thread's current culture rather than the culture argument, so 1234 shows as
            // "1.234" under Turkish settings.
            return $"{details.Count} kalem / {totalQty:N0} ad";
        }
        // This text has no quantity part, unlike the non-empty case.
        return "0 kalem";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Tamamlanma yüzdesine göre progress bar rengi
/// </summary>
public class PercentageToProgressColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed decimal is read; an int or double bound here counts as 0 and gets the muted
        // brush.
        var percentage = value is decimal d ? d : 0m;
        // Application.Current can be null when no Application instance exists, so every resource
        // lookup is null-conditional and has a hard-coded fallback brush.
        var app = System.Windows.Application.Current;

        // The value falls into one of three bands: 100 or more is complete, anything strictly
        // between 0 and 100 is in progress (0.5 gives PrimaryBrush), and 0 or any negative value
        // is muted.
        if (percentage >= 100)
            return app?.TryFindResource("SuccessBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Green;
        if (percentage > 0)
            return app?.TryFindResource("PrimaryBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Blue;
        // TryFindResource returns null for a missing key, and the as-cast returns null for a
        // resource that is not a Brush; in both cases the fixed fallback brush is used.
        return app?.TryFindResource("TextMutedBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Kalite durumunu Türkçe metne çevirir
/// </summary>
public class QualityStatusToTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Enum members without a case here show their member name instead of a translation.
        if (value is Domain.Enums.QualityStatus status)
            return status switch
            {
                Domain.Enums.QualityStatus.Pending => "Beklemede",
                Domain.Enums.QualityStatus.Inspecting => "Incelemede",
                Domain.Enums.QualityStatus.Approved => "Onaylandi",
                Domain.Enums.QualityStatus.Rejected => "Reddedildi",
                Domain.Enums.QualityStatus.Quarantined => "Karantinada",
                _ => status.ToString()
            };
        // A value of any other type is shown through ToString, and null becomes an empty string,
        // so the bound text is blank.
        return value?.ToString() ?? "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Customer enum değerlerini Türkçe metne çevirir
/// </summary>
public class EnumToTurkishConverter : IValueConverter
{
    /// <summary>
    /// One converter serves four unrelated customer enums by testing the value's runtime type in
    /// turn; the first type that matches decides the text, so one instance can be used on note,
    /// priority and communication columns alike.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is Domain.Entities.Customer.CustomerNoteType noteType)
            return noteType switch
            {
                Domain.Entities.Customer.CustomerNoteType.General => "Genel",
                Domain.Entities.Customer.CustomerNoteType.Meeting => "Toplantı",
                Domain.Entities.Customer.CustomerNoteType.Phone => "Telefon",
                Domain.Entities.Customer.CustomerNoteType.Complaint => "Şikayet",
                Domain.Entities.Customer.CustomerNoteType.Feedback => "Geri Bildirim",
                Domain.Entities.Customer.CustomerNoteType.Reminder => "Hatırlatma",
                Domain.Entities.Customer.CustomerNoteType.Warning => "Uyarı",
                _ => noteType.ToString()
            };

        if (value is Domain.Entities.Customer.CustomerNotePriority priority)
            return priority switch
            {
                Domain.Entities.Customer.CustomerNotePriority.Low => "Düşük",
                Domain.Entities.Customer.CustomerNotePriority.Normal => "Normal",
                Domain.Entities.Customer.CustomerNotePriority.High => "Yüksek",
                Domain.Entities.Customer.CustomerNotePriority.Critical => "Acil",
                _ => priority.ToString()
            };

        if (value is Domain.Entities.Customer.CommunicationType commType)
            return commType switch
            {
                Domain.Entities.Customer.CommunicationType.Phone => "Telefon",
                Domain.Entities.Customer.CommunicationType.Email => "E-posta",
                Domain.Entities.Customer.CommunicationType.Meeting => "Toplantı",
                Domain.Entities.Customer.CommunicationType.VideoCall => "Video Görüşme",
                Domain.Entities.Customer.CommunicationType.Visit => "Ziyaret",
                Domain.Entities.Customer.CommunicationType.Letter => "Mektup",
                Domain.Entities.Customer.CommunicationType.Fax => "Faks",
                Domain.Entities.Customer.CommunicationType.Other => "Diğer",
                _ => commType.ToString()
            };

        if (value is Domain.Entities.Customer.CommunicationDirection direction)
            return direction switch
            {
                Domain.Entities.Customer.CommunicationDirection.Inbound => "Gelen",
                Domain.Entities.Customer.CommunicationDirection.Outbound => "Giden",
                _ => direction.ToString()
            };

        // Any other type, including enums not listed above, is shown via ToString, and null
        // becomes an empty string.
        return value?.ToString() ?? "";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// ProductionStepType enum değerine göre belirli StepType alanlarını gösterir/gizler.
/// ConverterParameter ile virgülle ayrılmış step type adlarını alır.
/// </summary>
public class StepTypeToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Returns Visible only when the bound step type appears in the comma-separated
    /// ConverterParameter; for example, the parameter "Baking, Cooling" with the value Cooling
    /// gives Visible, and with Weighing gives Collapsed.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or differently typed value hides the element.
        if (value is not Domain.Entities.Production.ProductionStepType stepType) return Visibility.Collapsed;

        // A missing or non-string parameter hides the element instead of showing it.
        if (parameter is not string types) return Visibility.Collapsed;

        // TrimEntries removes the spaces around each name. The generic Enum.TryParse overload used
        // here is case-sensitive, so "baking" fails to parse and is skipped without error. Numeric
        // text such as "3" parses to the member with that underlying value.
        foreach (var t in types.Split(',', StringSplitOptions.TrimEntries))
            if (Enum.TryParse<Domain.Entities.Production.ProductionStepType>(t, out var parsed))
                if (parsed == stepType)
                    return Visibility.Visible;

        // This line is also reached when no entry parses or the parameter is an empty string.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// ProductionStepType enum değerini Türkçe okunabilir metne çevirir.
/// Örn: Weighing → "Tartım", Baking → "Pişirme"
/// </summary>
public class ProductionStepTypeToTextConverter : IValueConverter
{
    /// <summary>
    /// Unlike the other enum-to-text converters, an unlisted member maps to "Diğer" instead of its
    /// name, and a non-enum value gives an empty string.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not Domain.Entities.Production.ProductionStepType stepType) return "";

        return stepType switch
        {
            Domain.Entities.Production.ProductionStepType.Weighing => "Tartım",
            Domain.Entities.Production.ProductionStepType.Kneading => "Yoğurma",
            Domain.Entities.Production.ProductionStepType.BulkRest => "Dinlenme",
            Domain.Entities.Production.ProductionStepType.Fermentation => "Toplu Fermantasyon",
            Domain.Entities.Production.ProductionStepType.Division => "Bölme",
            Domain.Entities.Production.ProductionStepType.Rounding => "Yuvarlama",
            Domain.Entities.Production.ProductionStepType.IntermediateRest => "Ara Dinlenme",
            Domain.Entities.Production.ProductionStepType.Shaping => "Şekillendirme",
            Domain.Entities.Production.ProductionStepType.FinalProof => "Son Mayalanma",
            Domain.Entities.Production.ProductionStepType.Scoring => "Çizme",
            Domain.Entities.Production.ProductionStepType.Baking => "Pişirme",
            Domain.Entities.Production.ProductionStepType.Cooling => "Soğutma",
            Domain.Entities.Production.ProductionStepType.Slicing => "Dilimleme",
            Domain.Entities.Production.ProductionStepType.Packaging => "Paketleme",
            Domain.Entities.Production.ProductionStepType.QualityCheck => "Kalite Kontrol",
            Domain.Entities.Production.ProductionStepType.Labeling => "Etiketleme",
            Domain.Entities.Production.ProductionStepType.Freezing => "Dondurma",
            Domain.Entities.Production.ProductionStepType.Thawing => "Çözdürme",
            _ => "Diğer"
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Hesabı seviyesine (1, 2, 3) ve temaya göre renklendirir.
/// </summary>
public class AccountLevelToForegroundConverter : IValueConverter
{
    /// <summary>
    /// The theme is checked and a new brush is created on every call, so a control shows a theme
    /// switch only when its binding evaluates again.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var isDark = CYRIVIA.Desktop.Helpers.ThemeColorHelper.KoyuTemaMi();
        // Only a boxed int matches; other numeric types and null take the brush below, which has
        // the same colours the switch uses for levels outside 1 to 3.
        if (value is int level)
            return level switch
            {
                1 => isDark
                    ? new SolidColorBrush(Color.FromRgb(144, 202, 249)) // Seviye 1 - dark: light blue
                    : new SolidColorBrush(Color.FromRgb(13, 71, 161)),  // Seviye 1 - light: dark blue
                2 => isDark
                    ? new SolidColorBrush(Color.FromRgb(100, 181, 246)) // Seviye 2 - dark: blue
                    : new SolidColorBrush(Color.FromRgb(30, 136, 229)), // Seviye 2 - light: blue
                3 => isDark
                    ? new SolidColorBrush(Color.FromRgb(66, 165, 245))  // Seviye 3 - dark: info blue
                    : new SolidColorBrush(Color.FromRgb(66, 165, 245)), // Seviye 3 - light: info blue
                _ => isDark
                    ? new SolidColorBrush(Color.FromRgb(144, 164, 174)) // Default - dark: secondary
                    : new SolidColorBrush(Color.FromRgb(100, 116, 139)) // Default - light: secondary
            };
        return isDark
            ? new SolidColorBrush(Color.FromRgb(144, 164, 174))
            : new SolidColorBrush(Color.FromRgb(100, 116, 139));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Bakiye işaretine göre renklendirir.
/// Pozitif=Yeşil, Negatif=Kırmızı, Sıfır=Gri
/// </summary>
public class BalanceToForegroundConverter : IValueConverter
{
    /// <summary>
    /// The sign of the balance picks the colour: 150.00 gives green and -0.01 gives red. Zero, null
    /// and non-decimal values such as a boxed double all reach the muted brush at the end.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var isDark = CYRIVIA.Desktop.Helpers.ThemeColorHelper.KoyuTemaMi();
        if (value is decimal balance)
        {
            if (balance > 0)
                return new SolidColorBrush(isDark
                    ? Color.FromRgb(74, 222, 128)   // Pozitif - dark: success green
                    : Color.FromRgb(22, 163, 74));  // Pozitif - light: dark green
            if (balance < 0)
                return new SolidColorBrush(isDark
                    ? Color.FromRgb(248, 113, 113) // Negatif - dark: danger red
                    : Color.FromRgb(220, 38, 38));  // Negatif - light: dark red
        }
        return new SolidColorBrush(isDark
            ? Color.FromRgb(148, 163, 184)   // Zero - dark: muted
            : Color.FromRgb(148, 163, 184));  // Zero - light: muted
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}

/// <summary>
/// Banka adına göre renk atar.
/// </summary>
public class BankNameToColorConverter : IValueConverter
{
    /// <summary>
    /// The comparer sets which keys count as duplicates in this table. Convert does not look keys
    /// up here; it scans every entry with a substring test.
    /// </summary>
    private static readonly Dictionary<string, Color> BankColors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ziraat Bankası"] = Color.FromRgb(0, 104, 56),
        ["Ziraat Bankasi"] = Color.FromRgb(0, 104, 56),
        ["İş Bankası"] = Color.FromRgb(0, 56, 147),
        ["Is Bankasi"] = Color.FromRgb(0, 56, 147),
        ["Garanti BBVA"] = Color.FromRgb(0, 133, 74),
        ["Yapı Kredi"] = Color.FromRgb(0, 59, 126),
        ["Yapi Kredi"] = Color.FromRgb(0, 59, 126),
        ["Akbank"] = Color.FromRgb(227, 30, 36),
        ["Halkbank"] = Color.FromRgb(0, 102, 179),
        ["Vakıfbank"] = Color.FromRgb(254, 203, 0),
        ["Vakifbank"] = Color.FromRgb(254, 203, 0),
        ["Denizbank"] = Color.FromRgb(0, 114, 188),
        ["QNB Finansbank"] = Color.FromRgb(109, 40, 119),
        ["TEB"] = Color.FromRgb(0, 36, 77),
        ["ING"] = Color.FromRgb(255, 96, 0),
        ["HSBC"] = Color.FromRgb(219, 0, 17),
        ["Şekerbank"] = Color.FromRgb(227, 0, 44),
        ["Sekerbank"] = Color.FromRgb(227, 0, 44),
    };

    /// <summary>
    /// Matching is by substring, not equality: the first entry whose key appears anywhere in the
    /// bound name wins, so a longer name that contains a listed key still gets that key's colour.
    /// Dictionary enumeration order is not specified, so a name that contains two keys gets
    /// whichever key the scan reaches first.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, empty and non-string values get the same slate brush as a name that matches no
        // key.
        if (value is not string bankName || string.IsNullOrEmpty(bankName)) return new SolidColorBrush(Color.FromRgb(100, 116, 139));

        // Each call walks the entries until one matches, so the cost grows with the size of the
        // table instead of being a single hash lookup.
        foreach (var (key, color) in BankColors)
            if (bankName.Contains(key, StringComparison.OrdinalIgnoreCase))
                return new SolidColorBrush(color);

        return new SolidColorBrush(Color.FromRgb(100, 116, 139)); // Default slate
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotImplementedException();
}
