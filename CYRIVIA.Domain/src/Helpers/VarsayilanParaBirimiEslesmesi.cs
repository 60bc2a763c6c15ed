/*
 * Picks a candidate's id by matching its currency id against a target, using caller-supplied
 * selectors for currency and id.
 */
namespace CYRIVIA.Domain.Helpers;

// Tedarikçinin varsayılan para birimiyle eşleşen ilk adayı seçer;
// eşleşme yoksa ilk aday kullanılır.
public static class VarsayilanParaBirimiEslesmesi
{
    public static int? EslesenIlk<T>(
        IReadOnlyList<T>? adaylar,
        int? paraBirimiId,
        Func<T, int?> paraBirimiSec,
        Func<T, int> kimlikSec)
    {
        // Null or empty input gives null rather than a fallback id.
        if (adaylar is null || adaylar.Count == 0)
            return null;

        // A null target skips matching; the scan runs in list order, so the earliest match wins.
        if (paraBirimiId.HasValue)
        {
            var hedef = paraBirimiId.Value;
            for (var i = 0; i < adaylar.Count; i++)
            {
                if (paraBirimiSec(adaylar[i]) == hedef)
                    return kimlikSec(adaylar[i]);
            }
        }

        return kimlikSec(adaylar[0]);
    }
}
