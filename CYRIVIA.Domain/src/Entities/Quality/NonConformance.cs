using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// Uygunsuzluk Raporu
/// </summary>
public class NonConformance : AuditableEntity
{
    /// <summary>
    /// Uygunsuzluk numarası
    /// </summary>
    public string NCNumber { get; set; } = null!;

    /// <summary>
    /// Kaynak: INCOMING, IN_PROCESS, FINAL, COMPLAINT, INTERNAL_AUDIT
    /// </summary>
    public string SourceType { get; set; } = null!;

    /// <summary>
    /// Tespit tarihi
    /// </summary>
    public DateTime DetectedDate { get; set; }

    /// <summary>
    /// Ürün ID
    /// </summary>
    public int? ProductId { get; set; }

    /// <summary>
    /// Hammadde stok lotu
    /// </summary>
    public int? InventoryLotId { get; set; }

    /// <summary>
    /// İlişkili QC örnek ID
    /// </summary>
    public int? QualityInspectionId { get; set; }

    /// <summary>
    /// Tedarikçi ID
    /// </summary>
    public int? SupplierId { get; set; }

    /// <summary>
    /// Müşteri ID
    /// </summary>
    public int? CustomerId { get; set; }

    /// <summary>
    /// Etkilenen miktar
    /// </summary>
    public decimal AffectedQuantity { get; set; }

    /// <summary>
    /// Birim ID
    /// </summary>
    public int? UnitId { get; set; }

    /// <summary>
    /// Kategori: VISUAL_DEFECT, DIMENSIONAL, FUNCTIONAL, PACKAGING, LABEL, MICROBIOLOGICAL, CHEMICAL, PHYSICAL, OTHER
    /// </summary>
    public string Category { get; set; } = null!;

    /// <summary>
    /// Açıklama
    /// </summary>
    public string Description { get; set; } = null!;

    /// <summary>
    /// Kök neden analizi
    /// </summary>
    public string? RootCause { get; set; }

    /// <summary>
    /// Karar: REJECT, RETURN, REWORK, QUARANTINE, DOWNGRADE, USE_AS_IS, SORT, REDUCED_PRICE
    /// </summary>
    public string? Disposition { get; set; }

    /// <summary>
    /// Karar gerekçesi
    /// </summary>
    public string? DispositionReason { get; set; }

    /// <summary>
    /// Karar onaylayan
    /// </summary>
    public int? DispositionApprovedById { get; set; }

    /// <summary>
    /// Karar tarihi
    /// </summary>
    public DateTime? DispositionDate { get; set; }

    /// <summary>
    /// Durum: OPEN, UNDER_INVESTIGATION, ACTION_REQUIRED, ACTION_IN_PROGRESS, CLOSED, VOID
    /// </summary>
    public string Status { get; set; } = "OPEN";

    /// <summary>
    /// Öncelik
    /// </summary>
    public string Priority { get; set; } = "MEDIUM";

    /// <summary>
    /// Kapanış tarihi
    /// </summary>
    public DateTime? ClosedDate { get; set; }

    /// <summary>
    /// Kapatan kişi
    /// </summary>
    public int? ClosedById { get; set; }

    /// <summary>
    /// Maliyet etkisi
    /// </summary>
    public decimal? CostImpact { get; set; }

    /// <summary>
    /// CAPA gerekli mi
    /// </summary>
    public bool RequiresCapa { get; set; }

    /// <summary>
    /// SupplierId, CustomerId and InventoryLotId have no navigation in this class; only product,
    /// unit and inspection are navigable.
    /// </summary>
    public string? Notes { get; set; }

    // Navigation
    public virtual Product? Product { get; set; }
    /// <summary>
    /// This is null when UnitId is null, which lets AffectedQuantity stand without a unit.
    /// </summary>
    public virtual Unit? Unit { get; set; }
    /// <summary>
    /// This links the report back to the inspection that raised it; the reverse side is
    /// QualityInspection.NonConformances.
    /// </summary>
    public virtual QualityInspection? QualityInspection { get; set; }
    /// <summary>
    /// One report can have several CAPAs. RequiresCapa is stored separately and is not derived from
    /// this collection.
    /// </summary>
    public virtual ICollection<CAPA> CAPAs { get; set; } = new List<CAPA>();
}

/// <summary>
/// Düzeltici ve Önleyici Faaliyet (CAPA)
/// </summary>
public class CAPA : AuditableEntity
{
    /// <summary>
    /// CAPA numarası
    /// </summary>
    public string CAPANumber { get; set; } = null!;

    /// <summary>
    /// Tip: CORRECTIVE (Düzeltici), PREVENTIVE (Önleyici)
    /// </summary>
    public string CAPAType { get; set; } = null!;

    /// <summary>
    /// İlişkili NC
    /// </summary>
    public int? NonConformanceId { get; set; }

    /// <summary>
    /// Açılış tarihi
    /// </summary>
    public DateTime OpenDate { get; set; }

    /// <summary>
    /// Hedef kapanış tarihi
    /// </summary>
    public DateTime TargetCloseDate { get; set; }

    /// <summary>
    /// Gerçek kapanış tarihi
    /// </summary>
    public DateTime? ActualCloseDate { get; set; }

    /// <summary>
    /// Sorun açıklaması
    /// </summary>
    public string ProblemDescription { get; set; } = null!;

    /// <summary>
    /// Kök neden
    /// </summary>
    public string? RootCause { get; set; }

    /// <summary>
    /// Kök neden analiz yöntemi: FIVE_WHY, FISHBONE, FAULT_TREE, OTHER
    /// </summary>
    public string? RootCauseMethod { get; set; }

    /// <summary>
    /// Acil aksiyon
    /// </summary>
    public string? ImmediateAction { get; set; }

    /// <summary>
    /// Acil aksiyon tarihi
    /// </summary>
    public DateTime? ImmediateActionDate { get; set; }

    /// <summary>
    /// Kalıcı aksiyon
    /// </summary>
    public string? PermanentAction { get; set; }

    /// <summary>
    /// Kalıcı aksiyon hedef tarihi
    /// </summary>
    public DateTime? PermanentActionTargetDate { get; set; }

    /// <summary>
    /// Kalıcı aksiyon gerçekleşme tarihi
    /// </summary>
    public DateTime? PermanentActionCompletedDate { get; set; }

    /// <summary>
    /// Önleyici aksiyon
    /// </summary>
    public string? PreventiveAction { get; set; }

    /// <summary>
    /// Doğrulama sonucu
    /// </summary>
    public string? VerificationResult { get; set; }

    /// <summary>
    /// Doğrulama tarihi
    /// </summary>
    public DateTime? VerificationDate { get; set; }

    /// <summary>
    /// Doğrulayan
    /// </summary>
    public int? VerifiedById { get; set; }

    /// <summary>
    /// Sorumlu
    /// </summary>
    public int ResponsibleId { get; set; }

    /// <summary>
    /// Departman
    /// </summary>
    public string? ResponsibleDepartment { get; set; }

    /// <summary>
    /// Durum: OPEN, ROOT_CAUSE_ANALYSIS, ACTION_DEFINED, IMPLEMENTATION, VERIFICATION, CLOSED, VOID
    /// </summary>
    public string Status { get; set; } = "OPEN";

    /// <summary>
    /// Öncelik: CRITICAL, HIGH, MEDIUM, LOW
    /// </summary>
    public string Priority { get; set; } = "MEDIUM";

    /// <summary>
    /// NonConformanceId is optional, so a CAPA can exist on its own, for example a preventive one
    /// not tied to a report.
    /// </summary>
    public string? Notes { get; set; }

    // Navigation
    public virtual NonConformance? NonConformance { get; set; }
}
