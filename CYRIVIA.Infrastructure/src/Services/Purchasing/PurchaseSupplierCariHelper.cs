using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>Onaylanan alış faturasının tedarikçi cari hesabına alacak kaydı.</summary>
public static class PurchaseSupplierCariHelper
{
    /// <summary>
    /// Faturanın tutarı tedarikçi carisine alacak olarak yazılır (fatura para biriminde, kur ile
    /// yerel karşılığıyla). Aynı fatura için kayıt zaten varsa yeni kayıt eklenmez.
    /// </summary>
    public static async Task AddSupplierCariAsync(CyriviaDbContext ctx, PurchaseInvoice pi, CancellationToken ct = default)
    {
        var varMi = await ctx.Set<CurrentAccountTransaction>().AnyAsync(t => t.DocumentType == "PurchaseInvoice"
            && t.DocumentId == pi.Id && !t.IsDeleted, ct);
        if (varMi) return;
        var kur = pi.ExchangeRate > 0 ? pi.ExchangeRate : 1m;
        ctx.Set<CurrentAccountTransaction>().Add(new CurrentAccountTransaction
        {
            TransactionNumber = pi.InvoiceNumber,
            TransactionDate = pi.InvoiceDate,
            AccountType = CurrentAccountType.SUPPLIER,
            SupplierId = pi.SupplierId,
            TransactionType = CurrentTransactionType.PURCHASE_INVOICE,
            CreditAmount = pi.TotalAmount,
            CurrencyId = pi.CurrencyId,
            ExchangeRate = kur,
            DocumentType = "PurchaseInvoice",
            DocumentId = pi.Id,
            DocumentNumber = pi.InvoiceNumber,
            Description = $"Alış faturası {pi.InvoiceNumber}",
            OpenAmount = pi.TotalAmount,
            DueDate = pi.DueDate,
            AmountInLocalCurrency = decimal.Round(pi.TotalAmount * kur, 2)
        });
    }
}
