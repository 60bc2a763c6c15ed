/*
 * Holds one purchase invoice line as plain positional values; nothing here computes or checks
 * totals, tax or discounts.
 */
using System.Text.Json;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Discount1 defaults to 0m, so callers may leave it out.
/// </summary>
public record PurchaseInvoiceDetailLineItem(
    int LineNumber,
    int? ProductId,
    string ProductCode,
    string ProductName,
    string? Description,
    string AccountCode,
    decimal Quantity,
    string UnitName,
    decimal UnitPrice,
    decimal DiscountAmount,
    decimal TaxRate,
    decimal TaxAmount,
    decimal LineTotal,
    decimal Discount1 = 0m);
