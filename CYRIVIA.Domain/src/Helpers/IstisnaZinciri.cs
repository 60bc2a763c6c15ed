using System.Collections.Generic;

namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// İstisna zincirini (InnerException) okunur tek satır metne indirger; sarmalayıcı mesajların
/// altındaki gerçek sebebin kullanıcıya ulaşması için.
/// </summary>
public static class IstisnaZinciri
{
    /// <summary>
    /// Varsayılan derinlik. Daha derin zincirlerde çağıran derinlik parametresini açıkça yollar.
    /// </summary>
    public const int VarsayilanDerinlik = 4;

    /// <summary>
    /// `InnerException` zincirini düz metne indirger: `Message1 → Message2 → ...`.
    /// Boş ya da yinelenen mesajları atlar; en çok `derinlik` mesaj alınır. `null` için `string.Empty` döner.
    /// </summary>
    public static string Duzle(System.Exception? ex, int derinlik = VarsayilanDerinlik)
    {
        // A null exception gives an empty string, never null, so callers can concatenate directly.
        if (ex is null) return string.Empty;

        var parcalar = new List<string>();
        var gorulen = new HashSet<string>(System.StringComparer.Ordinal);
        var gecerli = ex;
        // The depth counts kept messages, not visited exceptions, so skipped empty or repeated
        // messages let the walk go deeper.
        while (gecerli is not null && parcalar.Count < derinlik)
        {
            var mesaj = gecerli.Message;
            if (!string.IsNullOrEmpty(mesaj))
            {
                var tam = mesaj.Trim();
                // Repeats are compared after trimming with ordinal case, so "Error" and "error"
                // both appear.
                if (tam.Length > 0 && gorulen.Add(tam)) parcalar.Add(tam);
            }

            gecerli = gecerli.InnerException;
        }

        // Example: outer "Save failed", inner "Save failed", innermost "FK violation" gives "Save
        // failed → FK violation".
        return string.Join(" → ", parcalar);
    }
}
