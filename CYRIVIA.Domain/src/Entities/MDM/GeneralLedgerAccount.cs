using System.Collections.Generic;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Domain.Entities.MDM
{
    /// <summary>
    /// Muhasebe Hesap Plani (Chart of Accounts)
    /// TDHP uyumlu hesap planı
    /// </summary>
    public class GeneralLedgerAccount : BaseEntity
    {
        /// <summary>
        /// Hesap kodu - Unique
        /// Ornek: 100, 190, 191, 391, 600
        /// </summary>
        public string? AccountCode { get; set; }
        
        /// <summary>
        /// Hesap adi
        /// Ornek: Kasa, KDV Sonuclari, Hesaplanan KDV
        /// </summary>
        public string? AccountName { get; set; }
        
        /// <summary>
        /// Hesap sinifi (1-9)
        /// </summary>
        public int AccountClass { get; set; }
        
        /// <summary>
        /// Hesap grubu
        /// </summary>
        public int AccountGroup { get; set; }
        
        /// <summary>
        /// Self-reference: null marks a top-level account; ChildAccounts is the inverse.
        /// </summary>
        public int? ParentAccountId { get; set; }
        public string? AccountType { get; set; } // Aktif, Pasif, Karma
        public string? AccountNature { get; set; } // Borclu, Alacakli
        public int AccountLevel { get; set; } = 1;
        /// <summary>
        /// IsPostable defaults to true, so new accounts accept postings unless cleared.
        /// </summary>
        public bool IsPostable { get; set; } = true;
        public bool IsCurrencyAccount { get; set; }
        /// <summary>
        /// Kept as a currency code string, not a Currency id.
        /// </summary>
        public string? DefaultCurrencyCode { get; set; }
        public string? Description { get; set; }
        
        // Navigation
        public virtual GeneralLedgerAccount? ParentAccount { get; set; }
        public virtual ICollection<GeneralLedgerAccount> ChildAccounts { get; set; } = new List<GeneralLedgerAccount>();
    }
}
