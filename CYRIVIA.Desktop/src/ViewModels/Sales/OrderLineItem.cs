/*
 * Defines an immutable sales order line holding product, quantity, price, discount, tax and
 * shipped or invoiced figures, all set only through the constructor.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    /// <summary>
    /// As a positional record it compares by value, and the three trailing discounts default to 0,
    /// so callers may leave them out.
    /// </summary>
    public record OrderLineItem(
        int LineNumber,
            int ProductId,
            string ProductCode,
            string ProductName,
            decimal OrderedQuantity,
            string UnitName,
            decimal UnitPrice,
            decimal DiscountAmount,
            decimal TaxAmount,
            decimal LineTotal,
            decimal ShippedQuantity,
            decimal InvoicedQuantity,
            decimal RemainingQuantity,
    decimal Discount1 = 0,
    decimal Discount2 = 0,
    decimal Discount3 = 0
        );
}
