/*
 * Payroll payment methods; BankTransfer is 0, so an unset field of this type reads as
 * BankTransfer.
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Entities.HR;

/// <summary>
/// Ödeme yöntemi
/// </summary>
public enum PaymentMethod
{
    [Description("Banka Havalesi")]
    BankTransfer = 0,
    [Description("Nakit")]
    Cash = 1,
    [Description("Çek")]
    Check = 2
}
