/*
 * Links an API key record to exactly one external system through a required foreign key.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>Bir dış sisteme tanımlı API anahtarı.</summary>
public class ApiKey : BaseEntity
{
    public int ExternalSystemId { get; set; }
    /// <summary>
    /// The null! initializer only silences nullability warnings. The navigation is empty until
    /// loaded.
    /// </summary>
    [ForeignKey(nameof(ExternalSystemId))]
    public virtual ExternalSystem ExternalSystem { get; set; } = null!;
}
