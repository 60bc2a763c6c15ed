/*
 * Shows one purchase invoice read-only. InitializeAsync reads the invoice with its supplier,
 * currency, lines (with product, unit and tax) and payments in a single query. It then turns the
 * lines into display rows ordered by line number and copies the payments. When the invoice is not
 * found, only ErrorMessage is set, and the earlier lines and payments stay as they were.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>Bir alış faturasının başlığı, kalemleri ve ödemeleri (salt okunur).</summary>
public partial class PurchaseInvoiceDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PurchaseInvoiceDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Fatura Detayı", "Alış faturası", "Purchasing")
    {
        _contextFactory = contextFactory;
    }

    [ObservableProperty] private PurchaseInvoice? _invoice;
    [ObservableProperty] private List<PurchaseInvoiceDetailLineItem> _lines = new();
    [ObservableProperty] private List<PurchaseInvoicePayment> _payments = new();

    public async Task InitializeAsync(int invoiceId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        Invoice = await context.PurchaseInvoices.AsNoTracking()
            .Include(i => i.Supplier).Include(i => i.Currency)
            .Include(i => i.Details).ThenInclude(d => d.Product)
            .Include(i => i.Details).ThenInclude(d => d.Unit)
            .Include(i => i.Details).ThenInclude(d => d.Tax)
            .Include(i => i.Payments)
            .FirstOrDefaultAsync(i => i.Id == invoiceId);
        if (Invoice == null)
        {
            ErrorMessage = "Fatura bulunamadı.";
            return;
        }
        // A missing product, unit or tax gives empty text or a 0 rate. Note that the discount
        // percent is the last argument, after the line total.
        Lines = Invoice.Details.OrderBy(d => d.LineNumber).Select(d => new PurchaseInvoiceDetailLineItem(
            d.LineNumber, d.ProductId, d.Product?.ProductCode ?? "", d.Product?.ProductName ?? "", d.Description,
            d.AccountCode ?? "", d.Quantity, d.Unit?.UnitCode ?? "", d.UnitPrice, d.DiscountAmount,
            d.Tax?.Rate ?? 0m, d.TaxAmount, d.LineTotal, d.DiscountPercent)).ToList();
        Payments = Invoice.Payments.ToList();
        // Both the page title and the title carry the invoice number.
        PageTitle = Title = "Fatura " + Invoice.InvoiceNumber;
    }
}
