using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Ürün reçetesi (BOM): BatchSize kadar ürün için gereken bileşenler (Details) ve reçeteden
/// çıkan ürünler (Outputs); ValidFrom-ValidTo arasında geçerlidir.
/// </summary>
public class BillOfMaterials : BaseEntity
{
    public string BOMCode { get; set; } = string.Empty;
    public string BOMVersion { get; set; } = string.Empty;
    public string? BOMType { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    public decimal BatchSize { get; set; }
    public int BatchSizeUnitId { get; set; }
    public virtual Unit? BatchSizeUnit { get; set; }
    /// <summary>Beklenen verim yüzdesi.</summary>
    public decimal ExpectedYield { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    /// <summary>Pişirme / kurutmada buharlaşan oran (yüzde).</summary>
    public decimal? EvaporationRate { get; set; }
    public int? ProductionGroupId { get; set; }
    public string? Notes { get; set; }

    public virtual ICollection<BOMDetail> Details { get; set; } = new List<BOMDetail>();
    public virtual ICollection<BOMOutput> Outputs { get; set; } = new List<BOMOutput>();
    public virtual ICollection<BOMProductionParameter> ProductionParameters { get; set; } = new List<BOMProductionParameter>();
}

/// <summary>Reçete bileşeni: bir parti için gereken miktar ve fire yüzdesi.</summary>
public class BOMDetail : BaseEntity
{
    public int BOMId { get; set; }
    public virtual BillOfMaterials? BOM { get; set; }
    public int ItemSequence { get; set; }
    public int ComponentProductId { get; set; }
    public virtual Product? ComponentProduct { get; set; }
    public decimal Quantity { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    public decimal ScrapPercentage { get; set; }
    /// <summary>Bileşen yerine kullanılabilecek ürünler, Priority sırasıyla.</summary>
    public virtual ICollection<BOMDetailAlternative> Alternatives { get; set; } = new List<BOMDetailAlternative>();
}

/// <summary>
/// Reçete bileşeninin alternatifi; QuantityOverride / OverrideUnitId boşsa bileşenin miktarı ve
/// birimi kullanılır.
/// </summary>
public class BOMDetailAlternative : BaseEntity
{
    public int BOMDetailId { get; set; }
    public virtual BOMDetail? BOMDetail { get; set; }
    public int AlternativeProductId { get; set; }
    public virtual Product? AlternativeProduct { get; set; }
    public int Priority { get; set; }
    public decimal? QuantityOverride { get; set; }
    public int? OverrideUnitId { get; set; }
}

/// <summary>Reçeteden bir partide çıkan ürün (mamul, yan ürün, fire).</summary>
public class BOMOutput : BaseEntity
{
    public int BillOfMaterialsId { get; set; }
    public virtual BillOfMaterials? BillOfMaterials { get; set; }
    public int ProductId { get; set; }
    public virtual Product? Product { get; set; }
    /// <summary>Parti başına çıkan miktar.</summary>
    public decimal OutputQuantity { get; set; }
    public int UnitId { get; set; }
    public virtual Unit? Unit { get; set; }
    /// <summary>Reçetenin ana çıktısı mı (yan ürün / fire değil)?</summary>
    public bool IsPrimaryOutput { get; set; }
    public decimal YieldPercentage { get; set; }
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
}
