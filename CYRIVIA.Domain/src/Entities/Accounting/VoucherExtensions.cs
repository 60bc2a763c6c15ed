/*
 * Holds two accounting setup records. BudgetItem stores planned, revised and actual amounts for
 * one account in one month and derives the variance from them. IntegrationRule links a transaction
 * from a source module to one debit account and one credit account, with a priority and an active
 * flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Domain.Entities.Accounting
{
    /// <summary>
    /// Budget Line - Bütçe satırı (hesap bazlı aylık bütçe)
    /// </summary>
    public class BudgetItem : BaseEntity
    {
        public int AccountId { get; set; }
        public int Year { get; set; }
        public int Month { get; set; }
        
        public decimal PlannedAmount { get; set; } = 0;
        public decimal RevisedAmount { get; set; } = 0;
        public decimal ActualAmount { get; set; } = 0;
        /// <summary>
        /// Variance compares actual with the revised amount, not the planned one. A positive result
        /// means actual went above revised.
        /// </summary>
        public decimal Variance => ActualAmount - RevisedAmount;
        /// <summary>
        /// This returns 0 when RevisedAmount is 0, so decimal division never sees a zero divisor.
        /// For example, actual 120 and revised 100 give a variance of 20 and 20 / 100 * 100 = 20
        /// percent.
        /// </summary>
        public decimal VariancePercent => RevisedAmount != 0 ? (Variance / RevisedAmount) * 100 : 0;
        
        public string? Notes { get; set; }
        
        // Navigation
        public virtual LedgerAccount? Account { get; set; }
        /// <summary>
        /// CostCenterId is optional and has no navigation property here, unlike Account.
        /// </summary>
        public int? CostCenterId { get; set; }
    }

    /// <summary>
    /// Integration Rule - Ticari işleme muhasebe bağlantısı
    /// </summary>
    public class IntegrationRule : BaseEntity
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string SourceModule { get; set; } // Sales, Purchase, Finance, Inventory
        public string? TransactionType { get; set; }
        
        /// <summary>
        /// DebitAccountId and CreditAccountId are the keys behind the DebitAccount and
        /// CreditAccount navigations below.
        /// </summary>
        public int DebitAccountId { get; set; }
        public int CreditAccountId { get; set; }
        
        public string? AmountField { get; set; } // Total, SubTotal, TaxAmount
        public string? Conditions { get; set; } // JSON: [{"field":"...","operator":"=","value":"..."}]
        
        public int Priority { get; set; } = 0;
        /// <summary>
        /// A new rule starts active unless IsActive is cleared.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public string? Description { get; set; }
        
        // Navigation
        public virtual LedgerAccount? DebitAccount { get; set; }
        public virtual LedgerAccount? CreditAccount { get; set; }
    }
}
