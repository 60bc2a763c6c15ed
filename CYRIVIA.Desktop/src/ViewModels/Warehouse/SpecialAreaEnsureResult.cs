/*
 * Counts what an ensure run did and renders those counts as a short Turkish summary sentence.
 */
namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// "Açılışları düzelt" işleminin sonucu.
/// </summary>
internal readonly record struct SpecialAreaEnsureResult(
    int Added, int Revived, int Fixed, int Untouched)
{
    /// <summary>
    /// Untouched is excluded, so Toplam counts only areas that actually changed.
    /// </summary>
    public int Toplam => Added + Revived + Fixed;

    public string Ozet(string birim)
    {
        var parcalar = new List<string>();
        if (Added > 0) parcalar.Add($"{Added} {birim} açıldı");
        if (Revived > 0) parcalar.Add($"{Revived} pasiften geri alındı");
        if (Fixed > 0) parcalar.Add($"{Fixed} tip/bölge düzeltildi");
        if (Untouched > 0) parcalar.Add($"{Untouched} zaten açıktı");
        // Only nonzero counts appear, in fixed order. For example, Added=2, Untouched=1 and birim
        // "alan" give "2 alan açıldı, 1 zaten açıktı."; all zeros give the no-change message.
        return parcalar.Count == 0 ? "Değişiklik gerekmedi." : string.Join(", ", parcalar) + ".";
    }
}
