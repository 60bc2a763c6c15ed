using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Finance
{
    /// <summary>
    /// Payment Receipt Type
    /// </summary>
    public enum PaymentReceiptType
    {
        /// <summary>
        /// Zero is a collection, so an unset receipt type reads as incoming money.
        /// </summary>
        [Description("Tahsilat")]
        COLLECTION = 0,
        [Description("Tediye")]
        PAYMENT = 1,
    }

    /// <summary>
    /// DRAFT is zero, so a new receipt starts as a draft by default.
    /// </summary>
    public enum PaymentReceiptStatus
    {
        [Description("Taslak")]
        DRAFT = 0,
        [Description("Onaylandı")]
        CONFIRMED = 1,
        [Description("İptal")]
        CANCELLED = 2,
    }

    /// <summary>
    /// CHECK and PROMISSORY_NOTE mirror the CheckType enum but with different numbers.
    /// </summary>
    public enum PaymentMethod
    {
        [Description("Nakit")]
        CASH = 0,
        [Description("Banka Havale/EFT")]
        BANK_TRANSFER = 1,
        [Description("Kredi Kartı")]
        CREDIT_CARD = 2,
        [Description("Çek")]
        CHECK = 3,
        [Description("Senet")]
        PROMISSORY_NOTE = 4,
        [Description("Diğer")]
        OTHER = 5,
    }

    /// <summary>
    /// Each name gives source then target; the first word is the side money leaves.
    /// </summary>
    public enum TransferType
    {
        [Description("Bankalar Arası")]
        BANK_TO_BANK = 0,
        [Description("Bankadan Kasaya")]
        BANK_TO_CASH = 1,
        [Description("Kasadan Bankaya")]
        CASH_TO_BANK = 2,
        [Description("Kasalar Arası")]
        CASH_TO_CASH = 3,
    }

    public enum TransferStatus
    {
        [Description("Taslak")]
        DRAFT = 0,
        [Description("Onaylandı")]
        CONFIRMED = 1,
        [Description("İptal")]
        CANCELLED = 2,
    }

    /// <summary>
    /// BANK is zero, so an unset account type reads as a bank.
    /// </summary>
    public enum TransferAccountType
    {
        [Description("Banka")]
        BANK = 0,
        [Description("Kasa")]
        CASH = 1,
    }
}
