namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Satış ekranı için bir ürünün hedef birimde stok görünümü: müsait, rezerve ve net satılabilir
/// miktar, en yakın SKT, üretimde/planlanan miktarlar, gruptaki alternatif ürünler ve uyarılar.
/// </summary>
public class SatisStokDurumu
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public int BirimId { get; set; }
    public string BirimKodu { get; set; } = string.Empty;

    public decimal ToplamMusait { get; set; }
    public decimal Rezerve { get; set; }
    public decimal NetSatilabilir { get; set; }
    public int LotSayisi { get; set; }
    public int DepoSayisi { get; set; }
    public DateTime? EnYakinSKT { get; set; }
    public int? EnYakinSKTKalanGun { get; set; }

    public decimal UretimEmirlerinden { get; set; }
    public decimal PaketlemeEmirlerinden { get; set; }
    public decimal Uretimde { get; set; }
    public decimal Planlanan { get; set; }

    public List<AlternatifStokSatiri> Alternatifler { get; } = new();
    public List<string> Uyarilar { get; } = new();
}

/// <summary>Aynı ürün grubundaki başka bir ürünün net satılabilir stoku.</summary>
public class AlternatifStokSatiri
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal NetSatilabilir { get; set; }
    public string BirimKodu { get; set; } = string.Empty;
}
