namespace CYRIVIA.Domain.Entities.Customer;

/// <summary>
/// A row of the Customer module's table of this name; no code reads its columns yet.
/// </summary>
public class CustomerSegment : BaseEntity
{
}
