namespace CYRIVIA.Application.Interfaces.Finance;

/// <summary>
/// Gider fişi create/update isteğinden gelen tek masraf satırı.
/// </summary>
public class CreateExpenseVoucherLineDto
{
    /// <summary>Gider satırının tutarı.</summary>
    public decimal Amount { get; set; }

    public int? TaxId { get; set; }
    /// <summary>
    /// Non-nullable, so it is 0 when omitted, even if TaxId is set.
    /// </summary>
    public decimal TaxRate { get; set; }
    public int? CostCenterId { get; set; }

    /// <summary>Giderin muhasebe hesabının tam kodu.</summary>
    public string ExpenseAccountCode { get; set; } = string.Empty;

    /// <summary>Opsiyonel hesap adı.</summary>
    public string? ExpenseAccountName { get; set; }

    public string? Description { get; set; }
}
