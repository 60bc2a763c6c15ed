namespace CYRIVIA.Domain.Entities.Quality;

/// <summary>
/// A row of the Quality module's table of this name: a document attached to an inspection order.
/// </summary>
public class InspectionOrderDocument : BaseEntity
{
    /// <summary>Belgenin bağlı olduğu muayene emri.</summary>
    public int InspectionOrderId { get; set; }
}
