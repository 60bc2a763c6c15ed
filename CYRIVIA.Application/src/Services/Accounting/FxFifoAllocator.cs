namespace CYRIVIA.Application.Services.Accounting;

/// <summary>
/// Dövizli tahsilat/tediyeyi makbuz dövizindeki açık faturalara en eski vadeden başlayarak (FIFO)
/// dağıtır; her pay için fatura kuruyla ve makbuz kuruyla TL karşılığı ile kur farkını verir
/// (fark = makbuz kuruyla TL − fatura kuruyla TL, bkz. <see cref="FxDifferenceResolver"/>).
/// </summary>
public static class FxFifoAllocator
{
    public sealed record OpenInvoice(int InvoiceId, string InvoiceNumber, DateTime InvoiceDate, DateTime? DueDate,
        int CurrencyId, decimal ExchangeRate, decimal TotalAmount, decimal PaidAmount, bool IsExport)
    {
        public decimal OpenAmount => TotalAmount - PaidAmount;
    }

    public sealed record Allocation(int InvoiceId, string InvoiceNumber, decimal ForeignAmount,
        decimal AmountAtInvoiceRate, decimal AmountAtReceiptRate, bool IsExportDocument, bool IsSameYear)
    {
        public decimal FxDifference => AmountAtReceiptRate - AmountAtInvoiceRate;
    }

    public static List<Allocation> Allocate(IEnumerable<OpenInvoice> invoices, decimal amount, decimal receiptRate,
        int receiptCurrencyId, int receiptYear)
    {
        var result = new List<Allocation>();
        var kalan = amount;
        foreach (var inv in invoices.Where(i => i.CurrencyId == receiptCurrencyId && i.OpenAmount > 0)
                     .OrderBy(i => i.DueDate ?? i.InvoiceDate).ThenBy(i => i.InvoiceDate).ThenBy(i => i.InvoiceId))
        {
            if (kalan <= 0) break;
            var pay = Math.Min(inv.OpenAmount, kalan);
            kalan -= pay;
            result.Add(new Allocation(inv.InvoiceId, inv.InvoiceNumber, pay,
                Math.Round(pay * inv.ExchangeRate, 2), Math.Round(pay * receiptRate, 2),
                inv.IsExport, inv.InvoiceDate.Year == receiptYear));
        }
        return result;
    }
}
