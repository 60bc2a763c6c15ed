/*
 * Immutable candidate-product row whose BirimUygun flag picks both the Ipucu hint text and the
 * Saydamlik value.
 */
namespace CYRIVIA.Desktop.ViewModels.Production;

public sealed record OtomatikAdayRow(int Id, string ProductCode, string ProductName, bool BirimUygun)
{
    public string Ipucu => BirimUygun
        ? "Ürün kartındaki «yerine kullanılabilir ürünler» listesinden otomatik gelir — reçeteye kayıt gerekmez"
        : "Bu ürün için reçete satırının birimine dönüşüm TANIMLI DEĞİL — üretim tamamlamada aday listesinde çıkmaz. Ana Veri → Birim Dönüşümleri'nden tanımlayın.";

    /// <summary>
    /// A false BirimUygun gives 0.45 instead of 1.0, so a bound view can dim those rows rather than
    /// hide them.
    /// </summary>
    public double Saydamlik => BirimUygun ? 1.0 : 0.45;
}
