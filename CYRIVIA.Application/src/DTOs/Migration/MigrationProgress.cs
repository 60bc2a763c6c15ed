namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// Migration ilerleme durumu (UI'da gösterim için).
/// </summary>
public class MigrationProgress
{
    /// <summary>
    /// Modül adı (Products, Currencies, vb.)
    /// </summary>
    public string Module { get; set; } = string.Empty;

    /// <summary>
    /// Toplam kayıt sayısı
    /// </summary>
    public int TotalRecords { get; set; }

    /// <summary>
    /// İşlenen kayıt sayısı
    /// </summary>
    public int ProcessedRecords { get; set; }

    /// <summary>
    /// Adım bazlı ilerleme yüzdesi (kayıt sayısı olmayan işlemlerde doğrudan verilir)
    /// </summary>
    public int? ProgressPercentage { get; set; }

    /// <summary>
    /// İlerleme yüzdesi
    /// </summary>
    public int PercentComplete => ProgressPercentage ?? (TotalRecords > 0
        ? ProcessedRecords * 100 / TotalRecords
        : 0);

    /// <summary>
    /// Şu anki işlem açıklaması
    /// </summary>
    public string CurrentOperation { get; set; } = string.Empty;

    /// <summary>
    /// Şu anki kayıt (detaylı durum için)
    /// </summary>
    public string? CurrentItem { get; set; }
}
