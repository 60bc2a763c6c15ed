/*
 * Carries one product's pallet counts to update; both counts are nullable.
 */
namespace CYRIVIA.Application.Interfaces.MDM;

public class UrunPaletGuncellemeDto
{
    public int ProductId { get; set; }
    public int? CasesPerPallet { get; set; }
    public int? UnitsPerCase { get; set; }
}
