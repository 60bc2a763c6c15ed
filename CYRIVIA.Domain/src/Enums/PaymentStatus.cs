/*
 * Tracks payment state of a document from Unpaid (0) to Overdue (3).
 */
using System.ComponentModel;

namespace CYRIVIA.Domain.Enums;

/// <summary>
/// Ödeme durumu
/// </summary>
public enum PaymentStatus
{
    [Description("Ödenmedi")]
    Unpaid = 0,
    [Description("Kısmi Ödendi")]
    PartiallyPaid = 1,
    [Description("Ödendi")]
    Paid = 2,
    [Description("Vadesi Geçti")]
    Overdue = 3,
    /// <summary>
    /// Partial equals PartiallyPaid (1) and has no Description attribute.
    /// </summary>
    Partial = PartiallyPaid,
}
