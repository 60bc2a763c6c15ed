/*
 * Ties a field-mapping record to one integration endpoint through a required foreign key.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Integration;

/// <summary>Bir entegrasyon uç noktasının alan eşleştirmesi.</summary>
public class DataMapping : BaseEntity
{
    public int IntegrationEndpointId { get; set; }
    [ForeignKey(nameof(IntegrationEndpointId))]
    public virtual IntegrationEndpoint IntegrationEndpoint { get; set; } = null!;
}
