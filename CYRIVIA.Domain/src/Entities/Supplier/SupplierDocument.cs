namespace CYRIVIA.Domain.Entities.Supplier;

/// <summary>
/// A row of the Supplier module's table of this name; no code reads its columns yet.
/// </summary>
public class SupplierDocument : BaseEntity
{
}
