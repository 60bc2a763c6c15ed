using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// A cost breakdown for a product over a validity period; the totals and percentages are stored
/// values, not computed in this class.
/// </summary>
public class ProductCost : AuditableEntity
{
    /// <summary>
    /// CostCode is required and capped at 50 characters.
    /// </summary>
    [Required]
    [MaxLength(50)]
    public string CostCode { get; set; } = string.Empty;

    /// <summary>Urun referansi</summary>
    public int ProductId { get; set; }

    /// <summary>Navigation: maliyetin baglanti oldugu urun</summary>
    public Product? Product { get; set; }

    /// <summary>Maliyet tipi: Standart / Planlanan / Gerceklesen</summary>
    public CostType CostType { get; set; } = CostType.Standard;

    /// <summary>Maliyetin gecerlilik baslangici</summary>
    public DateTime EffectiveDate { get; set; }

    /// <summary>Maliyetin gecerlilik bitisi (null ise aktif)</summary>
    public DateTime? ExpiryDate { get; set; }

    /// <summary>Hammadde maliyeti toplami</summary>
    public decimal MaterialCost { get; set; }

    /// <summary>Direkt iscilik maliyeti toplami</summary>
    public decimal DirectLaborCost { get; set; }

    /// <summary>Dolayli iscilik maliyeti toplami</summary>
    public decimal IndirectLaborCost { get; set; }

    /// <summary>Genel gider maliyeti toplami</summary>
    public decimal OverheadCost { get; set; }

    /// <summary>Amortisman maliyeti toplami</summary>
    public decimal DepreciationCost { get; set; }

    /// <summary>Enerji maliyeti toplami</summary>
    public decimal EnergyCost { get; set; }

    /// <summary>Ambalaj maliyeti toplami</summary>
    public decimal PackagingCost { get; set; }

    /// <summary>Kalite kontrol maliyeti toplami</summary>
    public decimal QualityCost { get; set; }

    /// <summary>Lojistik maliyeti toplami</summary>
    public decimal LogisticsCost { get; set; }

    /// <summary>Fire maliyeti toplami</summary>
    public decimal WasteCost { get; set; }

    /// <summary>Toplam direkt maliyet (otomatik hesaplanir)</summary>
    public decimal TotalDirectCost { get; set; }

    /// <summary>Toplam imalat maliyeti (otomatik hesaplanir)</summary>
    public decimal TotalManufacturingCost { get; set; }

    /// <summary>Toplam maliyet (otomatik hesaplanir)</summary>
    public decimal TotalCost { get; set; }

    /// <summary>Hammadde maliyet yuzdesi</summary>
    public decimal MaterialCostPercent { get; set; }

    /// <summary>Iscilik maliyet yuzdesi</summary>
    public decimal LaborCostPercent { get; set; }

    /// <summary>Genel gider maliyet yuzdesi</summary>
    public decimal OverheadCostPercent { get; set; }

    /// <summary>Para birimi referansi</summary>
    public int CurrencyId { get; set; }

    /// <summary>Navigation: maliyetin para birimi</summary>
    public Currency? Currency { get; set; }

    /// <summary>Birim maliyet</summary>
    public decimal UnitCost { get; set; }

    /// <summary>Maliyet aciklama / notlar</summary>
    [MaxLength(500)]
    public string? Notes { get; set; }

    /// <summary>Maliyet durumu: Aktif / Iptal / Beklemede</summary>
    public CostStatus Status { get; set; } = CostStatus.Draft;

    /// <summary>Navigation: maliyete bagli kalemler (ProductCostDetail[])</summary>
    public virtual ICollection<ProductCostDetail> Details { get; set; } = new List<ProductCostDetail>();
}
