/*
 * Result shapes for checking migrated data against the VALRETOR source: a connection test with
 * record counts, a balance check with per-partner and per-account rows, and a category report. The
 * difference and match properties are computed on every read from stored values, always as source
 * minus CYRIVIA. Every other flag and count is set by whoever fills the object. Nothing here keeps
 * paired flags or lists in step with each other.
 */
namespace CYRIVIA.Application.DTOs.Migration;

/// <summary>
/// Kaynak (VALRETOR) veritabanına bağlantı denemesinin sonucu.
/// </summary>
public class ConnectionTestResult
{
    /// <summary>
    /// IsSuccess and IsConnected are separate settable flags; neither is derived from the other or
    /// from Message.
    /// </summary>
    public bool IsSuccess { get; set; }
    public bool IsConnected { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ErrorDetails { get; set; }
    public string? DatabaseVersion { get; set; }
    public int TableCount { get; set; }
    /// <summary>
    /// These top-level counts are separate from the same-named counts inside Statistics, and
    /// Statistics may stay null.
    /// </summary>
    public int TotalProducts { get; set; }
    public int TotalCustomers { get; set; }
    public int TotalSuppliers { get; set; }
    public MigrationStatistics? Statistics { get; set; }
}

/// <summary>
/// Kaynak veritabanındaki kayıt sayıları; okunamayan tablo 0 sayılır.
/// </summary>
public class MigrationStatistics
{
    public int TotalProducts { get; set; }
    public int TotalCustomers { get; set; }
    public int TotalSuppliers { get; set; }
    public int TotalGroups { get; set; }
    public int TotalWarehouses { get; set; }
    public int TotalProductionRecords { get; set; }
    public int TotalProductionGroups { get; set; }
    public int TotalProductionLines { get; set; }
    public int TotalRecipes { get; set; }
    public int TotalRecipeDetails { get; set; }
    public int TotalCustomerProducts { get; set; }
    public int TotalDiscounts { get; set; }
    public int TotalAccounts { get; set; }
    public int TotalAccountOpenings { get; set; }
    public int TotalCurrentAccountOpenings { get; set; }
    public int TotalJournalHeaders { get; set; }
    public int TotalJournalDetails { get; set; }
    public int TotalSalesHeaders { get; set; }
    public int TotalSalesLines { get; set; }
    public int TotalPurchaseHeaders { get; set; }
    public int TotalPurchaseLines { get; set; }
    public int TotalStockMovements { get; set; }
    public int TotalTransfers { get; set; }
    public int TotalExpenses { get; set; }
    public int TotalPaymentReceipts { get; set; }
    public int TotalCollectionReceipts { get; set; }
    public int TotalReceivedChecks { get; set; }
    public int TotalIssuedChecks { get; set; }
    public int TotalCheckResults { get; set; }
}

/// <summary>
/// Aktarılan bakiyelerin kaynakla karşılaştırılması: cari bazında farklar, modül karşılaştırmaları
/// ve dosyadan okunan toplamlarla mutabakat.
/// </summary>
public class MigrationBalanceVerificationResult
{
    /// <summary>
    /// IsSuccess/Success and Message/ErrorMessage are independent pairs; setting one never changes
    /// the other.
    /// </summary>
    public bool IsSuccess { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? ErrorMessage { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();

    public DateTime StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime VerifiedAt { get; set; }

    /// <summary>
    /// This group and the TotalPartners/MatchCount group below are parallel, stored counters; none
    /// of them is counted from Discrepancies or Items.
    /// </summary>
    public int TotalPartnersVerified { get; set; }
    public int PartnersWithMatchingBalance { get; set; }
    public int PartnersWithDiscrepancy { get; set; }
    public List<PartnerBalanceVerification> Discrepancies { get; set; } = new();

    public int TotalPartners { get; set; }
    public int MatchCount { get; set; }
    public int MismatchCount { get; set; }
    public decimal TotalDebitDiff { get; set; }
    public decimal TotalCreditDiff { get; set; }
    public List<PartnerBalanceVerification> Items { get; set; } = new();

    public List<MigrationBalanceComparisonDto> Comparisons { get; set; } = new();

    /// <summary>
    /// These file-versus-database totals are double, unlike the decimal amounts elsewhere, so they
    /// can carry binary rounding.
    /// </summary>
    public double ExcelDemuTotal { get; set; }
    public double ExcelSacTotal { get; set; }
    public double DbDemuTotal { get; set; }
    public double DbSacTotal { get; set; }
    public double DemuTotalDifference { get; set; }
    public double SacTotalDifference { get; set; }
    public double MissingNegativeDemu { get; set; }
    public double MissingNegativeSac { get; set; }
    public double MissingNegativeKdv { get; set; }
}

/// <summary>
/// Bir carinin kaynak ve CYRIVIA borç/alacak toplamları. Farklar kaynak eksi CYRIVIA'dır;
/// 0,01'den küçük bakiye farkı eşleşme sayılır.
/// </summary>
public class PartnerBalanceVerification
{
    public string ValretorCode { get; set; } = string.Empty;
    public int ValretorCariKod { get; set; }
    public int? CyriviaPartnerId { get; set; }
    public string PartnerName { get; set; } = string.Empty;
    public string? Description { get; set; }

    public decimal ValretorTotalDebit { get; set; }
    public decimal ValretorTotalCredit { get; set; }
    public decimal CyriviaTotalDebit { get; set; }
    public decimal CyriviaTotalCredit { get; set; }

    /// <summary>
    /// These balance fields are stored only; DebitDiff, CreditDiff, BalanceDiff and IsMatch use the
    /// total debit and credit fields, not these.
    /// </summary>
    public decimal ValretorBorcBakiyesi { get; set; }
    public decimal ValretorAlacakBakiyesi { get; set; }
    public decimal CyriviaBorcBakiyesi { get; set; }
    public decimal CyriviaAlacakBakiyesi { get; set; }

    /// <summary>
    /// Example: debits 100 vs 90 give DebitDiff 10, credits 50 vs 45 give CreditDiff 5, so
    /// BalanceDiff is 5 and IsMatch is false; with BalanceDiff 0.005 IsMatch is true.
    /// </summary>
    public decimal DebitDiff => ValretorTotalDebit - CyriviaTotalDebit;
    public decimal CreditDiff => ValretorTotalCredit - CyriviaTotalCredit;
    public decimal BalanceDiff => DebitDiff - CreditDiff;
    public bool IsMatch => Math.Abs(BalanceDiff) < 0.01m;
}

/// <summary>Bir hesabın eski sistemdeki ve yeni sistemdeki bakiyesi ile hareket toplamı.</summary>
public class MigrationBalanceComparisonDto
{
    public string AccountType { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal LegacyBalance { get; set; }
    public decimal NewBalance { get; set; }
    /// <summary>
    /// Difference, TransactionDifference and IsMatch are stored values; nothing in this type
    /// computes them from the balances.
    /// </summary>
    public decimal Difference { get; set; }
    public decimal NewTransactionSum { get; set; }
    public decimal TransactionDifference { get; set; }
    public bool IsMatch { get; set; }
}

/// <summary>Karşılaştırma satırının sonucu.</summary>
public enum VerificationStatus
{
    Match,
    Mismatch,
    Info
}

/// <summary>
/// Cari/veri doğrulama raporunun bir kategorisi: kaynak ve CYRIVIA adet/borç/alacak değerleri ve farkları.
/// </summary>
public class VerificationCategory
{
    public string Key { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    /// <summary>
    /// Title is an alias over CategoryName: setting either changes what both return.
    /// </summary>
    public string Title
    {
        get => CategoryName;
        set => CategoryName = value;
    }
    public int ValretorCount { get; set; }
    public decimal ValretorDebit { get; set; }
    public decimal ValretorCredit { get; set; }
    public int CyriviaCount { get; set; }
    public decimal CyriviaDebit { get; set; }
    public decimal CyriviaCredit { get; set; }
    /// <summary>
    /// Positive deltas mean the source holds more; e.g. ValretorCount 12 and CyriviaCount 10 give
    /// DeltaCount 2.
    /// </summary>
    public int DeltaCount => ValretorCount - CyriviaCount;
    public decimal DeltaDebit => ValretorDebit - CyriviaDebit;
    public decimal DeltaCredit => ValretorCredit - CyriviaCredit;
    /// <summary>
    /// These values have no delta property and do not affect Status.
    /// </summary>
    public decimal ValretorValue { get; set; }
    public decimal CyriviaValue { get; set; }
    public string? Source { get; set; }
    public string? Note { get; set; }
    public VerificationStatus Status { get; set; }
    /// <summary>
    /// The setter can only give Match or Mismatch, so Info is never set through Matched; reading
    /// Matched on an Info row returns false.
    /// </summary>
    public bool Matched
    {
        get => Status == VerificationStatus.Match;
        set => Status = value ? VerificationStatus.Match : VerificationStatus.Mismatch;
    }
    /// <summary>
    /// Any status other than Match or Mismatch, including Info, shows the info icon.
    /// </summary>
    public string StatusIcon => Status switch
    {
        VerificationStatus.Match => "✓",
        VerificationStatus.Mismatch => "✗",
        _ => "ℹ"
    };
}

/// <summary>
/// Bir cari (ya da tüm veri) için kaynak ile CYRIVIA karşılaştırma raporu.
/// </summary>
public class MigrationVerificationReport
{
    /// <summary>
    /// Set to local time when the report object is constructed, not when its categories are filled.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.Now;
    public string? ValretorCode { get; set; }
    public List<VerificationCategory> Categories { get; set; } = new();
    /// <summary>
    /// These counts scan Categories on every read; HasMismatch ignores Info rows.
    /// </summary>
    public int MatchCount => Categories.Count(c => c.Status == VerificationStatus.Match);
    public int MismatchCount => Categories.Count(c => c.Status == VerificationStatus.Mismatch);
    public int InfoCount => Categories.Count(c => c.Status == VerificationStatus.Info);
    public bool HasMismatch => MismatchCount > 0;

    /// <summary>
    /// These summary fields are stored, not derived from Categories, so AllSummaryTotalsMatched can
    /// disagree with HasMismatch.
    /// </summary>
    public int ValretorDistinctChnoCount { get; set; }
    public int CyriviaDistinctChnoCount { get; set; }
    public int MissingInCyriviaCount { get; set; }
    public int OrphanInCyriviaCount { get; set; }
    public bool AllSummaryTotalsMatched { get; set; }
}
