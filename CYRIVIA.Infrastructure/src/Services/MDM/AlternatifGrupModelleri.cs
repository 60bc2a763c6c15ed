namespace CYRIVIA.Infrastructure.Services.MDM;

/// <summary>Alternatif grubunun bir üyesi. AnaUrun: grubun ana ürünü (MasterProductId boş).</summary>
public sealed record GrupUyesi(int ProductId, string ProductCode, string ProductName, int BaseUnitId, bool Aktif, bool AnaUrun);

/// <summary>
/// Reçete satırı için aday ürün. IsPrimary: satırın kendi bileşeni; Acik: reçetede tanımlı
/// alternatif; OverrideQuantity: tanımlı alternatifin satır biriminde miktarı (yoksa satır miktarı).
/// </summary>
public sealed record AdayUrun(int ProductId, string ProductCode, string ProductName, int UnitId, bool IsPrimary, bool Acik, decimal? OverrideQuantity);

/// <summary>Grup üyesinin depo/birim bazında satılabilir (mevcut − rezerve) stoğu.</summary>
public sealed record GrupStokSatiri(int ProductId, string ProductCode, string ProductName, decimal Miktar, string UnitCode, int WarehouseId);
