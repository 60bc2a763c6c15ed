/*
 * Holds the data that flows through MRP: run parameters and the run result with its requirement,
 * shortage, planned production and purchase lists. It also covers per-material requirements,
 * demand forecasts, and the flat and nested views of an exploded bill of materials. Collection
 * properties start as empty lists and Parameters starts as a new object, so a freshly built result
 * has no null lists.
 */
namespace CYRIVIA.Application.Interfaces.Production;

/// <summary>MRP çalıştırma parametreleri: planlama ufku ve isteğe bağlı tek ürün.</summary>
public class MRPParameters
{
    /// <summary>
    /// Initializers run once per instance, so each new MRPParameters takes today's date when it is
    /// constructed. The end of the horizon defaults to 30 days after that.
    /// </summary>
    public DateTime PlanningHorizonStart { get; set; } = DateTime.Today;
    public DateTime PlanningHorizonEnd { get; set; } = DateTime.Today.AddDays(30);
    public int? ProductId { get; set; }
}

/// <summary>MRP çalıştırmasının sonucu.</summary>
public class MRPResult
{
    public DateTime RunDate { get; set; }
    public MRPParameters Parameters { get; set; } = new();
    /// <summary>
    /// The counts are stored separately from the lists and are not recomputed when a list changes.
    /// </summary>
    public int TotalProductsAnalyzed { get; set; }
    public int TotalMaterialsRequired { get; set; }
    public int ShortageCount { get; set; }
    public List<MaterialRequirement> MaterialRequirements { get; set; } = new();
    /// <summary>
    /// Shortages and MaterialRequirements are separate lists of the same type.
    /// </summary>
    public List<MaterialRequirement> Shortages { get; set; } = new();
    public List<PlannedProductionOrder> PlannedProduction { get; set; } = new();
    public List<PurchaseRequisition> PurchaseRequisitions { get; set; } = new();
}

/// <summary>Bir malzemenin brüt/net ihtiyacı.</summary>
public class MaterialRequirement
{
    public int MaterialId { get; set; }
    public string MaterialCode { get; set; } = string.Empty;
    public string MaterialName { get; set; } = string.Empty;
    public string MaterialType { get; set; } = string.Empty;
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    /// <summary>
    /// GrossRequirement, the stock fields and NetRequirement are all plain settable values. Nothing
    /// in this class derives NetRequirement from the others.
    /// </summary>
    public decimal GrossRequirement { get; set; }
    public decimal OnHandStock { get; set; }
    public decimal ReservedStock { get; set; }
    public decimal OnOrderQuantity { get; set; }
    public decimal SafetyStock { get; set; }
    public decimal NetRequirement { get; set; }
    public DateTime RequiredDate { get; set; }
    public int LeadTimeDays { get; set; }
    public bool IsPurchased { get; set; }
    public bool IsManufactured { get; set; }

    /// <summary>Sipariş verilmesi gereken tarih: ihtiyaç tarihinden tedarik süresi kadar önce.</summary>
    public DateTime OrderDate => RequiredDate.AddDays(-LeadTimeDays);
}

/// <summary>Bir ürünün dönem talebi (açık satış siparişlerinden).</summary>
public class DemandForecast
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public decimal OpenOrderQuantity { get; set; }
    public string ForecastSource { get; set; } = string.Empty;
    /// <summary>
    /// TotalDemand is read-only and returns OpenOrderQuantity unchanged.
    /// </summary>
    public decimal TotalDemand => OpenOrderQuantity;
}

/// <summary>MRP'nin önerdiği üretim emri.</summary>
public class PlannedProductionOrder
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal PlannedQuantity { get; set; }
    public DateTime PlannedStartDate { get; set; }
    public DateTime PlannedEndDate { get; set; }
    /// <summary>
    /// Priority is an int here but a string in PurchaseRequisition.
    /// </summary>
    public int Priority { get; set; }
    public string Status { get; set; } = string.Empty;
}

/// <summary>MRP'nin önerdiği satın alma talebi satırı.</summary>
public class PurchaseRequisition
{
    public int MaterialId { get; set; }
    public string MaterialCode { get; set; } = string.Empty;
    public string MaterialName { get; set; } = string.Empty;
    public decimal RequestedQuantity { get; set; }
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public DateTime RequiredDate { get; set; }
    /// <summary>
    /// Stored independently of RequiredDate, not computed the way MaterialRequirement.OrderDate is.
    /// </summary>
    public DateTime SuggestedOrderDate { get; set; }
    public int? PreferredSupplierId { get; set; }
    public string PreferredSupplierName { get; set; } = string.Empty;
    public string Priority { get; set; } = string.Empty;
}

/// <summary>Reçete patlatma sonucu.</summary>
public class BOMExplosionResult
{
    public int BOMId { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal RequestedQuantity { get; set; }
    public int TotalLevels { get; set; }
    public List<BOMExplosionItem> Items { get; set; } = new();
    /// <summary>
    /// Items and FlattenedItems use the same item type, and only the items' Children lists carry
    /// any nesting.
    /// </summary>
    public List<BOMExplosionItem> FlattenedItems { get; set; } = new();
}

/// <summary>Patlatılmış reçetenin bir bileşeni; alt reçetesi varsa çocuklarıyla.</summary>
public class BOMExplosionItem
{
    /// <summary>
    /// Level is a plain int, and nothing here ties it to the depth of the Children nesting.
    /// </summary>
    public int Level { get; set; }
    public int MaterialId { get; set; }
    public string MaterialCode { get; set; } = string.Empty;
    public string MaterialName { get; set; } = string.Empty;
    public int UnitId { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public decimal RequiredQuantity { get; set; }
    public decimal AvailableStock { get; set; }
    public decimal ReservedQuantity { get; set; }
    public bool IsSubAssembly { get; set; }
    /// <summary>
    /// SubBOMId is nullable and set separately from IsSubAssembly, so readers should not assume
    /// that one implies the other.
    /// </summary>
    public int? SubBOMId { get; set; }
    public List<BOMExplosionItem> Children { get; set; } = new();
}
