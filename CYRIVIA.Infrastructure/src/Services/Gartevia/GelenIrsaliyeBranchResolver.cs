/*
 * Holds the outcome of resolving the receiving branch for an incoming despatch, along with the
 * candidate records that were considered; both classes only carry data.
 */
namespace CYRIVIA.Infrastructure.Services.Gartevia;

// -------------------------------------------------------------------------
// Alici sube cozumleme (gelen irsaliye).
// -------------------------------------------------------------------------
public class BranchResolutionResult
{
    public string Method { get; set; } = "Belirsiz";
    public int? BranchPartnerId { get; set; }
    public string? BranchName { get; set; }
    public bool IsConfident { get; set; }
    public string LearnKey { get; set; } = "";
    public string? NoteCode { get; set; }
    public List<BranchCandidate> Candidates { get; set; } = new();
}

/// <summary>
/// Cozumleme icin aday alici kaydi.
/// </summary>
public class BranchCandidate
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? PartnerCode { get; set; }
    /// <summary>
    /// With Name "Merkez" and PartnerCode "M01" this gives "Merkez — M01"; a null or empty code
    /// shows the name alone.
    /// </summary>
    public string Display => string.IsNullOrEmpty(PartnerCode) ? Name : $"{Name} — {PartnerCode}";
}
