/*
 * Holds an expense voucher and its lines, where each line refers back through ExpenseVoucherId and
 * carries its own amount, tax and total. The header stores the ids of the account, cash and bank
 * movements linked to it. All totals are stored rather than summed here.
 */
using CYRIVIA.Domain.Entities.MDM;

namespace CYRIVIA.Domain.Entities.Finance;

/// <summary>Gider fişi / gider pusulası: kasadan, bankadan ya da tedarikçi carisine ödenen giderler.</summary>
public class ExpenseVoucher : BaseEntity
{
    public string VoucherNumber { get; set; } = "";
    public DateTime VoucherDate { get; set; }
    public string? Description { get; set; }
    public string? ReferenceNo { get; set; }
    public ExpensePaymentType PaymentType { get; set; }
    public ExpenseVoucherStatus Status { get; set; }
    public int? CashRegisterId { get; set; }
    public int? BankAccountId { get; set; }
    public int? SupplierId { get; set; }
    public BusinessPartner? Supplier { get; set; }
    public int? CustomerId { get; set; }
    public int? CurrencyId { get; set; }
    /// <summary>
    /// ExchangeRate starts at 1; the payment source ids are all optional, and none is required by
    /// PaymentType here.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1m;
    public decimal Subtotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrandTotal { get; set; }
    public string? Notes { get; set; }
    public bool IsAccounted { get; set; }
    public int? CurrentAccountTransactionId { get; set; }
    public int? CashTransactionId { get; set; }
    public int? BankTransactionId { get; set; }
    public ICollection<ExpenseVoucherLine> Lines { get; set; } = new List<ExpenseVoucherLine>();
}

/// <summary>Gider fişi satırı: gider hesabı, tutar ve KDV.</summary>
public class ExpenseVoucherLine : BaseEntity
{
    public int ExpenseVoucherId { get; set; }
    public ExpenseVoucher? ExpenseVoucher { get; set; }
    public int LineNumber { get; set; }
    /// <summary>
    /// The expense account is named by a code string, not by an id with a navigation property.
    /// </summary>
    public string ExpenseAccountCode { get; set; } = "";
    public string? ExpenseAccountName { get; set; }
    public string? Description { get; set; }
    public decimal Amount { get; set; }
    public int? TaxId { get; set; }
    public Tax? Tax { get; set; }
    /// <summary>
    /// TaxRate is stored beside TaxId, so a line keeps its rate as its own value, apart from the
    /// Tax record.
    /// </summary>
    public decimal TaxRate { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
    public int? CostCenterId { get; set; }
}
