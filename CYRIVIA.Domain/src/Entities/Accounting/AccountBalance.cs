/*
 * Keeps debit and credit totals for each account in each accounting period, and frozen
 * trial-balance copies of those totals. AccountBalance stores opening and period amounts and works
 * out closing totals and the net balance each time they are read. TrialBalanceSnapshot groups
 * TrialBalanceSnapshotLine rows under one period. Each of those lines holds its closing figures
 * and balance as plain settable values, not computed ones.
 */
using System;
using System.Collections.Generic;
using CYRIVIA.Domain.Entities;

namespace CYRIVIA.Domain.Entities.Accounting
{
    /// <summary>
    /// Hesap bakiyesi takibi - hesap bazli dönemsel bakiyeler
    /// </summary>
    public class AccountBalance : BaseEntity
    {
        /// <summary>
        /// AccountId and PeriodId together say which account and period these four amounts belong
        /// to.
        /// </summary>
        public int AccountId { get; set; }
        public int PeriodId { get; set; }
        
        // Bakiyeler
        public decimal OpeningDebit { get; set; } = 0;
        public decimal OpeningCredit { get; set; } = 0;
        public decimal PeriodDebit { get; set; } = 0;
        public decimal PeriodCredit { get; set; } = 0;
        /// <summary>
        /// ClosingDebit and ClosingCredit are not stored. Any change to an opening or period amount
        /// shows up in them at once.
        /// </summary>
        public decimal ClosingDebit => OpeningDebit + PeriodDebit;
        public decimal ClosingCredit => OpeningCredit + PeriodCredit;
        /// <summary>
        /// The result is total debit minus total credit, so a positive number means a debit
        /// balance. For example, opening debit 100, period debit 50, opening credit 0 and period
        /// credit 30 give 150 - 30 = 120. It always equals ClosingDebit - ClosingCredit.
        /// </summary>
        public decimal Balance => (OpeningDebit + PeriodDebit) - (OpeningCredit + PeriodCredit);
        
        public DateTime LastUpdated { get; set; }
        
        // Navigation
        public virtual LedgerAccount? Account { get; set; }
        public virtual AccountingPeriod? Period { get; set; }
    }

    /// <summary>
    /// Mizan Snapshot - Donemsel Mizan Anlik Goruntusu
    /// </summary>
    public class TrialBalanceSnapshot : BaseEntity
    {
        public string Code { get; set; } // MZ-2024-01 gibi
        public string Name { get; set; }
        public int PeriodId { get; set; }
        public DateTime GeneratedDate { get; set; }
        public int GeneratedBy { get; set; }
        
        // Toplamlar
        public decimal TotalDebit { get; set; } = 0;
        public decimal TotalCredit { get; set; } = 0;
        /// <summary>
        /// This uses exact decimal equality, so a difference of even 0.01 reports false. Two zero
        /// totals count as balanced.
        /// </summary>
        public bool IsBalanced => TotalDebit == TotalCredit;
        
        public string? Notes { get; set; }
        
        // Navigation
        public virtual AccountingPeriod? Period { get; set; }
        /// <summary>
        /// Lines starts as an empty list, so rows can be added to a new snapshot without a null
        /// check.
        /// </summary>
        public virtual ICollection<TrialBalanceSnapshotLine> Lines { get; set; } = new List<TrialBalanceSnapshotLine>();
    }

    /// <summary>
    /// Mizan Satiri
    /// </summary>
    public class TrialBalanceSnapshotLine : BaseEntity
    {
        public int SnapshotId { get; set; }
        public int AccountId { get; set; }
        public string? AccountCode { get; set; }
        public string? AccountName { get; set; }
        
        public decimal OpeningDebit { get; set; } = 0;
        public decimal OpeningCredit { get; set; } = 0;
        public decimal PeriodDebit { get; set; } = 0;
        public decimal PeriodCredit { get; set; } = 0;
        /// <summary>
        /// On a line, the closing amounts and the balance are ordinary settable fields. Nothing
        /// here keeps them equal to opening plus period, so the code that fills a line must set
        /// them too.
        /// </summary>
        public decimal ClosingDebit { get; set; } = 0;
        public decimal ClosingCredit { get; set; } = 0;
        public decimal Balance { get; set; } = 0;
        
        // Navigation
        public virtual TrialBalanceSnapshot? Snapshot { get; set; }
    }
}
