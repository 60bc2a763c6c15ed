namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>
/// A row of the Finance module's table of this name; no code reads its columns yet.
/// </summary>
public class CashFlowForecastDetail : BaseEntity
{
}
