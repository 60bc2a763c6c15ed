using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// Kontrol Emri (QC numune alma/test)
/// </summary>
public class QualityInspection : AuditableEntity
{
    /// <summary>
    /// Kontrol numarası
    /// </summary>
    public string InspectionNumber { get; set; } = null!;

    /// <summary>
    /// Tip: INCOMING_RM, IN_PROCESS, FINISHED_GOODS, RETENTION_SAMPLE, PACKAGING_MATERIAL, CLEANING_VERIFICATION, MICROBIOLOGICAL, STABILITY, OUTGOING
    /// </summary>
    public string InspectionType { get; set; } = null!;

    /// <summary>
    /// Planlanan kontrol tarihi
    /// </summary>
    public DateTime PlannedDate { get; set; }

    /// <summary>
    /// Gerçekleşen kontrol tarihi
    /// </summary>
    public DateTime? ActualDate { get; set; }

    /// <summary>
    /// Ürün ID
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Stok lot ID (hammadde kontrolü)
    /// </summary>
    public int? InventoryLotId { get; set; }

    /// <summary>
    /// Üretim serisi ID (proses/final kontrolü)
    /// </summary>
    public int? ProductionBatchId { get; set; }

    /// <summary>
    /// Tedarikçi ID (gelen kontrol)
    /// </summary>
    public int? SupplierId { get; set; }

    /// <summary>
    /// Muayene edilen miktar
    /// </summary>
    public decimal InspectedQuantity { get; set; }

    /// <summary>
    /// Kabul edilen miktar
    /// </summary>
    public decimal AcceptedQuantity { get; set; }

    /// <summary>
    /// Reddedilen miktar
    /// </summary>
    public decimal RejectedQuantity { get; set; }

    /// <summary>
    /// Birim ID
    /// </summary>
    public int UnitId { get; set; }

    /// <summary>
    /// Örnekleme boyutu
    /// </summary>
    public decimal SampleSize { get; set; }

    /// <summary>
    /// Kabul düzeyi: AQL 2.5, AQL 1.0, C=0, Custom
    /// </summary>
    public string? AcceptanceLevel { get; set; }

    /// <summary>
    /// Sonuç: ACCEPTED, REJECTED, CONDITIONAL, PENDING
    /// </summary>
    public string? Result { get; set; }

    /// <summary>
    /// Kalite puanı (0-100)
    /// </summary>
    public decimal? QualityScore { get; set; }

    /// <summary>
    /// Durum: PLANNED, SAMPLING, IN_PROGRESS, COMPLETED, CANCELLED
    /// </summary>
    public string Status { get; set; } = "PLANNED";

    /// <summary>
    /// Inspector user ID
    /// </summary>
    public int? InspectorId { get; set; }

    /// <summary>
    /// QC Manager user ID
    /// </summary>
    public int? ApprovedById { get; set; }

    /// <summary>
    /// Onay tarihi
    /// </summary>
    public DateTime? ApprovalDate { get; set; }

    /// <summary>
    /// ProductId and UnitId are not nullable, so every inspection must reference an existing
    /// product and unit.
    /// </summary>
    public string? Notes { get; set; }

    // Navigation
    public virtual Product Product { get; set; } = null!;
    /// <summary>
    /// Quantities on this inspection are all in this single unit.
    /// </summary>
    public virtual Unit Unit { get; set; } = null!;
    /// <summary>
    /// The test parameter lines have their own Result and do not update Result or QualityScore on
    /// this class.
    /// </summary>
    public virtual ICollection<QualityInspectionDetail> Details { get; set; } = new List<QualityInspectionDetail>();
    /// <summary>
    /// Reports raised from this inspection point back through NonConformance.QualityInspectionId.
    /// </summary>
    public virtual ICollection<NonConformance> NonConformances { get; set; } = new List<NonConformance>();
}

/// <summary>
/// Kontrol Detay (Test parametreleri)
/// </summary>
public class QualityInspectionDetail : BaseEntity
{
    /// <summary>
    /// Kontrol emri ID
    /// </summary>
    public int QualityInspectionId { get; set; }

    /// <summary>
    /// Sıra numarası
    /// </summary>
    public int SequenceNo { get; set; }

    /// <summary>
    /// Test kodu (ör: TPC, COLIFORM, SALMONELLA, MOISTURE, T99)
    /// </summary>
    public string? TestCode { get; set; }

    /// <summary>
    /// Test adı
    /// </summary>
    public string? TestName { get; set; }

    /// <summary>
    /// Test tipi: NUMERIC, TEXT, TRUE_FALSE, SELECTION
    /// </summary>
    public string? TestType { get; set; }

    /// <summary>
    /// Hedef değer
    /// </summary>
    public decimal? TargetValue { get; set; }

    /// <summary>
    /// Minimum değer
    /// </summary>
    public decimal? MinValue { get; set; }

    /// <summary>
    /// Maximum değer
    /// </summary>
    public decimal? MaxValue { get; set; }

    /// <summary>
    /// Gerçek değer
    /// </summary>
    public decimal? ActualValue { get; set; }

    /// <summary>
    /// Text değer (SELECTION testleri için)
    /// </summary>
    public string? TextValue { get; set; }

    /// <summary>
    /// Birim
    /// </summary>
    public string? UnitOfMeasure { get; set; }

    /// <summary>
    /// Sonuç: OK, NOK, WARN, NA, PASS, FAIL
    /// </summary>
    public string Result { get; set; } = "NA";

    /// <summary>
    /// Hedeften sapma yüzdesi
    /// </summary>
    public decimal? DeviationPercentage { get; set; }

    /// <summary>
    /// Kritik kontrol noktası mı?
    /// </summary>
    public bool IsCriticalPoint { get; set; }

    /// <summary>
    /// Test zamanı
    /// </summary>
    public DateTime? TestDateTime { get; set; }

    /// <summary>
    /// DeviationPercentage is stored, not computed here from ActualValue and TargetValue.
    /// </summary>
    public string? Notes { get; set; }

    // Navigation
    public virtual QualityInspection QualityInspection { get; set; } = null!;
}

/// <summary>
/// Bekletme Numunesi (4±2°C, 90 gün)
/// </summary>
public class RetentionSample : BaseEntity
{
    /// <summary>
    /// Bekletme numarası
    /// </summary>
    public string? SampleNumber { get; set; }

    /// <summary>
    /// Alım tarihi
    /// </summary>
    public DateTime SampleDate { get; set; } = DateTime.Now;

    /// <summary>
    /// Üretim emri ID
    /// </summary>
    public int? ProductionOrderId { get; set; }

    /// <summary>
    /// Üretim serisi ID
    /// </summary>
    public int? ProductionBatchId { get; set; }

    /// <summary>
    /// Paketleme emri ID
    /// </summary>
    public int? PackagingOrderId { get; set; }

    /// <summary>
    /// Ürün ID
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Üretim lot numarası
    /// </summary>
    public string? LotNumber { get; set; }

    /// <summary>
    /// Örnek miktarı
    /// </summary>
    public decimal Quantity { get; set; }

    /// <summary>
    /// Birim (KG, AD, PAK)
    /// </summary>
    public string? UnitCode { get; set; }

    /// <summary>
    /// Saklama sıcaklığı
    /// </summary>
    public string StorageCondition { get; set; } = "4±2°C";

    /// <summary>
    /// Saklama yeri/dolabı
    /// </summary>
    public string? StorageLocation { get; set; }

    /// <summary>
    /// Saklama yeri ID
    /// </summary>
    public int? StorageLocationId { get; set; }

    /// <summary>
    /// Saklama süresi (gün)
    /// </summary>
    public int RetentionDays { get; set; } = 90;

    /// <summary>
    /// Sona erme tarihi (SampleDate + RetentionDays)
    /// </summary>
    public DateTime ExpiryDate { get; set; }

    /// <summary>
    /// Alan personel
    /// </summary>
    public string? TakenByName { get; set; }

    /// <summary>
    /// Alan kullanıcı ID
    /// </summary>
    public int? TakenByUserId { get; set; }

    /// <summary>
    /// Kontrol edildi mi?
    /// </summary>
    public bool IsChecked { get; set; }

    /// <summary>
    /// Kontrol tarihi
    /// </summary>
    public DateTime? CheckedDate { get; set; }

    /// <summary>
    /// Kontrol eden kullanıcı ID
    /// </summary>
    public int? CheckedByUserId { get; set; }

    /// <summary>
    /// Kontrol notları
    /// </summary>
    public string? CheckNotes { get; set; }

    /// <summary>
    /// Durum: Saklanıyor, Bozulma_Şüphesi, Test_Edildi, İmha_Edildi
    /// </summary>
    public string Status { get; set; } = "Saklanıyor";

    /// <summary>
    /// İmha/atık tarihi
    /// </summary>
    public DateTime? DisposedDate { get; set; }

    /// <summary>
    /// ExpiryDate is not derived inside this class; whoever saves the sample must set it. For
    /// example, a SampleDate of the 1st with 90 RetentionDays gives the 91st day. SampleDate
    /// defaults to the local time when the object is created.
    /// </summary>
    public string? Notes { get; set; }

    // Navigation
    public virtual Product Product { get; set; } = null!;
}
