/*
 * Holds the enums for voucher kind, voucher status, accounting-period status and balance
 * direction. Several members are aliases that reuse the number of another member. An alias and its
 * original therefore parse to the same value and cannot be told apart once stored.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Accounting
{
    /// <summary>
    /// Enumerations
    /// </summary>
    public enum VoucherType
    {
        [global::System.ComponentModel.Description("Açılış")]
        Opening = 1,
        [global::System.ComponentModel.Description("Standart")]
        Standard = 2,
        [global::System.ComponentModel.Description("Düzeltme")]
        Adjustment = 3,
        [global::System.ComponentModel.Description("Kapanış")]
        Closing = 4,
        [global::System.ComponentModel.Description("Amortisman")]
        Depreciation = 5,
        [global::System.ComponentModel.Description("Karşılık")]
        Provision = 6,
        [global::System.ComponentModel.Description("Entegrasyon")]
        Integration = 7,
        /// <summary>
        /// Journal and the values after it have no Description attribute, unlike Opening through
        /// Integration. Mahsup is the same value as Journal, 8.
        /// </summary>
        Journal = 8,
        Mahsup = Journal,
        Payment = 9,
        Purchase = 10,
        SatisFaturasi = 11,
        Diger = 12,
    /// <summary>
    /// Olağan is Standard under another name, both 2.
    /// </summary>
    Olağan = Standard,
}

    public enum VoucherStatus
    {
        /// <summary>
        /// Draft is 0, so a VoucherStatus field that is never assigned reads as Draft.
        /// </summary>
        [global::System.ComponentModel.Description("Taslak")]
        Draft = 0,
        [global::System.ComponentModel.Description("Onaylandı")]
        Posted = 1,
        [global::System.ComponentModel.Description("İptal Edildi")]
        Cancelled = 2,
        /// <summary>
        /// Approved and Devreden are both Posted (1), and Iptal is Cancelled (2). A voucher saved
        /// as Approved reads back the same as one saved as Posted.
        /// </summary>
        Approved = Posted,
        Devreden = Posted,
        Iptal = Cancelled,
    }

    public enum AccountingPeriodStatus
    {
        [global::System.ComponentModel.Description("Açık")]
        Open = 0,
        [global::System.ComponentModel.Description("Kapalı")]
        Closed = 1,
        [global::System.ComponentModel.Description("Kilitli")]
        Locked = 2,
        /// <summary>
        /// Aktif is the same as Open (0), which is also the default of an unassigned
        /// AccountingPeriodStatus.
        /// </summary>
        Aktif = Open,
    }

    /// <summary>
    /// BalanceDirection starts at 1, so default(BalanceDirection), which is 0, is not a named
    /// member.
    /// </summary>
    public enum BalanceDirection
    {
        [global::System.ComponentModel.Description("Borç")]
        Debit = 1,
        [global::System.ComponentModel.Description("Alacak")]
        Credit = 2,
    }
}
