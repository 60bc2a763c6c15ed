/*
 * Carries a product's packaging values, each nullable, with separate Kilitli flags for
 * CasesPerPallet and PackQuantity and an optional KilitNotu.
 */
namespace CYRIVIA.Application.Interfaces.MDM;

public class UrunPaketBilgisiDto
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";

    public int? CasesPerPallet { get; set; }
    public int? PackQuantity { get; set; }
    public decimal? GrossWeight { get; set; }

    public bool CasesPerPalletKilitli { get; set; }
    public bool PackQuantityKilitli { get; set; }
    public string? KilitNotu { get; set; }
}
