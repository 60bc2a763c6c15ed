using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Finance
{
    /// <summary>
    /// Expense Payment Type - Gider Ödeme Tipi
    /// </summary>
    public enum ExpensePaymentType
    {
        /// <summary>
        /// Values are stored as numbers; the trailing comments describe where the money leaves
        /// from.
        /// </summary>
        [Description("Nakit (Kasa)")]
        CASH = 0,                    // Kasadan nakit çıkışı
        
        [Description("Banka/EFT")]
        BANK = 1,                    // Banka hesabından çıkış
        
        [Description("Cari (Satıcıya Borç)")]
        ON_ACCOUNT = 2,              // Satıcıya borçlanma
        
        /// <summary>
        /// Unlike ON_ACCOUNT, this settles against a customer account instead of creating a
        /// supplier debt.
        /// </summary>
        [Description("Cari (Müşteriden Mahsup)")]
        ON_ACCOUNT_CUSTOMER = 3,      // Müşteri cari'den mahsup
        Cash = CASH,
        Nakit = CASH,
        Bank = BANK,
        Banka = BANK,
        CurrentAccount = ON_ACCOUNT,
    }

    /// <summary>
    /// Fiş/Gider Pusulası Durumu
    /// </summary>
    public enum ExpenseVoucherStatus
    {
        /// <summary>
        /// DRAFT is zero, so a new expense voucher starts unconfirmed.
        /// </summary>
        [Description("Taslak")]
        DRAFT = 0,                   // Henüz onaylanmamış
        
        [Description("Onaylandı")]
        CONFIRMED = 1,               // Onaylanmış (muhasebeleşmiş)
        
        [Description("İptal")]
        CANCELLED = 2,                // İptal edilmiş
        Draft = DRAFT,
        Confirmed = CONFIRMED,
        Onaylandi = CONFIRMED,
        Cancelled = CANCELLED,
    }
}
