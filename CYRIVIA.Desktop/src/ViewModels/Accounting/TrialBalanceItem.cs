/*
 * Holds one account row of a trial balance with opening, period and closing debit and credit
 * amounts. It derives the net closing balance, its change against OncekiBakiye, a rounded
 * percentage change, and a display name for AccountType, which is empty for unlisted values.
 */
using System;
using CYRIVIA.Domain.Entities.Accounting;
namespace CYRIVIA.Desktop.ViewModels.Accounting
{
    public class TrialBalanceItem
    {
        public int       AccountId     { get; set; }
        public string    AccountCode   { get; set; }
        public string    AccountName   { get; set; }
        public int       Level         { get; set; }
        public AccountType AccountType { get; set; }
        public bool      IsPostable    { get; set; }
        public decimal   OpeningDebit  { get; set; }
        public decimal   OpeningCredit { get; set; }
        public decimal   PeriodDebit   { get; set; }
        public decimal   PeriodCredit  { get; set; }
        public decimal   ClosingDebit  { get; set; }
        public decimal   ClosingCredit { get; set; }
        public decimal   OncekiBakiye  { get; set; }

        // ?? Hesaplanmış alanlar ??????????????????????????????
        public decimal BuBakiye =>
            ClosingDebit - ClosingCredit;

        /// <summary>
        /// Worked example: ClosingDebit 500 and ClosingCredit 200 give BuBakiye 300, so an
        /// OncekiBakiye of 100 gives a Fark of 200.
        /// </summary>
        public decimal Fark =>
            BuBakiye - OncekiBakiye;

        /// <summary>
        /// Null when OncekiBakiye is zero, which avoids division by zero. Dividing by the absolute
        /// value keeps the sign of Fark: OncekiBakiye -200 and BuBakiye -150 give Fark 50 and 25.0.
        /// </summary>
        public decimal? FarkYuzde =>
            OncekiBakiye == 0 ? null :
            Math.Round(Fark / Math.Abs(OncekiBakiye) * 100, 1);

        /// <summary>
        /// A null percentage shows a dash. Otherwise the value is formatted with one decimal,
        /// current-culture separators and a percent sign.
        /// </summary>
        public string FarkYuzdeMetni =>
            FarkYuzde == null ? "—" :
            $"{FarkYuzde.Value:N1}%";

        /// <summary>
        /// When Fark is zero, both IsArtis and IsAzalis are false.
        /// </summary>
        public bool IsArtis  => Fark > 0;
        public bool IsAzalis => Fark < 0;

        // ?? Grup satırı alanları ?????????????????????????????
        public int     MemberCount { get; set; } = 1;
        public decimal Balance     { get; set; }

        // ?? Hesap türü açıklaması ?????????????????????????????
        public string AccountTypeName => AccountType switch
        {
            AccountType.Asset       => "Varlık",
            AccountType.Liability   => "Borç",
            AccountType.Equity      => "Özkaynak",
            AccountType.Revenue    => "Gelir",
            AccountType.Expense     => "Gider",
            AccountType.OffBalance  => "Nazım",
            _                       => ""
        };
    }
}
