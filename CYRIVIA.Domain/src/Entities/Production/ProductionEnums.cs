/*
 * Production enums: packaging order, line and output states, consumption and output line kinds,
 * process steps, work centre type and state, capacity units, procedure and routing states, and
 * production plan kinds, states and line kinds. Several state enums jump to 9 for Cancelled, and
 * some add alias names sharing an existing number, so either name parses to the same value and a
 * switch may use only one of each pair.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Üretim emri durumu
/// </summary>
public enum PackagingOrderStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("Planlandı")]
    Planned = 1,
    [Description("Serbest Bırakıldı")]
    Released = 2,
    [Description("Devam Ediyor")]
    InProgress = 3,
    [Description("Tamamlandı")]
    Completed = 4,
    [Description("Kapatıldı")]
    Closed = 5,
    /// <summary>
    /// Cancelled is 9, leaving a gap after Closed 5, so a check such as value &lt;= Closed excludes
    /// it.
    /// </summary>
    [Description("İptal")]
    Cancelled = 9,
    /// <summary>Servislerdeki ad: yeni açılmış (taslak) emir.</summary>
    Created = Draft
}

/// <summary>
/// Üretim operasyonu durumu
/// </summary>
public enum PackagingLineStatus
{
    [Description("Bekliyor")]
    Pending = 0,
    [Description("Devam Ediyor")]
    InProgress = 1,
    [Description("Tamamlandı")]
    Completed = 2,
    /// <summary>
    /// QualityCheck 3 is numbered after Completed 2, so a completed line has a smaller number than
    /// one in quality check.
    /// </summary>
    [Description("Kalite Kontrolde")]
    QualityCheck = 3,
    [Description("İptal")]
    Cancelled = 9,
    /// <summary>Servislerdeki ad: açık (bekleyen) satır.</summary>
    Open = Pending
}

/// <summary>
/// Üretim çıktısı durumu
/// </summary>
public enum ProductionOutputStatus
{
    [Description("Bekliyor")]
    Pending = 0,
    [Description("Üretiliyor")]
    InProgress = 1,
    [Description("Tamamlandı")]
    Completed = 2,
    [Description("Kalite Kontrolde")]
    QualityCheck = 3,
    /// <summary>
    /// Approved 4 and Rejected 5 follow QualityCheck 3, and Cancelled again jumps to 9.
    /// </summary>
    [Description("Onaylandı")]
    Approved = 4,
    [Description("Reddedildi")]
    Rejected = 5,
    [Description("İptal")]
    Cancelled = 9
}

/// <summary>
/// Malzeme tüketim türü
/// </summary>
public enum ProductionLineType
{
    /// <summary>
    /// Consumption kinds are 1 and 2, outputs are 3 and 4, and Scrap is 5.
    /// </summary>
    [Description("Hammadde Sarfiyatı")]
    RawMaterialConsumption = 1,
    [Description("Ambalaj Sarfiyatı")]
    PackagingConsumption = 2,
    [Description("Mamul Üretimi")]
    FinishedProduction = 3,
    [Description("Yarı Mamul Üretimi")]
    SemiFinishedProduction = 4,
    [Description("Fire")]
    Scrap = 5,

    /// <summary>Üretim emri satırlarındaki adlar: hammadde tüketimi, yarı mamul ve mamul üretimi.</summary>
    Raw = RawMaterialConsumption,
    SemiFinished = SemiFinishedProduction,
    Finished = FinishedProduction
}

/// <summary>
/// Üretim adımı tipi
/// </summary>
public enum ProductionStepType
{
    /// <summary>
    /// Steps are numbered 1 to 18 with Turkish labels, and Other is 99.
    /// </summary>
    [Description("Tartım")]
    Weighing = 1,
    [Description("Yoğurma/Karıştırma")]
    Mixing = 2,
    [Description("Dinlenme")]
    Resting = 3,
    [Description("Toplu Fermantasyon")]
    BulkFermentation = 4,
    [Description("Bölme")]
    Dividing = 5,
    [Description("Yuvarlama")]
    Rounding = 6,
    [Description("Ara Dinlenme")]
    IntermediateProofing = 7,
    [Description("Şekillendirme")]
    Shaping = 8,
    [Description("Son Mayalanma")]
    FinalProofing = 9,
    [Description("Çizme/Dekorasyon")]
    Scoring = 10,
    [Description("Pişirme")]
    Baking = 11,
    [Description("Soğutma")]
    Cooling = 12,
    [Description("Dilimleme")]
    Slicing = 13,
    [Description("Paketleme")]
    Packaging = 14,
    [Description("Kalite Kontrol")]
    QualityCheck = 15,
    [Description("Etiketleme")]
    Labeling = 16,
    [Description("Dondurma")]
    Freezing = 17,
    [Description("Çözdürme")]
    Thawing = 18,
    /// <summary>
    /// Other is 99, so it sorts after every step when ordered by number.
    /// </summary>
    [Description("Diğer")]
    Other = 99
}

/// <summary>
/// Çalışma merkezi tipi
/// </summary>
public enum WorkCenterType
{
    /// <summary>
    /// Work centre types run 1 to 6; zero is no type.
    /// </summary>
    [Description("Makine")]
    Machine = 1,
    [Description("Montaj")]
    Assembly = 2,
    [Description("Paketleme")]
    Packaging = 3,
    [Description("Kalite Kontrol")]
    Quality = 4,
    [Description("Depo")]
    Warehouse = 5,
    [Description("Manuel İşlem")]
    Manual = 6
}

/// <summary>
/// Çalışma merkezi durumu
/// </summary>
public enum WorkCenterStatus
{
    [Description("Müsait")]
    Available = 1,
    [Description("Kullanımda")]
    InUse = 2,
    [Description("Bakımda")]
    Maintenance = 3,
    [Description("Arızalı")]
    Breakdown = 4,
    [Description("Devre Dışı")]
    Offline = 5,
    /// <summary>Servislerdeki ad: çalışır durumdaki (müsait) iş merkezi.</summary>
    Active = Available
}

/// <summary>
/// Kapasite birimi
/// </summary>
public enum CapacityUnit
{
    /// <summary>
    /// Units mix time (Hour, Minute), count (Piece) and quantity (Kilogram, Liter), so capacities
    /// in different units are not comparable without conversion.
    /// </summary>
    [Description("Saat")]
    Hour = 1,
    [Description("Dakika")]
    Minute = 2,
    [Description("Adet")]
    Piece = 3,
    [Description("Kilogram")]
    Kilogram = 4,
    [Description("Litre")]
    Liter = 5
}

/// <summary>
/// Prosedür durumu
/// </summary>
public enum ProcedureStatus
{
    [Description("Taslak")]
    Draft = 0,
    [Description("İncelemede")]
    UnderReview = 1,
    [Description("Onaylandı")]
    Approved = 2,
    [Description("Geçersiz")]
    Obsolete = 3
}

/// <summary>
/// Rota durumu
/// </summary>
public enum RoutingStatus
{
    /// <summary>
    /// Routing status starts at 1 with Active, unlike ProcedureStatus and PackagingOrderStatus
    /// where Draft is 0. Obsolete below shares 2 with Inactive, so a stored 2 cannot tell the two
    /// apart.
    /// </summary>
    [Description("Aktif")]
    Active = 1,
    [Description("Pasif")]
    Inactive = 2,
    [Description("Taslak")]
    Draft = 3,
    /// <summary>Yeni sürümü çıkan rota pasife alınır.</summary>
    Obsolete = Inactive
}

/// <summary>
/// Üretim planı tipi
/// </summary>
public enum ProductionPlanType
{
    [Description("Ana Üretim Programı")]
    MPS = 1,
    [Description("Malzeme Gereksinim Planlaması")]
    MRP = 2,
    [Description("Haftalık Plan")]
    Weekly = 3,
    [Description("Günlük Plan")]
    Daily = 4,
    [Description("Acil Üretim")]
    Rush = 5
}

/// <summary>
/// Üretim planı durumu
/// </summary>
public enum ProductionPlanStatus
{
    /// <summary>
    /// Plan status starts at 1, so a zero value is not a defined plan state.
    /// </summary>
    [Description("Taslak")]
    Draft = 1,
    [Description("Planlandı")]
    Planned = 2,
    [Description("Yürütülüyor")]
    InProgress = 3,
    [Description("Tamamlandı")]
    Completed = 4,
    [Description("İptal")]
    Cancelled = 5
}

/// <summary>
/// Plan kalem tipi
/// </summary>
public enum PlanLineKind
{
    /// <summary>
    /// Plan line kind is either production, 1, or packaging, 2; zero is neither.
    /// </summary>
    [Description("Üretim")]
    Uretim = 1,
    [Description("Paketleme")]
    Paketleme = 2
}
