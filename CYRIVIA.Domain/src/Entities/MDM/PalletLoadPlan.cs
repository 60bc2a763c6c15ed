using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Paletizasyon plani basligi.
/// PalletType (fiziksel pallet kodu) ile karistirilmamalidir:
/// - PalletType "hangi pallet tipini kullaniyoruz?" (EURO, ASYA, EU-MINI)
/// - PalletLoadPlan "pallet'in ustune NASIL yuklemek istiyoruz?" (10/kat × 4 kat)
///
/// Bir urun icin cok plan olabilir: farkli pkg_def ile farkli plan formlari.
///
/// Cache semantigi: ComputeLoadPlanCommand yazdigi sonuc sonraki okumalara
/// kaydedilir. InputFingerprint degisirse plan dirty sayilir.
/// </summary>
public class PalletLoadPlan : BaseEntity
{
    /// <summary>
    /// PlanCode is capped at 30 characters; nothing in this class enforces uniqueness, so any
    /// per-product or global uniqueness has to come from elsewhere.
    /// </summary>
    [Required]
    [MaxLength(30)]
    public string PlanCode { get; set; } = string.Empty;

    /// <summary>Plan'in tanimlandigi gorunen isim (orn. "Standart Dikey 4-Kat").</summary>
    [Required]
    [MaxLength(150)]
    public string PlanName { get; set; } = string.Empty;

    /// <summary>
    /// New plans start as Taslak, so a plan is not treated as final until its status is moved on
    /// explicitly.
    /// </summary>
    public PalletLoadPlanStatus Status { get; set; } = PalletLoadPlanStatus.Taslak;

    /// <summary>
    /// Free-form notes, capped at 1000 characters.
    /// </summary>
    [MaxLength(1000)]
    public string? Notes { get; set; }

    /// <summary>Hangi urun icin tasarlandi.</summary>
    public int ProductId { get; set; }
    /// <summary>
    /// The product may be left unloaded; code that reads Product must allow for null even though
    /// ProductId is always set.
    /// </summary>
    public virtual Product? Product { get; set; }

    /// <summary>
    /// Hangi urun paketi icin tasarlandi (opsiyonel).
    /// NULL ise ProductId'nin master carton boyutu kullanilir (henuz master carton yok -
    /// su an pkg_def'e bakar).
    /// </summary>
    public int? PackageDefinitionId { get; set; }
    /// <summary>
    /// A null PackageDefinitionId is allowed, so code reading carton sizes must not assume this
    /// navigation is present.
    /// </summary>
    public virtual ProductPackageDefinition? PackageDefinition { get; set; }

    // ----- Fiziksel Pallet -----

    public int PalletTypeId { get; set; }
    /// <summary>
    /// Declared non-null with default!, so it is only filled once it is loaded or assigned; reading
    /// it before then gives null at runtime.
    /// </summary>
    public virtual PalletType PalletType { get; set; } = default!;

    // ----- Koli (Carton) Boyutlari - Snapshot -----
    // Plan ComputeLoadPlan once alinan boyutlar; pkg_def degisirse cache stale olur.

    public decimal CartonLengthCm { get; set; }
    /// <summary>
    /// The carton dimensions are copied into the plan, so later edits to the package definition do
    /// not change them until the plan is computed again.
    /// </summary>
    public decimal CartonWidthCm { get; set; }
    /// <summary>
    /// Height is checked against MaxTotalHeightCm when layers are stacked, so a wrong value changes
    /// the layer count.
    /// </summary>
    public decimal CartonHeightCm { get; set; }
    /// <summary>
    /// Null means the carton weight is unknown, and then no weight total can be derived from it.
    /// </summary>
    public decimal? CartonGrossWeightKg { get; set; }

    /// <summary>
    /// Koli icindeki tuketim birimi (adet) — pkg_def.UnitsPerCase veya
    /// pkg_def.Level konum bilgisi ile turetilir. NULL ise MaxLayers/
    /// CartonsPerLayer/LayersPerPallet formulu uygulanamaz (sadece geometrik
    /// yerlesim bilinir).
    /// </summary>
    public decimal? UnitsPerCase { get; set; }

    // ----- Pallet Fiziksel Boyutlari - Snapshot -----

    public decimal PalletLengthCm { get; set; }
    /// <summary>
    /// The pallet dimensions are a copy taken from PalletType, so editing the pallet type does not
    /// update plans that already exist.
    /// </summary>
    public decimal PalletWidthCm { get; set; }
    /// <summary>
    /// The deck height counts toward the total stack height, together with the cartons stacked on
    /// it.
    /// </summary>
    public decimal PalletDeckHeightCm { get; set; }
    /// <summary>
    /// The tare weight is the weight of the empty pallet, added to the carton weight when the gross
    /// total is worked out.
    /// </summary>
    public decimal PalletTareWeightKg { get; set; }
    /// <summary>
    /// Null means no load limit is stored in this copy; compare PalletType.MaxLoadWeightKg, where
    /// null means no limit.
    /// </summary>
    public decimal? MaxLoadWeightKg { get; set; }
    /// <summary>
    /// Null means this copy sets no cap on the number of layers.
    /// </summary>
    public int? MaxLayers { get; set; }

    // ----- Stacking Kurallari -----

    /// <summary>
    /// Koli toplam yuksekligi max — pallet yuksekligi max sinir.
    /// Network default: 180 cm (CYRIVIA legacy).
    /// </summary>
    public decimal MaxTotalHeightCm { get; set; } = 180m;

    /// <summary>Pallet kenarindan itme sinirli miktar (cm).</summary>
    public decimal OverhangToleranceCm { get; set; }

    /// <summary>Yatay yatirma izni (default false).</summary>
    public bool AllowLayOnSide { get; set; }

    /// <summary>Dik yerlestirme izni (default false).</summary>
    public bool AllowStandOnEnd { get; set; }

    /// <summary>90° rotasyon izni - aynı katta CW rotasyon (cok yon).</summary>
    public bool AllowRotate90 { get; set; } = true;

    // ----- Pattern Mode (secimleme) -----

    public LayerPatternMode PatternMode { get; set; } = LayerPatternMode.Otomatik;
    /// <summary>
    /// Interlock records whether layers are laid in alternating orientations; it is stored next to
    /// PatternMode.
    /// </summary>
    public bool Interlock { get; set; }

    // ----- Hesaplanan Sonuc (cache) -----

    public int CasesPerLayer { get; set; }
    /// <summary>
    /// This is a cached result, valid only as long as the snapshot inputs it was computed from stay
    /// the same.
    /// </summary>
    public int LayerCount { get; set; }
    /// <summary>
    /// For a full layered load, TotalCases equals CasesPerLayer × LayerCount; for example 10 × 4 =
    /// 40, the figure SummaryText shows.
    /// </summary>
    public int TotalCases { get; set; }
    /// <summary>
    /// Null when UnitsPerCase is null, since no base quantity can be derived without it.
    /// </summary>
    public decimal? TotalBaseQuantity { get; set; }
    /// <summary>
    /// Null when the weight is unknown; see WeightUnknown.
    /// </summary>
    public decimal? TotalGrossWeightKg { get; set; }
    /// <summary>
    /// TotalHeightCm is the computed height of the loaded stack; compare it with MaxTotalHeightCm.
    /// </summary>
    public decimal TotalHeightCm { get; set; }
    /// <summary>
    /// Stored as a short number that stands for a CartonOrientation value, so changing the values
    /// of that enum changes the meaning of rows already saved.
    /// </summary>
    public short Orientation { get; set; } // CartonOrientation as int

    /// <summary>
    /// Utilisation values are percentages, for example 95 rather than 0.95.
    /// </summary>
    public decimal FootprintUtilizationPct { get; set; }
    public decimal VolumeUtilizationPct { get; set; }

    /// <summary>Pallet boyutlarini asan toplam en'den tasan (negative = overhang yok).</summary>
    public decimal OverhangLengthCm { get; set; }
    /// <summary>
    /// Same sign rule as OverhangLengthCm: a negative value means there is no overhang.
    /// </summary>
    public decimal OverhangWidthCm { get; set; }

    /// <summary>Agirlik limiti var ama product.BaseWeight null (UI warning).</summary>
    public bool WeightUnknown { get; set; }
    /// <summary>
    /// True when the weight limit, rather than height or footprint, is what caps the load.
    /// </summary>
    public bool WeightIsBinding { get; set; }

    /// <summary>LayoutJson - katman-blok yerlesimi serialized JSON (ComputeLoadPlan impl edince dolar).</summary>
    public string? LayoutJson { get; set; }

    // ----- Applied (hesaplamadan kalici PDef'e donusum) -----

    public int? AppliedPackageDefinitionId { get; set; }
    /// <summary>
    /// This link is set when the plan is turned into a permanent package definition; it is separate
    /// from PackageDefinitionId, which is the input.
    /// </summary>
    public virtual ProductPackageDefinition? AppliedPackageDefinition { get; set; }

    /// <summary>
    /// AppliedDate and AppliedByUserId record when the plan was applied and by whom; both stay null
    /// until it is applied.
    /// </summary>
    public DateTime? AppliedDate { get; set; }
    /// <summary>
    /// Stored as a plain user id, with no navigation property.
    /// </summary>
    public int? AppliedByUserId { get; set; }

    // ----- Helpers -----

    [NotMapped]
    public string SummaryText => $"{TotalCases} koli ({CasesPerLayer} × {LayerCount} katman)";
}
