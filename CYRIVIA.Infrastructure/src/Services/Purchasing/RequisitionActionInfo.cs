using CYRIVIA.Domain.Entities.Purchasing;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Talep onay akışında bir adımdan sonra dönen özet: bildirim metni ve ekran mesajı için.
/// </summary>
public sealed class RequisitionActionInfo
{
    public int RequisitionId { get; set; }
    public string RequisitionNumber { get; set; } = "";
    public int RequestedById { get; set; }
    public string? DepartmentName { get; set; }
    public RequisitionPriority Priority { get; set; }
}
