/*
 * Holds an official holiday as a DateOnly date with a name and a half-day flag.
 */
using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Infrastructure.Pdks.Entities;

public class PdksOfficialHoliday
{
    public int Id { get; set; }
    public DateOnly Date { get; set; }

    [MaxLength(200)]
    public string Name { get; set; } = "";

    /// <summary>Yarım gün tatili mi? (Örn: Ramazan arifesi)</summary>
    public bool IsHalfDay { get; set; } = false;
}
