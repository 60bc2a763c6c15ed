using System.ComponentModel.DataAnnotations;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>Stok sayımı (Inventory Count)</summary>
public class StockCount : AuditableEntity
{
    public string CountNumber { get; set; } = null!;
    public DateTime CountDate { get; set; }
    public int WarehouseId { get; set; }
    public int? WarehouseLocationId { get; set; }
    public string? Description { get; set; }
    public StockCountStatus Status { get; set; } = StockCountStatus.Draft;
    public DateTime? StartedDate { get; set; }
    public DateTime? CompletedDate { get; set; }
    public int? ApprovedBy { get; set; }
    public DateTime? ApprovedDate { get; set; }
    public string? Notes { get; set; }

    // ---- Pro sayım alanları (WMS modülü için) ----
    /// <summary>Bidirectional / SingleCounter (Excel) / BlindCount (kör sayım)</summary>
    public StockCountType CountType { get; set; } = StockCountType.Full;

    /// <summary>WMS: Tek kullanıcı / Excel & Web: Paralel sayım</summary>
    public StockCountMode CountMode { get; set; } = StockCountMode.Blind;

    /// <summary>Tam sayım / Seçici sayım (filtreli)</summary>
    public StockCountScope CountScope { get; set; } = StockCountScope.All;

    /// <summary>Anlık görüntünün (snapshot) alındığı zaman.</summary>
    public DateTime? SnapshotTakenAt { get; set; }

    /// <summary>
    /// Once this is true the count has changed book stock. PostedDate and PostedBy say when and by
    /// whom.
    /// </summary>
    public bool IsPosted { get; set; }
    public DateTime? PostedDate { get; set; }
    public int? PostedBy { get; set; }
    /// <summary>Postlama sonrası üretilen muhasebe fişi</summary>
    public int? VoucherId { get; set; }
    /// <summary>Aynı sayımın ikinci kez post edilmesine karşı koruma.</summary>
    public Guid? PostClaimToken { get; set; }

    // ---- Hesap ayarları ----
    /// <summary>Stok fazlası post edilince Dr/Cr oluşan hesap.</summary>
    public string? SurplusAccountCode { get; set; }
    /// <summary>Stok eksiği post edilince Dr/Cr oluşan hesap.</summary>
    public string? ShortageAccountCode { get; set; }

    // ---- Tolerans ----
    /// <summary>Yüzde toleransı.</summary>
    public decimal? TolerancePercent { get; set; }
    /// <summary>Miktar toleransı (mutlak).</summary>
    public decimal? ToleranceQuantity { get; set; }
    /// <summary>Tutar toleransı (TL).</summary>
    public decimal? ToleranceAmount { get; set; }


    public virtual Entities.MDM.Warehouse Warehouse { get; set; } = null!;
    public virtual WarehouseLocation? WarehouseLocation { get; set; }

    // ---- Sayım anında kitap dondurma ----
    /// <summary>Snapshot alındıktan sonra tüketimin davranışı.</summary>
    public StockCountFreezeMode FreezeMode { get; set; } = StockCountFreezeMode.BookFreeze;

    public virtual ICollection<StockCountDetail> Details { get; set; } = new List<StockCountDetail>();
}

/// <summary>Stok sayım detay satırı</summary>
public class StockCountDetail : BaseEntity
{
    public int StockCountId { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public int? InventoryLotId { get; set; }
    public int? WarehouseLocationId { get; set; }

    [MaxLength(100)]
    public string? LotNumber { get; set; }

    public int UnitId { get; set; }
    public decimal SystemQuantity { get; set; }
    public decimal CountedQuantity { get; set; }
    /// <summary>
    /// Stored rather than worked out, so it must be kept equal to counted minus system quantity
    /// whenever either one changes, including after a second count.
    /// </summary>
    public decimal Variance { get; set; }
    public string? CountedBy { get; set; }
    public DateTime? CountedDate { get; set; }
    public bool IsAdjusted { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public string? Notes { get; set; }
    public decimal? UnitCost { get; set; }
    public decimal? VarianceCost { get; set; }
    public string? ReasonCode { get; set; }

    // ---- Pro sayım alanları ----
    /// <summary>OPEN / CLOSED / REQUIRES_RECOUNT / APPROVED / UNCOUNTED</summary>
    public StockCountLineStatus LineStatus { get; set; } = StockCountLineStatus.ToCount;

    /// <summary>Satırın tekrar sayılması gerekiyorsa true.</summary>
    public bool IsRecountRequired { get; set; }

    /// <summary>İkinci sayımda sayılan miktar.</summary>
    public decimal? SecondCountQuantity { get; set; }

    public string? SecondCountBy { get; set; }
    public DateTime? SecondCountDate { get; set; }

    /// <summary>Bu satırın sayımı için atanan kullanıcı.</summary>
    public int? AssignedUserId { get; set; }

    public virtual StockCount StockCount { get; set; } = null!;
    public virtual Product Product { get; set; } = null!;
    public virtual InventoryLot? InventoryLot { get; set; }
    public virtual Unit Unit { get; set; } = null!;
    public virtual WarehouseLocation? WarehouseLocation { get; set; }

    /// <summary>Fark yüzdesi (sistem miktarı 0 ise 0)</summary>
    public decimal VariancePercent => SystemQuantity != 0 ? Variance / SystemQuantity * 100 : 0;
}
