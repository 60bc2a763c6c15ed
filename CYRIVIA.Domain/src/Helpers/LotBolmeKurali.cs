namespace CYRIVIA.Domain.Helpers;

/// <summary>
/// Lot bölme kuralının SAF kararı: tahsis miktarı, bölünme kararı, pay dağılımı ve koli adedi.
/// </summary>
public static class LotBolmeKurali
{
    /// <summary>
    /// Kalemin tahsis ettiği miktar: önce `quantityToAllocate`, yoksa `allocatedQuantity`, ikisi de yoksa 0.
    /// </summary>
    public static decimal TahsisMiktari(decimal quantityToAllocate, decimal allocatedQuantity)
    {
        // Zero or negative values count as absent, so a negative request falls through to the
        // allocated amount.
        if (quantityToAllocate > 0) return quantityToAllocate;
        if (allocatedQuantity > 0) return allocatedQuantity;
        return 0m;
    }

    /// <summary>
    /// Tahsis sayısı mevcut satır sayısını aşıyorsa ve tüm paylar pozitifse bölünmelidir.
    /// </summary>
    public static bool BolunmeliMi(int mevcutSatirSayisi, System.Collections.Generic.IReadOnlyList<decimal> tahsisMiktarlari)
    {
        if (tahsisMiktarlari is null || tahsisMiktarlari.Count == 0) return false;
        // Splitting only happens when there are more allocations than existing rows; equal counts
        // reuse the rows.
        if (tahsisMiktarlari.Count <= mevcutSatirSayisi) return false;

        // Sıfır/negatif pay varsa bölme yok.
        for (var pay = 0; pay < tahsisMiktarlari.Count; pay++)
            if (tahsisMiktarlari[pay] <= 0) return false;

        return true;
    }

    /// <summary>
    /// Payları döner; son pay korunacak toplamdan kalanı alır, böylece payların toplamı `korunacakToplam`'a eşittir.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<decimal> Paylar(System.Collections.Generic.IReadOnlyList<decimal> tahsisMiktarlari, decimal korunacakToplam)
    {
        // An empty list returns an empty array and the total is not represented.
        var paylar = new decimal[tahsisMiktarlari.Count];
        decimal kumulatif = 0m;

        for (var pay = 0; pay < tahsisMiktarlari.Count; pay++)
        {
            // The last share absorbs any difference so the total is preserved exactly; example:
            // allocations 3, 4, 5 with total 10 give 3, 4, 3. It can go zero or negative if the
            // earlier shares exceed the total.
            paylar[pay] = pay == tahsisMiktarlari.Count - 1
                ? korunacakToplam - kumulatif
                : tahsisMiktarlari[pay];
            kumulatif += paylar[pay];
        }

        return paylar;
    }

    /// <summary>
    /// Payın koli başına birime bölünmesiyle tam koli adedi; koli başına birim yoksa ya da pozitif değilse `null`.
    /// </summary>
    public static decimal? KoliAdedi(decimal pay, int? birimPerKoli)
        => birimPerKoli is > 0 ? System.Math.Floor(pay / birimPerKoli.Value) : null;
}
