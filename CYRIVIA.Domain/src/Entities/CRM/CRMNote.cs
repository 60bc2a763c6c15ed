namespace CYRIVIA.Domain.Entities.CRM;

/// <summary>
/// A row of the CRM module's table of this name; no code reads its columns yet.
/// </summary>
public class CRMNote : BaseEntity
{
}
