/*
 * Scores how alike two company names are, from 0 to 1. Both names go through Normalize: Turkish
 * letters become ASCII, the text is lowercased, punctuation becomes spaces, and legal-form tokens
 * are removed. The score blends a character edit-distance ratio, weighted 0.55, with token-set
 * overlap, weighted 0.45. A 0.15 bonus is added when one normalized name contains the other, and
 * the total is capped at 1.
 */
namespace CYRIVIA.Shared.Extensions;

/// <summary>
/// Cari adı eşleştirme skoru. Türkçe karakterler ASCII'ye çevrilir, harf/rakam
/// dışı karakterler boşluğa dönüşür ve ünvan etiketleri (as, ltd, sti, san, tic ...)
/// karşılaştırmadan çıkarılır.</summary>
public static class NameSimilarity
{
    /// <summary>
    /// Entries are matched ordinally against tokens that are already lowercase ASCII.
    /// </summary>
    private static readonly HashSet<string> _stopTokens = new(StringComparer.Ordinal)
    {
        "as", "a.s", "anonim", "sirketi", "sti", "s.t.i",
        "ltd", "limited", "san", "sanayi", "tic", "ticaret", "ve",
        "kollektif", "komandit", "koop", "kooperatif", "mah", "no",
    };

    /// <summary>
    /// Example: "Mavi Tekstil San. ve Tic. Ltd. Şti." becomes "mavi tekstil". The ASCII mapping
    /// runs before lowercasing so the Turkish letters reduce to plain ones.
    /// </summary>
    public static string Normalize(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        var ascii = s.ToAscii().ToLowerInvariant();
        var sb = new System.Text.StringBuilder(ascii.Length);
        foreach (var c in ascii)
            sb.Append(char.IsLetterOrDigit(c) ? c : ' ');

        var tokens = sb.ToString()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(t => !_stopTokens.Contains(t));
        return string.Join(' ', tokens);
    }

    public static double Score(string? a, string? b)
    {
        var x = Normalize(a);
        var y = Normalize(b);
        // A name made only of stop tokens normalizes to empty and scores 0, even against itself.
        if (x.Length == 0 || y.Length == 0) return 0;
        if (x == y) return 1;

        // Levenshtein ratio + token jaccard combination
        var lev = LevenshteinRatio(x, y);
        var jac = TokenJaccard(x, y);

        // Substring bonus
        var sub = (x.Contains(y) || y.Contains(x)) ? 0.15 : 0;

        // Example: "mavi tekstil" vs "mavi". The edit distance is 8 over length 12, so the ratio
        // is 0.333. Jaccard is 1/2. Containment adds 0.15. The score is 0.55·0.333 + 0.45·0.5 +
        // 0.15 ≈ 0.558. The cap matters because the bonus can push near-matches past 1.
        return Math.Min(1.0, 0.55 * lev + 0.45 * jac + sub);
    }

    private static double LevenshteinRatio(string a, string b)
    {
        var dist = Levenshtein(a, b);
        var maxLen = Math.Max(a.Length, b.Length);
        return maxLen == 0 ? 1 : 1.0 - ((double)dist / maxLen);
    }

    private static double TokenJaccard(string a, string b)
    {
        // Sets ignore repeated tokens, so "a a b" and "a b" count as the same token set.
        var setA = new HashSet<string>(a.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        var setB = new HashSet<string>(b.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (setA.Count == 0 || setB.Count == 0) return 0;
        // The intersection is counted from setA; union size follows from inclusion–exclusion.
        var inter = setA.Count(setB.Contains);
        var union = setA.Count + setB.Count - inter;
        return union == 0 ? 0 : (double)inter / union;
    }

    /// <summary>
    /// Classic edit distance using two rows of length b+1 instead of a full matrix.
    /// </summary>
    private static int Levenshtein(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var curr = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            curr[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Takes the cheapest of insertion (left), deletion (above) and substitution or
                // match (diagonal).
                curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, curr) = (curr, prev);
        }
        // After the final swap, the last computed row sits in prev.
        return prev[b.Length];
    }
}
