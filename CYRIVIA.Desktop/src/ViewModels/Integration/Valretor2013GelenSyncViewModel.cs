/*
 * Incoming-invoice variant of the comparison page: passing true makes the shared base query the
 * inbox and open PDFs from the inbox.
 */
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>VALRETOR2013 gelen fatura karşılaştırma.</summary>
public partial class Valretor2013GelenSyncViewModel : Valretor2013KarsilastirmaViewModel
{
    public Valretor2013GelenSyncViewModel(IEInvoiceService eInvoiceService)
        : base(eInvoiceService, true, "VALRETOR2013 Gelen Karşılaştırma", "VALRETOR2013 gelen fatura karşılaştırma / eşleştirme")
    {
    }
}
