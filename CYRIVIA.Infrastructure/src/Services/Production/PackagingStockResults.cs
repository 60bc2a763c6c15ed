using CYRIVIA.Application.Interfaces.Production;

namespace CYRIVIA.Infrastructure.Services.Production;

/// <summary>
/// Ambalaj malzemesi düşümünün sonucu: satır (Id) bazında ambalaj maliyeti, yazılan stok hareketi
/// sayısı, toplam maliyet ve düşüm yapılan (veya uyarılı tüketilen) kimlikler.
/// </summary>
public sealed record AmbalajSonucu(
    Dictionary<int, decimal> SatirMaliyetleri,
    int HareketSayisi,
    decimal ToplamMaliyet,
    HashSet<int> Kimlikler);

/// <summary>Paketleme kaynak tüketimi: tüketim satırları, tüketilen toplam miktar ve maliyet.</summary>
public sealed record KaynakTuketimSonucu(
    List<PackagingConsumptionDto> Satirlar,
    decimal Miktar,
    decimal ToplamMaliyet);
