using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// Periyodik kontrol planı — sistemin kurumsal hatırlatma modülü.
/// Belirli aralıklarla yapılması gereken kontroller (örn. günlük SNG testi,
/// haftalık örnek eritme) için kalıcı plan tanımıdır. Vadesi gelen plan için
/// sistem otomatik <see cref="InspectionOrder"/> açar.
/// </summary>
public class InspectionPlan : BaseEntity
{
    /// <summary>Plan kodu (örn. PLN-GUNLUK-SNG-001)</summary>
    public string PlanCode { get; set; } = null!;

    public string Name { get; set; } = null!;
    public string? Description { get; set; }

    /// <summary>Ürün bağlı (örn. son ürün: hazır tam yemek)</summary>
    public int? ProductId { get; set; }
    /// <summary>
    /// ProductId and CategoryId are both optional, so a plan can be tied to a product, a category,
    /// or neither.
    /// </summary>
    public virtual Product? Product { get; set; }

    /// <summary>Ürün kategorisi bağlı (henüz ürün yoksa, kategoriden seçilebilir)</summary>
    public int? CategoryId { get; set; }

    /// <summary>
    /// This uses the same enum as the orders the plan opens, so the generated order's type comes
    /// from here.
    /// </summary>
    public InspectionOrderType InspectionType { get; set; }

    /// <summary>
    /// Tekrarlama aralığı (HACCP Frekans standardı):
    ///   HER_URETIM | GUNLUK | 2_GUNLUK | HAFTALIK | AYLIK | CEYREKLIK | YILLIK | OZEL
    /// </summary>
    public string? Frequency { get; set; }

    /// <summary>
    /// OZEL frekans için gün sayısı. Diğer tiplerde boş (sabit haritadan alınır).
    /// </summary>
    public int? FrequencyDays { get; set; }

    /// <summary>
    /// NextDueDate is what selects a plan as due; a null value means the plan has no scheduled run.
    /// </summary>
    public DateTime? NextDueDate { get; set; }
    public DateTime? LastExecutedDate { get; set; }

    /// <summary>
    /// Şablon parametreleri (JSON): oluşan kontroller için default test parametreleri.
    /// Bu JSON, otomatik açılan <see cref="InspectionOrderParameter"/>ları doldurmak için kullanılır.
    /// </summary>
    public string? DefaultParameters { get; set; }

    /// <summary>
    /// Parametre listesi (detay yapısı) — oluşan her yeni order'a DefaultParameters
    /// JSON'undan parse edilerek kopyalanır.
    /// </summary>
    public virtual ICollection<InspectionPlanParameter> Parameters { get; set; } = new List<InspectionPlanParameter>();

    public string? Notes { get; set; }
}

/// <summary>
/// Plan şablonu altındaki test parametresi — gerçek <see cref="InspectionOrderParameter"/>
/// çıktısının default değer kümesi.
/// </summary>
public class InspectionPlanParameter : BaseEntity
{
    /// <summary>
    /// Each parameter row belongs to exactly one plan.
    /// </summary>
    public int InspectionPlanId { get; set; }
    public virtual InspectionPlan InspectionPlan { get; set; } = null!;

    /// <summary>
    /// This sets the order in which the parameter is copied into each new order.
    /// </summary>
    public int Sequence { get; set; }

    public string? ParameterCode { get; set; }
    public string? ParameterName { get; set; }
    public string? TestMethod { get; set; }

    /// <summary>
    /// The bounds are optional; a null Min or Max means that side is unbounded.
    /// </summary>
    public decimal? TargetValue { get; set; }
    public decimal? MinValue { get; set; }
    public decimal? MaxValue { get; set; }
    public string? UnitOfMeasure { get; set; }

    public bool IsCritical { get; set; }
    /// <summary>
    /// This defaults to required, so a new parameter must be filled unless it is turned off
    /// explicitly.
    /// </summary>
    public bool IsRequired { get; set; } = true;
}
