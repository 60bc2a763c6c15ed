/*
 * Switches the application between a light and a dark palette by replacing every shared brush in
 * the application resources, and keeps the choice in a small text file under local application
 * data. Initialize reads that file once and applies the stored theme. SetTheme applies the theme
 * first and writes the file afterwards, so the screen changes even when the write fails. Both
 * paths end in Uygula, the only code that sets CurrentTheme and touches the resources.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace CYRIVIA.Desktop.Services;

public enum ThemeType
{
    Light,
    Dark,
}

/// <summary>
/// Light and dark theme: swaps the colour of the shared brushes in the application resources
/// (views take them as DynamicResource) and remembers the user's choice in
/// %LOCALAPPDATA%\CYRIVIA\tema.txt.
/// </summary>
public class ThemeService
{
    /// <summary>
    /// Full path of the preference file. It holds just the enum name, such as "Dark".
    /// </summary>
    private static readonly string TercihDosyasi = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYRIVIA", "tema.txt");

    /// <summary>Brush key → (light, dark) colour.</summary>
    private static readonly Dictionary<string, (string Light, string Dark)> Palet = new()
    {
        ["PrimaryBrush"] = ("#1565C0", "#64B5F6"),
        ["SuccessBrush"] = ("#2E7D32", "#81C784"),
        ["SuccessDarkBrush"] = ("#1B5E20", "#A5D6A7"),
        ["SuccessLightBrush"] = ("#E8F5E9", "#1E3A24"),
        ["DangerBrush"] = ("#C62828", "#EF9A9A"),
        ["DangerLightBrush"] = ("#FFEBEE", "#3E1F22"),
        ["WarningBrush"] = ("#EF6C00", "#FFB74D"),
        ["WarningLightBrush"] = ("#FFF3E0", "#3D2E1A"),
        ["InfoBrush"] = ("#0277BD", "#4FC3F7"),
        ["InfoLightBrush"] = ("#E1F5FE", "#1A3140"),
        ["PurpleLightBrush"] = ("#F3E5F5", "#33203A"),
        ["BackgroundBrush"] = ("#F5F7FA", "#1E1E24"),
        ["SurfaceBrush"] = ("#FFFFFF", "#2A2A32"),
        ["SidebarBrush"] = ("#1F2937", "#15151A"),
        ["SidebarTextBrush"] = ("#E5E7EB", "#D1D5DB"),
        ["BorderBrush"] = ("#D1D5DB", "#44444F"),
        ["BorderLightBrush"] = ("#F3F4F6", "#33333C"),
        ["TextPrimaryBrush"] = ("#111827", "#F3F4F6"),
        ["TextSecondaryBrush"] = ("#4B5563", "#C0C4CC"),
        ["TextMutedBrush"] = ("#9CA3AF", "#8A8F99"),
    };

    public ThemeType CurrentTheme { get; private set; } = ThemeType.Light;

    /// <summary>Applies the stored choice (light when none).</summary>
    public void Initialize()
    {
        // Light is the fallback when the file is missing, unreadable or holds text that does not
        // parse.
        var tema = ThemeType.Light;
        try
        {
            // The text is trimmed before parsing, so a trailing newline is harmless. Enum.TryParse
            // without ignoreCase is case-sensitive, so "dark" fails and leaves Light.
            if (File.Exists(TercihDosyasi) && Enum.TryParse(File.ReadAllText(TercihDosyasi).Trim(), out ThemeType kayitli))
                tema = kayitli;
        }
        catch { }
        // Applied outside the try, so a theme is always applied even if the file read throws.
        Uygula(tema);
    }

    public void SetTheme(ThemeType theme)
    {
        // Applied before saving, so a failed write only loses persistence and never the visible
        // change.
        Uygula(theme);
        try
        {
            // WriteAllText does not create missing folders, so the CYRIVIA folder is created
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(TercihDosyasi)!);
            File.WriteAllText(TercihDosyasi, theme.ToString());
        }
        catch { }
    }

    private void Uygula(ThemeType theme)
    {
        // Set before the resource check, so CurrentTheme reflects the request even when no WPF
        // application is running.
        CurrentTheme = theme;
        var kaynaklar = System.Windows.Application.Current?.Resources;
        // Application.Current is null outside a running WPF application. Then no brushes change.
        if (kaynaklar == null) return;
        foreach (var (anahtar, renk) in Palet)
        {
            // Each palette entry gets a new brush built from the light or dark hex string.
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme == ThemeType.Dark ? renk.Dark : renk.Light));
            // A frozen brush is immutable and can be shared across threads.
            brush.Freeze();
            // Replacing the dictionary entry updates elements bound with DynamicResource. Lookups
            // made with StaticResource keep the old brush.
            kaynaklar[anahtar] = brush;
        }
    }
}
