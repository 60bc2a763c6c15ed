using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// Barkod tahsis isteği.
/// </summary>
public sealed record BarcodeAllocationRequest(
    int? ConfigId,
    int? BrandId,
    BarcodePurpose Purpose = BarcodePurpose.Product,
    BarcodeTahsisNiyeti Niyet = BarcodeTahsisNiyeti.Rezerve,
    int? ProductId = null,
    int? PackageDefinitionId = null,
    PackagingLevel? Seviye = null,
    string? CesitNo = null,
    int? KullaniciId = null,
    string? Kaynak = "Desktop",
    TimeSpan? RezervasyonSuresi = null);

/// <summary>Hedefi tamamlayan yardımcı (en az birinin dolu olması beklenir).</summary>
public sealed record BarcodeHedef(
    int? ProductId = null,
    int? PackageDefinitionId = null,
    int? ProductBarcodeId = null);

/// <summary>
/// Outcome of a single barcode allocation. Build it through Ok or Hata so that Basarili matches
/// which fields are filled.
/// </summary>
public sealed class BarcodeAllocationResult
{
    public bool Basarili { get; init; }
    public string? Barkod { get; init; }
    public int? AllocationId { get; init; }
    public int? Sira { get; init; }
    public short? IndicatorDigit { get; init; }
    /// <summary>
    /// Defaults to EAN13 even on failed results, so don't read it unless Basarili is true.
    /// </summary>
    public BarcodeType BarkodTuru { get; init; } = BarcodeType.EAN13;
    public bool SiraliyaDusuldu { get; init; }
    public int AtlananSlot { get; init; }
    public string? HataKodu { get; init; }
    public string? HataMesaji { get; init; }

    /// <summary>
    /// Success always carries the barcode, allocation id and sequence. The fallback flag and
    /// skipped-slot count default to false and 0 when no slots were passed over.
    /// </summary>
    public static BarcodeAllocationResult Ok(string barkod, int allocationId, int sira,
        short? indicator, BarcodeType tur, bool siraliyaDusuldu = false, int atlanan = 0)
        => new()
        {
            Basarili = true,
            Barkod = barkod,
            AllocationId = allocationId,
            Sira = sira,
            IndicatorDigit = indicator,
            BarkodTuru = tur,
            SiraliyaDusuldu = siraliyaDusuldu,
            AtlananSlot = atlanan
        };

    /// <summary>
    /// Failure leaves the barcode, allocation id and sequence null and BarkodTuru at its Bulk
    /// default, so read HataKodu whenever Basarili is false.
    /// </summary>
    public static BarcodeAllocationResult Hata(string kod, string mesaj)
        => new() { Basarili = false, HataKodu = kod, HataMesaji = mesaj };
}

/// <summary>
/// GS1 barkod tahsisi: numara aralığından sıradaki barkodu ayırır, hedefe bağlar, bırakır,
/// emekliye ayırır; sahiplik sorgusu, hizalama ve kapasite raporu.
/// </summary>
public interface IBarcodeAllocationService
{
    Task<BarcodeAllocationResult> AllocateAsync(BarcodeAllocationRequest istek, CancellationToken ct = default);
    Task<BarcodeAllocationResult> DeriveItf14Async(int parentAllocationId, int? indicatorDigit, PackagingLevel seviye, CancellationToken ct = default);
    Task<IReadOnlyList<short>> KullanilanIndicatorlarAsync(string gtin13, CancellationToken ct = default);
    Task<BarcodePreview> PeekAsync(int configId, CancellationToken ct = default);
    Task<BarcodeIslemSonucu> CommitAsync(int allocationId, BarcodeHedef hedef, CancellationToken ct = default);
    Task<BarcodeIslemSonucu> ReleaseAsync(int allocationId, string gerekce, CancellationToken ct = default);
    Task<BarcodeIslemSonucu> RetireAsync(string barkod, string gerekce, CancellationToken ct = default);
    Task<BarcodeSahiplik?> LookupAsync(string barkod, CancellationToken ct = default);
    Task<bool> IsTakenAsync(string barkod, CancellationToken ct = default);
    Task<BarcodeHizalamaRaporu> RealignAsync(BarcodeHizalamaIstegi istek, CancellationToken ct = default);
    Task<IReadOnlyList<BarcodeKapasiteSatiri>> CapacityAsync(CancellationToken ct = default);
}

/// <summary>
/// Tahsis niyeti: Rezerve = süreli ayırma (sonra Commit), Ata = hemen hedefe bağlı,
/// Uret = yeni barkod üretimi, LegacyPrefix = eski önek düzeniyle tahsis.
/// </summary>
public enum BarcodeTahsisNiyeti
{
    Rezerve,
    Ata,
    Uret,
    LegacyPrefix
}
