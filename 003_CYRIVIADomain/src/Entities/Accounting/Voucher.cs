using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Accounting
{
    /// <summary>
    /// Enumerations
    /// </summary>
    public enum VoucherType
    {
        /// <summary>
        /// Numbering starts at 1, so an unset voucher type does not match any member.
        /// </summary>
        [System.ComponentModel.Description("Açılış")]
        Opening = 1,
        [System.ComponentModel.Description("Standart")]
        Standard = 2,
        [System.ComponentModel.Description("Düzeltme")]
        Adjustment = 3,
        [System.ComponentModel.Description("Kapanış")]
        Closing = 4,
        [System.ComponentModel.Description("Amortisman")]
        Depreciation = 5,
        [System.ComponentModel.Description("Karşılık")]
        Provision = 6,
        [System.ComponentModel.Description("Entegrasyon")]
        Integration = 7,
    }

    /// <summary>
    /// Draft is zero, so a voucher created without an explicit status defaults to Draft.
    /// </summary>
    public enum VoucherStatus
    {
        [System.ComponentModel.Description("Taslak")]
        Draft = 0,
        [System.ComponentModel.Description("Onaylandı")]
        Posted = 1,
        [System.ComponentModel.Description("İptal Edildi")]
        Cancelled = 2,
    }

    /// <summary>
    /// Zero is Open, so a new period defaults to open unless a status is assigned.
    /// </summary>
    public enum AccountingPeriodStatus
    {
        [System.ComponentModel.Description("Açık")]
        Open = 0,
        [System.ComponentModel.Description("Kapalı")]
        Closed = 1,
        [System.ComponentModel.Description("Kilitli")]
        Locked = 2,
    }

    /// <summary>
    /// Starts at 1, so a default zero value matches no member.
    /// </summary>
    public enum BalanceDirection
    {
        [System.ComponentModel.Description("Borç")]
        Debit = 1,
        [System.ComponentModel.Description("Alacak")]
        Credit = 2,
    }
}
