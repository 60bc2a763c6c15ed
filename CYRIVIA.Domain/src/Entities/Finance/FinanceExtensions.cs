/*
 * Holds the enums for payment receipt type and status, payment method, and transfer type, status
 * and account side. Each starts at 0. Each also carries aliases that share a member's number, so
 * several names parse to one stored value.
 */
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
        [Description("Tahsilat")]
        COLLECTION = 0,
        [Description("Tediye")]
        PAYMENT = 1,
        Collection = COLLECTION,
        /// <summary>
        /// Collection and Receipt both equal COLLECTION, so three names parse to 0.
        /// </summary>
        Receipt = COLLECTION,
        Payment = PAYMENT,
    }

    public enum PaymentReceiptStatus
    {
        [Description("Taslak")]
        DRAFT = 0,
        [Description("Onaylandı")]
        CONFIRMED = 1,
        [Description("İptal")]
        CANCELLED = 2,
        Draft = DRAFT,
        Confirmed = CONFIRMED,
        /// <summary>
        /// Approved is CONFIRMED under another name, so an Approved receipt is stored as 1.
        /// </summary>
        Approved = CONFIRMED,
        Cancelled = CANCELLED,
    }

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
        /// <summary>
        /// The aliases below all map onto the six methods above. For example, Kasa is CASH (0).
        /// </summary>
        Kasa = CASH,
        BankaTransferi = BANK_TRANSFER,
        KrediKarti = CREDIT_CARD,
        /// <summary>
        /// CreditCard, POS, Pos, PosCard and KrediKarti all equal CREDIT_CARD (2).
        /// </summary>
        CreditCard = CREDIT_CARD,
        POS = CREDIT_CARD,
        Pos = CREDIT_CARD,
        PosCard = CREDIT_CARD,
        Cek = CHECK,
        Senet = PROMISSORY_NOTE,
    }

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
        /// <summary>
        /// Virman is BANK_TO_BANK (0), the default transfer type.
        /// </summary>
        Virman = BANK_TO_BANK,
    }

    public enum TransferStatus
    {
        [Description("Taslak")]
        DRAFT = 0,
        [Description("Onaylandı")]
        CONFIRMED = 1,
        [Description("İptal")]
        CANCELLED = 2,
        /// <summary>
        /// Completed is CONFIRMED under another name, value 1.
        /// </summary>
        Completed = CONFIRMED,
    }

    public enum TransferAccountType
    {
        [Description("Banka")]
        BANK = 0,
        [Description("Kasa")]
        CASH = 1,
        /// <summary>
        /// Bank and Cash equal BANK (0) and CASH (1).
        /// </summary>
        Bank = BANK,
        Cash = CASH,
    }
}
