/*
 * A plain cost-centre record that forms a tree through its optional parent link. Level starts at
 * 1, and the three budget figures are stored separately, so AvailableBudget is not computed from
 * the other two here.
 */
namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Maliyet merkezi; üst merkeze bağlanarak ağaç oluşturur, yıllık bütçesi izlenir.</summary>
public class CostCenter : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int? ParentCostCenterId { get; set; }
    public CostCenter? ParentCostCenter { get; set; }
    public int Level { get; set; } = 1;
    public CostCenterType CenterType { get; set; }
    public int? ManagerId { get; set; }
    public HR.Employee? Manager { get; set; }
    public decimal AnnualBudget { get; set; }
    public decimal UsedBudget { get; set; }
    public decimal AvailableBudget { get; set; }
    public string? Description { get; set; }
}
