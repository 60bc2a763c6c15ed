/*
 * Records one audit entry as a plain entity row.
 */
namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// İşlem günlüğü satırı: kim, ne zaman, hangi kayıtta ne yaptı.
/// </summary>
public class AuditLog : BaseEntity
{
    /// <summary>
    /// UserId is nullable and Username is a separate text column, so an entry can keep a name
    /// without a user id.
    /// </summary>
    public int? UserId { get; set; }
    public string? Username { get; set; }
    public string Action { get; set; } = string.Empty;
    public string? EntityName { get; set; }
    public int? EntityId { get; set; }
    /// <summary>
    /// OldValues and NewValues are plain strings, and this class gives them no format.
    /// </summary>
    public string? OldValues { get; set; }
    public string? NewValues { get; set; }
    /// <summary>
    /// ActionDate has no default, so an unset entry holds DateTime.MinValue.
    /// </summary>
    public DateTime ActionDate { get; set; }
    public string? Module { get; set; }
    public string? Summary { get; set; }
    public string? DocumentNo { get; set; }
    public string? Source { get; set; }
    public string? MachineName { get; set; }
    public string? Severity { get; set; }
}
