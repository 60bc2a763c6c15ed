/*
 * Carries one receipt request that groups several payment lines under a single customer or
 * supplier header. Its defaults are today's date, an exchange rate of 1, automatic confirmation
 * switched on, and an empty line list.
 */
using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Application.Interfaces.Finance;

public class MultiLineReceiptRequest
{
    public PaymentReceiptType ReceiptType { get; set; }
    public int? CustomerId { get; set; }
    public int? SupplierId { get; set; }
    public int? CurrencyId { get; set; }
    public decimal ExchangeRate { get; set; } = 1m;
    public DateTime ReceiptDate { get; set; } = DateTime.Today;
    public bool AutoConfirm { get; set; } = true;
    public string? Description { get; set; }
    public string? Notes { get; set; }
    public string? ClientRequestKey { get; set; }
    public string? SourceChannel { get; set; }
    public List<MultiLineReceiptLineDto> Lines { get; set; } = new();
}
