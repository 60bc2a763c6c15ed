using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// One evaluation of a supplier on one criterion: the score (0-100) given on a date.
/// </summary>
public class SupplierEvaluation : BaseEntity
{
    public int SupplierId { get; set; }
    public virtual BusinessPartner? Supplier { get; set; }
    public DateTime EvaluationDate { get; set; }
    public SupplierEvaluationCriteria Criteria { get; set; }
    public decimal Score { get; set; }
    public string? Comments { get; set; }
}
