namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// Migration işlem seçenekleri.
/// </summary>
public class MigrationOptions
{
    /// <summary>
    /// Var olan kayıtları güncelle (default: false)
    /// </summary>
    public bool UpdateExisting { get; set; }

    /// <summary>
    /// Hatayla karşılaşınca devam et (default: true)
    /// </summary>
    public bool SkipErrors { get; set; } = true;

    /// <summary>
    /// Batch boyutu (default: 100)
    /// </summary>
    public int BatchSize { get; set; } = 100;

    /// <summary>
    /// Sadece aktif kayıtları al (default: true)
    /// </summary>
    public bool OnlyActive { get; set; } = true;

    /// <summary>
    /// Tarih aralığı filtresi - Başlangıç tarihi
    /// </summary>
    public DateTime? DateRangeStart { get; set; }

    /// <summary>
    /// Tarih aralığı filtresi - Bitiş tarihi
    /// </summary>
    public DateTime? DateRangeEnd { get; set; }

    /// <summary>
    /// TEST AMAÇLI: Cari testlerinde kullanılan, virgülle ayrılmış anahtarlardan oluşan filtre.
    /// </summary>
    public string? TestCustomerFilter { get; set; }

    /// <summary>
    /// Test filtresi tanımlı mı?
    /// </summary>
    public bool HasTestFilter => !string.IsNullOrWhiteSpace(TestCustomerFilter);

    /// <summary>
    /// Virgülle ayrılmış anahtarları ayıklar (trim edilmiş, boş olmayan).
    /// Filtre kapalıysa boş döner.
    /// </summary>
    public IEnumerable<string> GetTestFilterTerms() =>
        TestCustomerFilter?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            ?? Enumerable.Empty<string>();

    /// <summary>
    /// VALRETOR'dan gelmeyen currency için CurrencyId (UI'dan gelir).
    /// </summary>
    public int DefaultCurrencyId { get; set; } = 1;  // TRY

    /// <summary>
    /// VALRETOR'dan gelmeyen unit için UnitId (UI'dan gelir)
    /// </summary>
    public int DefaultUnitId { get; set; } = 1;  // Adet / Default

    /// <summary>
    /// Mapping fallback CategoryId (UI'dan gelir, production modunda UI'dan alınır)
    /// </summary>
    public int DefaultCategoryId { get; set; } = 1;  // Default Category

    /// <summary>
    /// Mapping fallback BrandId (UI'dan gelir)
    /// </summary>
    public int DefaultBrandId { get; set; } = 1;  // Default Brand

    /// <summary>
    /// Adres ili artık tahmin edilmez, çözülemeyen il NULL kalır.
    /// Okunmuyor; yalnızca eski çağrıları derlemek için duruyor.
    /// </summary>
    [Obsolete("Adres ili artık tahmin edilmez; çözülemeyen il NULL kalır. Bu ayar okunmuyor.")]
    public int DefaultCityId { get; set; } = 34;

    /// <summary>
    /// Kendi genel fallback'imiz — VALRETOR'da ülke kolonu boşsa atanan TÜRKİYE (kullanım verisi)
    /// </summary>
    public int DefaultCountryId { get; set; } = 1;  // Türkiye

    /// <summary>
    /// Mapping fallback WarehouseId (domain'de varsayılan ambar, production'da UI'dan)
    /// </summary>
    public int DefaultWarehouseId { get; set; } = 1;  // Default / NULL ambar
}
