using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// Muayene Emri Durumu
/// </summary>
public enum InspectionOrderStatus
{
    /// <summary>
    /// Starts at 1, so 0 is not a defined inspection status.
    /// </summary>
    [Description("Taslak")]
    Draft = 1,
    [Description("Serbest Bırakıldı")]
    Released = 2,
    /// <summary>Kalite kapısının açtığı, muayeneyi bekleyen emir; Released ile aynı değer.</summary>
    Planned = Released,
    [Description("Devam Ediyor")]
    InProgress = 3,
    [Description("Tamamlandı")]
    Completed = 4,
    [Description("İptal Edildi")]
    Cancelled = 5
}

/// <summary>
/// Muayene Türü
/// </summary>
public enum InspectionOrderType
{
    /// <summary>
    /// Customer and Audit are inspections started outside the production flow.
    /// </summary>
    [Description("Giriş Muayenesi")]
    Incoming = 1,
    [Description("Proses Muayenesi")]
    InProcess = 2,
    [Description("Mamul Muayenesi")]
    Final = 3,
    [Description("Periyodik Kontrol")]
    Periodic = 4,
    [Description("Müşteri Talebi")]
    Customer = 5,
    [Description("İç Denetim")]
    Audit = 6,
    [Description("Teslim Alınan Ürün")]
    ReceivedProduct = 7
}

/// <summary>
/// Muayene Sonucu
/// </summary>
public enum InspectionResult
{
    /// <summary>
    /// Pending is 1, so an inspection result of 0 is not defined.
    /// </summary>
    [Description("Beklemede")]
    Pending = 1,
    /// <summary>
    /// The labels show acceptance or rejection in parentheses.
    /// </summary>
    [Description("Geçti (Kabul)")]
    Pass = 2,
    [Description("Kaldı (Red)")]
    Fail = 3,
    /// <summary>Kalite kapısındaki adlar: Approved = Pass, Rejected = Fail.</summary>
    Approved = Pass,
    Rejected = Fail,
    /// <summary>
    /// Conditional is conditional acceptance, separate from Pass.
    /// </summary>
    [Description("Şartlı Kabul")]
    Conditional = 4
}
