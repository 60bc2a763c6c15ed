using System;
using System.Text;

namespace CYRIVIA.Shared.Helpers;

/// <summary>
/// Türkçe harf normalleştirme — aramada i ↔ İ ↔ I ↔ ı ve diğer Türkçe harfler
/// aynı sayılır.
/// </summary>
public static partial class TurkishSearch
{
    /// <summary>LIKE ile kullanılacak escape karakteri — bkz. <see cref="LikePattern"/>.</summary>
    public const string LikeEscape = "\\";

    /// <summary>
    /// Bu uzunluktan itibaren <see cref="LikePattern"/> Türkçe harfleri karakter
    /// kümeleriyle jokerler.
    /// </summary>
    private const int JokerEsigi = 6;

    /// <summary>Aramalarda kullanılan collation adı.</summary>
    public static string DbCollation() => "tr_ci_ai";

    // ══════════════════════════════════════════════════════════════════
    // .NET (C#) TARAFI NORMALİZASYONU
    // ══════════════════════════════════════════════════════════════════

    /// <summary>
    /// Türkçe-locale karakter normalleştirme (lower + Türkçe-folding), her karakter
    /// <see cref="Fold"/>'dan geçer.
    /// Input null veya <c>""</c> kabul eder, boş string döner (null-safe).
    /// </summary>
    public static string Normalize(string? input)
    {
        // Null and empty both become "", so callers never receive null.
        if (string.IsNullOrEmpty(input)) return string.Empty;

        // Fold maps each char to exactly one char, so the output always has the input's length.
        var sb = new StringBuilder(input.Length);
        foreach (var ch in input)
            sb.Append(Fold(ch));
        return sb.ToString();
    }

    /// <summary>
    /// <b>Folding haritası:</b> <c>I, i, İ, ı, Î, î → i</c>, <c>Ş, ş → s</c>,
    /// <c>Ç, ç → c</c>, <c>Ğ, ğ → g</c>, <c>Ö, ö → o</c>, <c>Ü, ü, Û, û → u</c>,
    /// <c>Â, â → a</c>. Diğer karakterler <see cref="char.ToLowerInvariant(char)"/> ile küçültülür.
    /// </summary>
    public static char Fold(char c) => c switch
    {
        'I' or 'i' or 'Î' or 'î' or 'İ' or 'ı' => 'i',
        'Ş' or 'ş'                             => 's',
        'Ç' or 'ç'                             => 'c',
        'Ğ' or 'ğ'                             => 'g',
        'Ö' or 'ö'                             => 'o',
        'Û' or 'Ü' or 'û' or 'ü'               => 'u',
        'Â' or 'â'                             => 'a',
        _                                      => char.ToLowerInvariant(c),
    };

    /// <summary>
    /// Case-insensitive substring match — iki taraf da <see cref="Normalize"/>'dan geçer.
    /// <c>'i' ↔ 'I' ↔ 'İ'</c> Türkçe-folding kuralına göre aynı karakter sayılır.
    /// </summary>
    public static bool Contains(string? source, string? search)
    {
        // The empty search is checked first, so it matches everything, even a null source.
        if (string.IsNullOrEmpty(search)) return true;
        if (string.IsNullOrEmpty(source)) return false;
        // Both sides are already folded, so an ordinal compare gives the same result under any
        // current culture.
        return Normalize(source).Contains(Normalize(search), StringComparison.Ordinal);
    }

    /// <summary>
    /// Substring match — yalnız <paramref name="source"/> normalize edilir,
    /// <paramref name="normalizedSearch"/> önceden normalize edilmiş kabul edilir.
    /// </summary>
    public static bool NormalizedContains(string? source, string? normalizedSearch)
    {
        // The argument must already come from Normalize. A raw "İ" here never matches, because the
        // source side has become 'i'.
        if (string.IsNullOrEmpty(normalizedSearch)) return true;
        if (string.IsNullOrEmpty(source)) return false;
        return Normalize(source).Contains(normalizedSearch, StringComparison.Ordinal);
    }

    /// <summary>
    /// Case-insensitive prefix match — iki taraf da <see cref="Normalize"/>'dan geçer.
    /// <c>'İ' ↔ 'i' ↔ 'I'</c> Türkçe-folding kuralına göre aynı karakter sayılır.
    /// </summary>
    public static bool StartsWith(string? source, string? prefix)
    {
        // Same order as Contains: an empty prefix matches even a null source.
        if (string.IsNullOrEmpty(prefix)) return true;
        if (string.IsNullOrEmpty(source)) return false;
        return Normalize(source).StartsWith(Normalize(prefix), StringComparison.Ordinal);
    }

    /// <summary>
    /// Prefix match — yalnız <paramref name="source"/> normalize edilir,
    /// <paramref name="normalizedPrefix"/> önceden normalize edilmiş kabul edilir.
    /// </summary>
    public static bool NormalizedStartsWith(string? source, string? normalizedPrefix)
    {
        if (string.IsNullOrEmpty(normalizedPrefix)) return true;
        if (string.IsNullOrEmpty(source)) return false;
        return Normalize(source).StartsWith(normalizedPrefix, StringComparison.Ordinal);
    }

    /// <summary>
    /// Türkçe kurallı büyük harf: <c>i → İ</c>, <c>ı → I</c>, <c>ş, ç, ğ, ö, ü</c>
    /// büyük karşılıklarına; diğerleri <see cref="char.ToUpperInvariant(char)"/>.
    /// </summary>
    public static char ToUpper(char c) => c switch
    {
        'i' or 'İ' => 'İ',
        'I' or 'ı' => 'I',
        'ş'        => 'Ş',
        'ç'        => 'Ç',
        'ğ'        => 'Ğ',
        'ö'        => 'Ö',
        'ü'        => 'Ü',
        _          => char.ToUpperInvariant(c),
    };

    /// <summary>
    /// Banka LIKE substring deseni (EF
    /// <c>.Where(x =&gt; EF.Functions.Like(x.Ad, pattern, TurkishSearch.LikeEscape))</c>).
    /// <b>Wildcard escape:</b> <c>\</c> → <c>\\</c>, <c>%</c> → <c>\%</c>, <c>_</c> → <c>\_</c>.
    /// <see cref="JokerEsigi"/> ve üstü uzunlukta Türkçe harfler jokerlenir. Boş terimde <c>%</c>.
    /// </summary>
    public static string LikePattern(string? term)
    {
        // Null and whitespace-only terms both give "%", which matches every row.
        var t = (term ?? string.Empty).Trim();
        if (t.Length == 0) return "%";
        // The backslash must be doubled first, or the backslashes added for % and _ would be
        // doubled again. Example: "a_b" becomes "a\_b", giving the pattern "%a\_b%".
        var escaped = t.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        // The threshold compares the unescaped length. "ab%de" (5 characters) stays below 6
        // although its escaped form has 6.
        var pattern = t.Length >= JokerEsigi ? TurkceHarfleriJokerYap(escaped) : escaped;
        return "%" + pattern + "%";
    }

    /// <summary>
    /// Türkçe katlamada eşdeğer sayılan harfleri (<see cref="Fold"/>) LIKE karakter kümesine
    /// çevirir: <c>ş → [sSşŞ]</c>. Diğer karakterler olduğu gibi kalır.
    /// </summary>
    private static string TurkceHarfleriJokerYap(string pattern)
    {
        var sb = new StringBuilder(pattern.Length * 4);
        foreach (var ch in pattern)
        {
            var kume = Fold(ch) switch
            {
                'i' => "[iIİıîÎ]",
                's' => "[sSşŞ]",
                'c' => "[cCçÇ]",
                'g' => "[gGğĞ]",
                'o' => "[oOöÖ]",
                'u' => "[uUüÜûÛ]",
                'a' => "[aAâÂ]",
                _   => null,
            };
            if (kume is null) sb.Append(ch); else sb.Append(kume);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Yalnız LIKE joker kaçışı (<c>\</c>, <c>%</c>, <c>_</c>); baş/son % eklenmez.
    /// </summary>
    public static string EscapeLike(string? term)
        => (term ?? string.Empty).Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
