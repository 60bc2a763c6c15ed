using System.Globalization;
using System.Windows;
using System.Windows.Media;
using App = System.Windows.Application;
using Color = System.Windows.Media.Color;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Sabit yazılmış renkleri aktif temaya göre uyarlar: tema kaynaklarından renk çözer,
/// koyu temada renkleri HSL üzerinden aydınlatır.
/// </summary>
public static class ThemeColorHelper
{
    /// <summary>Zemin parlaklığı (WCAG relatif luminance 0..1) bu eşiğin altındaysa "koyu tema".</summary>
    private const double KoyuTemaEsigi = 0.4;

    /// <summary>Koyu temada açıklığa eklenecek oran: l + (1 − l) × oran.</summary>
    private const double AydinlatmaOrani = 0.45;

    /// <summary>Aydınlatma sırasında doygunluğa uygulanan %10 telafi çarpanı.</summary>
    private const double DoygunlukTelafisi = 1.1;

    /// <summary>
    /// Aktif temadaki anahtarın rengini #AARRGGBB olarak döner; anahtar boşsa veya çözülemiyorsa fallback.
    /// </summary>
    public static string ResolveHex(string? resourceKey, string fallbackHex)
    {
        SolidColorBrush? brush = ResolveBrush(resourceKey);
        return brush is not null
            ? brush.Color.ToString(CultureInfo.InvariantCulture)
            : fallbackHex;
    }

    /// <summary>
    /// Aktif temadan anahtarla SolidColorBrush çözer; anahtar boşsa, uygulama yoksa,
    /// UI iş parçacığında değilse veya çözümleme hata verirse null.
    /// </summary>
    public static SolidColorBrush? ResolveBrush(string? resourceKey)
    {
        if (string.IsNullOrWhiteSpace(resourceKey)) return null;
        try
        {
            App? app = App.Current as App;
            if (app is null) return null;
            // TryFindResource must run on the UI thread. Calls from other threads get null, so
            // callers fall back instead of throwing.
            if (app.Dispatcher is null || !app.Dispatcher.CheckAccess()) return null;
            return app.TryFindResource(resourceKey) as SolidColorBrush;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Aktif temadaki zemin parlaklığı. Zemin kaynağı çözülemezse parlak varsayılır (light).</summary>
    public static bool KoyuTemaMi()
    {
        SolidColorBrush? zemin = ResolveBrush("BackgroundBrush");
        // With no background brush, the theme counts as light and colours pass through unchanged.
        if (zemin is null) return false;
        Color c = zemin.Color;
        // Mid grey #808080 has luminance ≈ 0.216, which is below 0.4, so it counts as dark.
        return Luminance(c.R, c.G, c.B) < KoyuTemaEsigi;
    }

    /// <summary>
    /// Koyu temada okunabilirlik için rengi aydınlatır: HSL'de l_new = l + (1−l)×oran,
    /// s ise min(1, s×1.1). Açık temada veya çözülemeyen değerde renk olduğu gibi döner.
    /// </summary>
    public static string AydinlatKoyuTemada(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return hex!;
        try
        {
            // Parsing comes before the theme check, so named or malformed colours are returned
            // untouched in either theme.
            if (!TryParseHex(hex, out byte a, out byte r, out byte g, out byte b, out bool alfaVar)) return hex;
            if (!KoyuTemaMi()) return hex;

            RgbToHsl(r, g, b, out double h, out double s, out double l);
            // Lightness moves 45% of the way to white. For example, l = 0.2 gives 0.2 + 0.8 × 0.45
            // = 0.56, and l = 1 stays 1.
            double lYeni = l + (1.0 - l) * AydinlatmaOrani;
            double sYeni = Math.Min(1.0, s * DoygunlukTelafisi);
            HslToRgb(h, sYeni, lYeni, out byte r2, out byte g2, out byte b2);
            // Output keeps alpha only if the input had eight digits. A #RGB input comes back in
            // six-digit form.
            return alfaVar ? $"#{a:X2}{r2:X2}{g2:X2}{b2:X2}" : $"#{r2:X2}{g2:X2}{b2:X2}";
        }
        catch
        {
            return hex;
        }
    }

    /// <summary>
    /// WCAG relative luminance: each sRGB channel is linearised, then weighted. The weights sum to
    /// 1, so black is 0 and white is 1.
    /// </summary>
    private static double Luminance(byte r, byte g, byte b)
    {
        static double Kanal(byte v)
        {
            double c = v / 255.0;
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Kanal(r) + 0.7152 * Kanal(g) + 0.0722 * Kanal(b);
    }

    /// <summary>
    /// Sadece #RGB / #RRGGBB / #AARRGGBB biçimleri kabul edilir; diğerleri (ör. adlandırılmış
    /// renkler) false döner.
    /// </summary>
    private static bool TryParseHex(string hex, out byte a, out byte r, out byte g, out byte b, out bool alfaVar)
    {
        static byte Bayt(string t) => byte.Parse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        a = 255; r = g = b = 0; alfaVar = false;
        string s = hex.Trim();
        if (s.StartsWith('#')) s = s[1..];
        // Characters are checked up front so the byte.Parse calls below cannot fail. A bare "#"
        // leaves length 0 and falls to false.
        foreach (char c in s)
        {
            bool uygun = c is (>= '0' and <= '9') or (>= 'a' and <= 'f') or (>= 'A' and <= 'F');
            if (!uygun) return false;
        }
        switch (s.Length)
        {
            case 3: // #RGB -> #RRGGBB (her hane ikilenir)
                // For example, #abc becomes aa, bb, cc.
                r = Bayt(new string(s[0], 2)); g = Bayt(new string(s[1], 2)); b = Bayt(new string(s[2], 2));
                return true;
            case 6:
                r = Bayt(s[..2]); g = Bayt(s[2..4]); b = Bayt(s[4..6]);
                return true;
            case 8: // #AARRGGBB — alfa başta
                alfaVar = true; a = Bayt(s[..2]); r = Bayt(s[2..4]); g = Bayt(s[4..6]); b = Bayt(s[6..8]);
                return true;
            default:
                return false;
        }
    }

    /// <summary>RGB (0..255) → HSL (h, s, l 0..1).</summary>
    private static void RgbToHsl(byte r, byte g, byte b, out double h, out double s, out double l)
    {
        double rr = r / 255.0, gg = g / 255.0, bb = b / 255.0;
        double max = Math.Max(rr, Math.Max(gg, bb)), min = Math.Min(rr, Math.Min(gg, bb));
        double farkV = max - min;
        l = (max + min) / 2.0;
        // Greys have no hue: both hue and saturation become 0.
        if (farkV <= 1e-5) { h = 0.0; s = 0.0; return; }
        s = l > 0.5 ? farkV / (2.0 - max - min) : farkV / (max + min);
        // Adding 6 keeps the hue non-negative when red is the maximum and green is below blue.
        if (max == rr) h = (gg - bb) / farkV + (gg < bb ? 6.0 : 0.0);
        else if (max == gg) h = (bb - rr) / farkV + 2.0;
        else h = (rr - gg) / farkV + 4.0;
        // Scales the 0..6 sextant value to the 0..1 range.
        h /= 6.0;
    }

    /// <summary>HSL (h, s, l 0..1) → RGB (0..255).</summary>
    private static void HslToRgb(double h, double s, double l, out byte r, out byte g, out byte b)
    {
        static byte Kanal(double pp, double qq, double t)
        {
            // h ± 1/3 can leave 0..1, so t is wrapped back in before the piecewise lookup.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            double f = t < 1.0 / 6 ? pp + (qq - pp) * 6 * t
                : t < 1.0 / 2 ? qq
                : t < 2.0 / 3 ? pp + (qq - pp) * (2.0 / 3 - t) * 6
                : pp;
            return (byte)Math.Round(Math.Clamp(f, 0.0, 1.0) * 255.0);
        }
        // With zero saturation, all three channels equal the lightness.
        if (s <= 1e-5) { byte v = (byte)Math.Round(Math.Clamp(l, 0.0, 1.0) * 255.0); r = g = b = v; return; }
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        double p = 2 * l - q;
        r = Kanal(p, q, h + 1.0 / 3);
        g = Kanal(p, q, h);
        b = Kanal(p, q, h - 1.0 / 3);
    }
}
