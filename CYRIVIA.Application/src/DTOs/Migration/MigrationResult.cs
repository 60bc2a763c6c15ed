namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// Migration işlem sonucu.
/// </summary>
public class MigrationResult
{
    /// <summary>
    /// Migration başarılı mı?
    /// </summary>
    public bool IsSuccess { get; set; }

    /// <summary>
    /// Migration edilen modül adı
    /// </summary>
    public string Module { get; set; } = string.Empty;

    /// <summary>
    /// Toplam okunan kayıt sayısı
    /// </summary>
    public int TotalRecords { get; set; }

    /// <summary>
    /// Başarıyla migration edilen kayıt sayısı
    /// </summary>
    public int SuccessCount { get; set; }

    /// <summary>
    /// Başarısız olan kayıt sayısı
    /// </summary>
    public int FailedCount { get; set; }

    /// <summary>
    /// Atlanan kayıt sayısı (zaten mevcut, vs.)
    /// </summary>
    public int SkippedCount { get; set; }

    /// <summary>
    /// İşlem süresi
    /// </summary>
    public DateTime StartTime { get; set; }
    /// <summary>
    /// Stays null until the run is finished; Duration reads zero until then.
    /// </summary>
    public DateTime? EndTime { get; set; }
    /// <summary>
    /// Example: start 10:00:00 and end 10:02:30 give 2 minutes 30 seconds.
    /// </summary>
    public TimeSpan Duration => EndTime.HasValue ? EndTime.Value - StartTime : TimeSpan.Zero;

    /// <summary>
    /// Hata mesajları
    /// </summary>
    public List<string> Errors { get; set; } = new();

    /// <summary>
    /// Uyarı mesajları
    /// </summary>
    public List<string> Warnings { get; set; } = new();

    /// <summary>
    /// Başarı sonucu oluşturur
    /// </summary>
    public static MigrationResult Success(string module, int total, int success, int failed = 0, int skipped = 0)
    {
        // StartTime and EndTime are left at their defaults here; the caller sets them.
        return new MigrationResult
        {
            IsSuccess = true,
            Module = module,
            TotalRecords = total,
            SuccessCount = success,
            FailedCount = failed,
            SkippedCount = skipped
        };
    }

    /// <summary>
    /// Hata sonucu oluşturur
    /// </summary>
    public static MigrationResult Failure(string module, string error)
    {
        // All counts stay zero, so a failure reports no records read.
        return new MigrationResult
        {
            IsSuccess = false,
            Module = module,
            Errors = new List<string> { error }
        };
    }
}
