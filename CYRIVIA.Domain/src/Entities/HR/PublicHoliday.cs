/*
 * Stores one public holiday with its date, a separate Year value and a flag for whether it recurs.
 */
namespace CYRIVIA.Domain.Entities.HR;

/// <summary>Resmî tatil günü.</summary>
public class PublicHoliday : BaseEntity
{
    public string Name { get; set; } = "";
    public DateTime Date { get; set; }
    /// <summary>
    /// Kept beside Date and not derived from it here.
    /// </summary>
    public int Year { get; set; }
    public bool IsRecurring { get; set; }
    public string? Description { get; set; }
}
