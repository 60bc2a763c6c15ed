namespace CYRIVIA.Application.DTOs.MDM;

/// <summary>
/// Ürünün aktif ambalaj tanımı. UnitsPerPackage paketteki toplam temel birim miktarıdır;
/// PackagesPerParent yalnız üst paketi olan tanımda dolar.
/// </summary>
public class PackageDefinitionDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string PackageCode { get; set; } = string.Empty;
    public string PackageName { get; set; } = string.Empty;
    public int PackageTypeUnitId { get; set; }
    public string? PackageTypeUnitCode { get; set; }
    public decimal UnitsPerPackage { get; set; }
    public int? ParentPackageDefinitionId { get; set; }
    public decimal? PackagesPerParent { get; set; }
    public int? PackagingMaterialProductId { get; set; }
    public decimal MaterialQuantity { get; set; }
    public int? SupplierId { get; set; }
    public bool IsDefault { get; set; }
}
