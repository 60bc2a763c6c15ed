namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>
/// A row of the Integration module's table of this name; no code reads its columns yet.
/// </summary>
public class DataMappingField : BaseEntity
{
}
