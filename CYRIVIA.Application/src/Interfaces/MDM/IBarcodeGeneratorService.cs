using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Application.Interfaces.MDM;

/// <summary>
/// Barkod oluşturma servisi.
/// GS1 standartlarına uygun EAN-13 barkod üretimi.
/// </summary>
public interface IBarcodeGeneratorService
{
    // ═══════════════════════════════════════════════════════════════
    // BARKOD ÜRETİMİ
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Markaya göre yeni Perakende (POS) barkodu oluşturur
    /// </summary>
    Task<BarcodeGenerationResult> GenerateBarcodeAsync(
        int brandId,
        BarcodePurpose purpose = BarcodePurpose.Product,
        CancellationToken ct = default);

    /// <summary>
    /// Belirli bir barkod konfigürasyonu ile yeni barkod oluşturur.
    /// Depo / Tedarikçi / İç Kullanım için bu yöntem tercih edilmelidir.
    /// </summary>
    Task<BarcodeGenerationResult> GenerateBarcodeByConfigAsync(
        int configId,
        CancellationToken ct = default);

    /// <summary>
    /// Bir sonraki barkodu önizleme (sequence artırmadan)
    /// </summary>
    Task<BarcodeGenerationResult> PeekNextBarcodeAsync(
        int brandId,
        BarcodePurpose purpose = BarcodePurpose.Product,
        CancellationToken ct = default);

    // ═══════════════════════════════════════════════════════════════
    // EAN-13 UTILITİES
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// 12 haneli barkod için EAN-13 kontrol hanesi hesaplar
    /// </summary>
    int CalculateEan13CheckDigit(string barcode12);

    /// <summary>
    /// EAN-13 barkodunu doğrular
    /// </summary>
    bool ValidateEan13(string barcode);

    /// <summary>
    /// 13 haneli barkodu oluşturur
    /// </summary>
    BarcodeGenerationResult FormatAsEan13(
        string countryCode,
        string prefix,
        int sequence,
        int sequenceLength = 5);

    // ═══════════════════════════════════════════════════════════════
    // PREFIX CRUD
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Tüm prefixleri getirir
    /// </summary>
    Task<IEnumerable<BarcodePrefix>> GetAllPrefixesAsync(CancellationToken ct = default);

    /// <summary>
    /// ID'ye göre prefix getirir
    /// </summary>
    Task<BarcodePrefix?> GetPrefixByIdAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Prefix koduna göre getirir
    /// </summary>
    Task<BarcodePrefix?> GetPrefixByCodeAsync(string prefixCode, CancellationToken ct = default);

    /// <summary>
    /// Yeni prefix oluşturur
    /// </summary>
    Task<BarcodePrefix> CreatePrefixAsync(BarcodePrefix prefix, CancellationToken ct = default);

    /// <summary>
    /// Prefix günceller
    /// </summary>
    Task<BarcodePrefix> UpdatePrefixAsync(BarcodePrefix prefix, CancellationToken ct = default);

    /// <summary>
    /// Prefix siler (soft delete)
    /// </summary>
    Task<bool> DeletePrefixAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Mevcut hardcoded prefixleri DB'ye migrate eder
    /// </summary>
    Task<int> SeedDefaultPrefixesAsync(CancellationToken ct = default);

    // ═══════════════════════════════════════════════════════════════
    // CONFIG CRUD
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// Markaya ait tüm konfigürasyonları getirir
    /// </summary>
    Task<IEnumerable<BrandBarcodeConfig>> GetConfigsByBrandAsync(int brandId, CancellationToken ct = default);

    /// <summary>
    /// Prefix'e ait tüm konfigürasyonları getirir
    /// </summary>
    Task<IEnumerable<BrandBarcodeConfig>> GetConfigsByPrefixAsync(int prefixId, CancellationToken ct = default);

    /// <summary>
    /// Tüm konfigürasyonları getirir
    /// </summary>
    Task<IEnumerable<BrandBarcodeConfig>> GetAllConfigsAsync(CancellationToken ct = default);

    /// <summary>
    /// ID'ye göre konfigürasyon getirir
    /// </summary>
    Task<BrandBarcodeConfig?> GetConfigByIdAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Yeni konfigürasyon oluşturur
    /// </summary>
    Task<BrandBarcodeConfig> CreateConfigAsync(BrandBarcodeConfig config, CancellationToken ct = default);

    /// <summary>
    /// Konfigürasyon günceller
    /// </summary>
    Task<BrandBarcodeConfig> UpdateConfigAsync(BrandBarcodeConfig config, CancellationToken ct = default);

    /// <summary>
    /// Konfigürasyon siler (soft delete)
    /// </summary>
    Task<bool> DeleteConfigAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Belirli bir konfigürasyonu varsayılan yapar
    /// </summary>
    Task<bool> SetDefaultConfigAsync(int configId, CancellationToken ct = default);
}
