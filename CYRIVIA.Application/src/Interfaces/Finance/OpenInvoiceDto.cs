/*
 * Holds the read models for a customer's unpaid sales invoices. Each OpenInvoiceDto works out its
 * open amount and overdue days on every read. CustomerOpenSummary groups a list of them with
 * stored totals, and CreateReceiptForInvoiceRequest carries a receipt to be posted against one
 * invoice.
 */
namespace CYRIVIA.Application.Interfaces.Finance;

/// <summary>Müşterinin ödenmemiş satış faturalarından birinin açık kısmı.</summary>
public class OpenInvoiceDto
{
    public int InvoiceId { get; set; }
    public string InvoiceNumber { get; set; } = "";
    public DateTime InvoiceDate { get; set; }
    public DateTime? DueDate { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal PaidAmount { get; set; }

    /// <summary>TotalAmount - PaidAmount.</summary>
    public decimal OpenAmount => TotalAmount - PaidAmount;

    public int CurrencyId { get; set; }
    public decimal ExchangeRate { get; set; } = 1m;
    public bool IsExport { get; set; }

    /// <summary>Vade geçtiyse gün cinsinden (bugünden); yoksa 0.</summary>
    public int OverdueDays => DueDate.HasValue && DueDate.Value.Date < DateTime.Today
        ? (DateTime.Today - DueDate.Value.Date).Days
        : 0;

    /// <summary>
    /// True only when the due date's day is before today, with both read from DateTime.Today on
    /// each access. A null due date, or one due today, gives 0 overdue days and so false; a date
    /// due three days ago gives 3.
    /// </summary>
    public bool IsOverdue => OverdueDays > 0;
}

/// <summary>Müşterinin toplam açık bakiyesi.</summary>
public class CustomerOpenSummary
{
    public List<OpenInvoiceDto> OpenInvoices { get; set; } = new();
    /// <summary>
    /// These totals are stored, not computed from OpenInvoices, so whoever fills the summary must
    /// keep them in step with the list.
    /// </summary>
    public decimal TotalOpen { get; set; }
    public decimal OverdueTotal { get; set; }
    public DateTime? OldestDueDate { get; set; }
    public int MaxOverdueDays { get; set; }
}

/// <summary>Belirli bir faturaya karşı alacak fişi oluşturma isteği.</summary>
public class CreateReceiptForInvoiceRequest
{
    public int InvoiceId { get; set; }
    public int CustomerId { get; set; }
    public decimal Amount { get; set; }
    public Domain.Entities.Finance.PaymentMethod PaymentMethod { get; set; }
    public int? BankAccountId { get; set; }
    public int? CashRegisterId { get; set; }
    public int? CurrencyId { get; set; }
    public decimal ExchangeRate { get; set; } = 1m;
    public DateTime ReceiptDate { get; set; } = DateTime.Today;
    public decimal CommissionAmount { get; set; }
    public string? Notes { get; set; }
    public bool AutoConfirm { get; set; } = true;
}
