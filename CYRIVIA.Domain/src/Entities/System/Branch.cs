/*
 * Holds one branch of a company, linked to it through CompanyId.
 */
namespace CYRIVIA.Domain.Entities.System;

/// <summary>
/// Firmanın şubesi; IsHeadquarters merkez şubeyi işaretler.
/// </summary>
public class Branch : BaseEntity
{
    public int CompanyId { get; set; }
    public virtual Company? Company { get; set; }
    public string BranchCode { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? District { get; set; }
    public string? City { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// Nothing here stops a company having several branches marked IsHeadquarters, or none.
    /// </summary>
    public bool IsHeadquarters { get; set; }
}
