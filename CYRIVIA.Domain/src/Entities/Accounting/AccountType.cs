/*
 * Lists the account types of the chart of accounts, each with a Turkish display label in a
 * Description attribute. Values start at 1 and jump to 9 for off-balance accounts.
 * Finance.AccountType uses different numbers for the same names.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities.Finance;

namespace CYRIVIA.Domain.Entities.Accounting
{
    /// <summary>
    /// Enumerations for Chart of Accounts
    /// </summary>
    public enum AccountType
    {
        [global::System.ComponentModel.Description("Varlık")]
        Asset = 1,
        [global::System.ComponentModel.Description("Borç")]
        Liability = 2,
        [global::System.ComponentModel.Description("Özkaynaklar")]
        Equity = 3,
        [global::System.ComponentModel.Description("Gelir")]
        Revenue = 4,
        [global::System.ComponentModel.Description("Gider")]
        Expense = 5,
        /// <summary>
        /// OffBalance is 9, so the numbers 6 to 8 are not named.
        /// </summary>
        [global::System.ComponentModel.Description("Nazım Hesaplar")]
        OffBalance = 9,
    }
}
