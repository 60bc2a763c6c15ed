using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Production;

/// <summary>
/// Üretim grubu: ürün ailesinin kodu/adı ve varsayılan reçete, hat ve iş merkezi.
/// </summary>
public class ProductionGroup : BaseEntity
{
    public string GroupCode { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string? ShortCode { get; set; }
    public string? Description { get; set; }
    public int SortOrder { get; set; }
    public int? ProductCategoryId { get; set; }
    public virtual ProductCategory? ProductCategory { get; set; }
    public int? DefaultBOMId { get; set; }
    public int? DefaultProductionLineId { get; set; }
    public int? DefaultWorkCenterId { get; set; }
}
