/*
 * Contract producing pallet load plan PDF bytes from a PaletYuklemeTalimatiVerisi.
 */
namespace CYRIVIA.Reporting.Warehouse;

public interface IPalletLoadPlanPdfService
{
    byte[] Generate(PaletYuklemeTalimatiVerisi veri);
}
