/*
 * Holds the finance enums for journal entries, chart-of-account types and categories, cash and
 * bank movements, checks, current accounts, cost centers and bank accounts. Labels come from the
 * Description attribute, imported here through System.ComponentModel. Most enums start at 0, so an
 * unassigned field reads as the first member. Many add aliases: names that equal an existing
 * member and share its number. Aliases have no Description of their own.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace CYRIVIA.Domain.Entities.Finance
{
    #region Finance Enums

    /// <summary>
    /// MANUAL is 0, so an entry with no source set reads as manual.
    /// </summary>
    public enum JournalEntrySource
    {
        [Description("Manuel")]
        MANUAL = 0,
        [Description("Satis Faturasi")]
        SALES_INVOICE = 1,
        [Description("Alis Faturasi")]
        PURCHASE_INVOICE = 2,
        [Description("Banka Hareketi")]
        BANK_TRANSACTION = 3,
        [Description("Kasa Hareketi")]
        CASH_TRANSACTION = 4,
        [Description("Bordro")]
        PAYROLL = 5,
        [Description("Amortisman")]
        DEPRECIATION = 6,
        [Description("Stok Maliyet")]
        INVENTORY = 7,
        [Description("Diger")]
        OTHER = 8
    }

    /// <summary>
    /// The numbers 0, 1 and 2 mean draft, posted and cancelled, the same as VoucherStatus Draft,
    /// Posted and Cancelled. The two are still separate types that need a cast between them.
    /// </summary>
    public enum JournalEntryStatus
    {
        [Description("Taslak")]
        DRAFT = 0,
        [Description("Muhasebelesti")]
        POSTED = 1,
        [Description("Iptal")]
        CANCELLED = 2
    }

    /// <summary>
    /// REVERSAL is 4 and is the last entry type.
    /// </summary>
    public enum JournalEntryType
    {
        [Description("Genel Yevmiye")]
        GENERAL = 0,
        [Description("Acilis Fisi")]
        OPENING = 1,
        [Description("Kapanis Fisi")]
        CLOSING = 2,
        [Description("Duzeltme Fisi")]
        ADJUSTMENT = 3,
        [Description("Ters Kayit")]
        REVERSAL = 4
    }

    /// <summary>
    /// This AccountType counts from 0 and has no off-balance member, while Accounting.AccountType
    /// counts from 1 and has OffBalance as 9. A stored number means different things in each: 1 is
    /// LIABILITY here but Asset there.
    /// </summary>
    public enum AccountType
    {
        [Description("Varlık")]
        ASSET = 0,
        [Description("Borç")]
        LIABILITY = 1,
        [Description("Özkaynaklar")]
        EQUITY = 2,
        [Description("Gelir")]
        REVENUE = 3,
        [Description("Gider")]
        EXPENSE = 4
    }

    /// <summary>
    /// OFF_BALANCE_SHEET (8) is a category here, even though this file's AccountType has no
    /// matching member.
    /// </summary>
    public enum AccountCategory
    {
        [Description("Dönen Varlıklar")]
        CURRENT_ASSETS = 0,
        [Description("Duran Varlıklar")]
        NON_CURRENT_ASSETS = 1,
        [Description("Kısa Vadeli Borçlar")]
        CURRENT_LIABILITIES = 2,
        [Description("Uzun Vadeli Borçlar")]
        NON_CURRENT_LIABILITIES = 3,
        [Description("Özkaynaklar")]
        EQUITY = 4,
        [Description("Gelirler")]
        REVENUE = 5,
        [Description("Satışların Maliyeti")]
        COST_OF_SALES = 6,
        [Description("Giderler")]
        OTHER_EXPENSES = 7,
        [Description("Nazım Hesaplar")]
        OFF_BALANCE_SHEET = 8
    }

    /// <summary>
    /// DEBIT is 0 and CREDIT is 1, while BalanceDirection uses 1 and 2 for the same pair.
    /// </summary>
    public enum AccountNature
    {
        [Description("Borç")]
        DEBIT = 0,           // Borç
        [Description("Alacak")]
        CREDIT = 1           // Alacak
    }

    /// <summary>
    /// OPENING is 10, the highest cash transaction type.
    /// </summary>
    public enum CashTransactionType
    {
        [Description("Tahsilat")]
        COLLECTION = 0,      // Tahsilat
        [Description("Tediye")]
        PAYMENT = 1,         // Tediye
        [Description("Gelir")]
        INCOME = 2,          // Gelir
        [Description("Gider")]
        EXPENSE = 3,         // Gider
        [Description("Bankaya Yatırma")]
        BANK_DEPOSIT = 4,    // Bankaya Yatırma
        [Description("Bankadan Çekme")]
        BANK_WITHDRAWAL = 5, // Bankadan Çekme
        [Description("Virman Giriş")]
        TRANSFER_IN = 6,     // Virman Giriş
        [Description("Virman Çıkış")]
        TRANSFER_OUT = 7,    // Virman Çıkış
        [Description("Avans")]
        ADVANCE = 8,         // Avans
        [Description("Avans İade")]
        ADVANCE_RETURN = 9,  // Avans İade
        [Description("Açılış")]
        OPENING = 10,         // Açılış Bakiyesi
        /// <summary>
        /// DirectOutflow is EXPENSE under another name, so parsing "DirectOutflow" gives 3.
        /// </summary>
        DirectOutflow = EXPENSE,
    }

    /// <summary>
    /// The named types run from 0 to 12, and three aliases follow after OTHER.
    /// </summary>
    public enum BankTransactionType
    {
        [Description("Yatırma")]
        DEPOSIT = 0,         // Yatırma
        [Description("Çekme")]
        WITHDRAWAL = 1,      //Çekme
        [Description("Gelen Transfer")]
        TRANSFER_IN = 2,     // Gelen Transfer
        [Description("Giden Transfer")]
        TRANSFER_OUT = 3,    // Giden Transfer
        [Description("Çek Tahsilat")]
        CHECK_DEPOSIT = 4,   // Çek Tahsilat
        [Description("Çek Ödeme")]
        CHECK_PAYMENT = 5,   // Çek Ödeme
        [Description("Faiz")]
        INTEREST = 6,        // Faiz
        [Description("Masraf/Komisyon")]
        FEE = 7,             // Masraf/Komisyon
        [Description("POS Tahsilat")]
        POS_COLLECTION = 8,  // POS Tahsilat
        [Description("Gelen EFT")]
        EFT_IN = 9,          // Gelen EFT
        [Description("Giden EFT")]
        EFT_OUT = 10,        // Giden EFT
        [Description("Otomatik Ödeme")]
        DIRECT_DEBIT = 11,   // Otomatik Ödeme
        [Description("Diğer")]
        OTHER = 12,           // Diğer
        /// <summary>
        /// Deposit, Withdrawal and PosSettlement are DEPOSIT (0), WITHDRAWAL (1) and POS_COLLECTION
        /// (8) under other names.
        /// </summary>
        Deposit = DEPOSIT,
        Withdrawal = WITHDRAWAL,
        PosSettlement = POS_COLLECTION,
    }

    /// <summary>
    /// CHECK is 0, so an unset CheckType reads as CHECK, not PROMISSORY_NOTE.
    /// </summary>
    public enum CheckType
    {
        [Description("Çek")]
        CHECK = 0,           // Çek
        [Description("Senet")]
        PROMISSORY_NOTE = 1  // Senet
    }

    public enum CheckDirection
    {
        [Description("Alınan")]
        RECEIVED = 0,        // Alınan
        [Description("Verilen")]
        ISSUED = 1,           // Verilen
        /// <summary>
        /// Alindi is RECEIVED (0). CheckStatus also has an Alindi, which is 0 there as well, but it
        /// belongs to a different type.
        /// </summary>
        Alindi = RECEIVED,
    }

    /// <summary>
    /// The named statuses run from 0 to 7. The aliases after them map other names onto those same
    /// eight values.
    /// </summary>
    public enum CheckStatus
    {
        [Description("Portföyde")]
        IN_PORTFOLIO = 0,    // Portföyde
        [Description("Takasta")]
        IN_COLLECTION = 1,   // Takasta
        [Description("Tahsil Edildi")]
        COLLECTED = 2,       // Tahsil Edildi
        [Description("Ciro Edildi")]
        ENDORSED = 3,        // Ciro Edildi
        [Description("Ödendi")]
        PAID = 4,            // Ödendi
        [Description("Karşılıksız")]
        RETURNED = 5,        // Karşılıksız
        [Description("İptal")]
        CANCELLED = 6,       // İptal
        [Description("Takipte")]
        IN_LEGAL = 7,         // Takipte
        /// <summary>
        /// Portfolio and Alindi both equal IN_PORTFOLIO, so three names parse to 0.
        /// </summary>
        Portfolio = IN_PORTFOLIO,
        Alindi = IN_PORTFOLIO,
        TahsileVerildi = IN_COLLECTION,
        Tahsil = COLLECTED,
        Ciro = ENDORSED,
        Odendi = PAID,
        Karsiliksiz = RETURNED,
        Takipte = IN_LEGAL,
    }

    /// <summary>
    /// CUSTOMER is 0 and SUPPLIER is 1, and Customer and Supplier below are the same two values.
    /// </summary>
    public enum CurrentAccountType
    {
        [Description("Musteri")]
        CUSTOMER = 0,        // Müşteri
        [Description("Tedarikci")]
        SUPPLIER = 1,         // Tedarikçi
        Customer = CUSTOMER,
        Supplier = SUPPLIER,
    }

    /// <summary>
    /// The named transaction types run from 0 to 15, and five aliases follow after OTHER.
    /// </summary>
    public enum CurrentTransactionType
    {
        [Description("Satis Faturasi")]
        SALES_INVOICE = 0,   // Satış Faturası
        [Description("Satis Iadesi")]
        SALES_RETURN = 1,    // Satış İadesi
        [Description("Musteri Tahsilat")]
        CUSTOMER_PAYMENT = 2,// Müşteri Tahsilat
        [Description("Musteri Iade Odeme")]
        CUSTOMER_REFUND = 3, // Müşteri İade Ödeme
        [Description("Musteri Ceki")]
        CUSTOMER_CHECK = 4,  // Müşteri Çeki
        [Description("Alis Faturasi")]
        PURCHASE_INVOICE = 5,// Alış Faturası
        [Description("Alis Iadesi")]
        PURCHASE_RETURN = 6, // Alış İadesi
        [Description("Tedarikci Odeme")]
        SUPPLIER_PAYMENT = 7,// Tedarikçi Ödeme
        [Description("Tedarikci Iade")]
        SUPPLIER_REFUND = 8, // Tedarikçi İade
        [Description("Tedarikci Ceki")]
        SUPPLIER_CHECK = 9,  // Tedarikçi Çeki
        [Description("Acilis Bakiyesi")]
        OPENING_BALANCE = 10,// Açılış Bakiyesi
        [Description("Duzeltme")]
        ADJUSTMENT = 11,     // Düzeltme
        [Description("Borc Dekontu")]
        DEBIT_NOTE = 12,     // Borç Dekontu
        [Description("Alacak Dekontu")]
        CREDIT_NOTE = 13,    // Alacak Dekontu
        [Description("Faiz")]
        INTEREST = 14,       // Faiz
        [Description("Diger")]
        OTHER = 15,           // Diğer
        /// <summary>
        /// Invoice and PurchaseInvoice both equal PURCHASE_INVOICE (5), SalesInvoice equals
        /// SALES_INVOICE (0), Collection is 2 and Payment is 7. Invoice therefore means a purchase
        /// invoice, not a sales one.
        /// </summary>
        Collection = CUSTOMER_PAYMENT,
        Payment = SUPPLIER_PAYMENT,
        Invoice = PURCHASE_INVOICE,
        SalesInvoice = SALES_INVOICE,
        PurchaseInvoice = PURCHASE_INVOICE,
    }

    /// <summary>
    /// DEPARTMENT is 0, so a cost center with no type set reads as a department.
    /// </summary>
    public enum CostCenterType
    {
        [Description("Departman")]
        DEPARTMENT = 0,      // Departman
        [Description("Proje")]
        PROJECT = 1,         // Proje
        [Description("Sube")]
        BRANCH = 2,          // Şube
        [Description("Ürün Hattı")]
        PRODUCT_LINE = 3,    // Ürün Hattı
        [Description("Diger")]
        OTHER = 4            // Diğer
    }

    /// <summary>
    /// CHECKING is 0 and FOREIGN is 4, the last of the five account kinds.
    /// </summary>
    public enum BankAccountType
    {
        [Description("Vadesiz Hesap")]
        CHECKING = 0,        // Vadesiz
        
        [Description("Vadeli Hesap")]
        SAVINGS = 1,         // Vadeli
        
        [Description("Kredi Hesabi")]
        CREDIT_LINE = 2,     // Kredi hesabı/ KKHB
        
        [Description("POS Hesabi")]
        POS = 3,             // POS hesabı
        
        [Description("Doviz Hesabi")]
        FOREIGN = 4          // Döviz hesabı
    }
    #endregion
}
