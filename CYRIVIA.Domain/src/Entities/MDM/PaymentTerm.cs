using System.ComponentModel.DataAnnotations;

namespace CYRIVIA.Domain.Entities.MDM;

/// <summary>
/// Payment terms: DueDays sets when payment is due, and the optional instalment fields spread it
/// out.
/// </summary>
public class PaymentTerm : BaseEntity
{
    /// <summary>
    /// TermCode and TermName are optional.
    /// </summary>
    public string? TermCode { get; set; }

    /// <summary>
    /// Display name of the term.
    /// </summary>
    public string? TermName { get; set; }

    /// <summary>
    /// Vade gun (ornek: 0=pesin, 30=30 gun, 60=60 gun).
    /// </summary>
    public int DueDays { get; set; }

    /// <summary>
    /// Optional description.
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Whether this is the default term.
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// Taksit sayisi: NULL=peşin, 1=peşin, 2+=taksitli
    /// </summary>
    public int? InstallmentCount { get; set; }

    /// <summary>
    /// Taksit aralığı (gün): örn. her 30 günde bir
    /// </summary>
    public int? InstallmentIntervalDays { get; set; }

    /// <summary>
    /// Erken ödeme indirimi (gün) - örn. 10 => 10 gun erken ode %2 indirim
    /// </summary>
    public int? EarlyPaymentDays { get; set; }

    /// <summary>
    /// Erken ödeme indirimi yüzdesi
    /// </summary>
    public decimal? EarlyPaymentDiscount { get; set; }
}
