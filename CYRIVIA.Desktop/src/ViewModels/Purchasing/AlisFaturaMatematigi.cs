namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Line math of a purchase invoice: gross = quantity × unit price, discount = gross × discount %,
/// net = gross − discount, VAT = net × VAT rate; each rounded to 2 decimals.
/// </summary>
public static class AlisFaturaMatematigi
{
    public readonly record struct SatirSonucu(decimal Brut, decimal Iskonto, decimal Net, decimal Kdv);

    public static SatirSonucu Satir(decimal miktar, decimal birimFiyat, decimal iskontoYuzde, decimal kdvOrani)
    {
        var brut = Math.Round(miktar * birimFiyat, 2);
        var iskonto = Math.Round(brut * iskontoYuzde / 100m, 2);
        var net = brut - iskonto;
        return new(brut, iskonto, net, Math.Round(net * kdvOrani / 100m, 2));
    }
}
