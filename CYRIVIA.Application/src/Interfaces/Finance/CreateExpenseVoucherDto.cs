/*
 * Carries the input for creating an expense voucher: a header with payment, account and party
 * references plus a list of expense lines. The date defaults to today, the exchange rate to 1, and
 * Lines to an empty list.
 */
using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Application.Interfaces.Finance;

public class CreateExpenseVoucherDto
{
    public DateTime VoucherDate { get; set; } = DateTime.Today;
    public string? Description { get; set; }
    public string? ReferenceNo { get; set; }
    public ExpensePaymentType PaymentType { get; set; }
    public int? CashRegisterId { get; set; }
    public int? BankAccountId { get; set; }
    public int? SupplierId { get; set; }
    public int? CustomerId { get; set; }
    public int? CurrencyId { get; set; }
    public decimal ExchangeRate { get; set; } = 1;
    public string? Notes { get; set; }
    public List<CreateExpenseVoucherLineDto> Lines { get; set; } = new();
}
