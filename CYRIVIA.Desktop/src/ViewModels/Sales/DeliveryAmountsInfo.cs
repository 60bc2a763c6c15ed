/*
 * Carries a delivery's computed subtotal, discount, grand total and tax rows, plus a count of
 * list-priced lines that drives a display flag and note.
 */
using CYRIVIA.Desktop.Controls.Invoice;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public class DeliveryAmountsInfo
{
    public decimal Subtotal { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public int ListPriceLineCount { get; set; }
    public List<TaxBreakdownRow> TaxRows { get; set; } = new();
    public bool HasListPriceLines => ListPriceLineCount > 0;
    public string ListPriceNote => $"{ListPriceLineCount} satır liste fiyatından hesaplandı";
}
