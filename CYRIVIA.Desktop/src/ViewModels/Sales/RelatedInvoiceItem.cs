/*
 * Holds an invoice summary record plus a comparer that matches items by Id alone, ignoring number,
 * date, amount and status.
 */
namespace CYRIVIA.Desktop.ViewModels.Sales;

public record RelatedInvoiceItem(
    int Id,
    string InvoiceNumber,
    DateTime InvoiceDate,
    decimal TotalAmount,
    string StatusText);

internal class RelatedInvoiceItemComparer : IEqualityComparer<RelatedInvoiceItem>
{
    public bool Equals(RelatedInvoiceItem? x, RelatedInvoiceItem? y)
    {
        // Two nulls count as equal; a null against any item does not.
        return x?.Id == y?.Id;
    }

    public int GetHashCode(RelatedInvoiceItem obj)
    {
        return obj.Id.GetHashCode();
    }
}
