/*
 * Declares customer credit management and its data shapes: a credit check that yields a decision,
 * limit changes, blocking, risk scoring and credit history. It also covers increase requests,
 * collateral, and reports on single customers and on risky customers.
 */
using CYRIVIA.Application.Common;

namespace CYRIVIA.Application.Interfaces.Sales;

/// <summary>
/// Müşteri kredi yönetimi: kredi kontrolü, limit, blokaj, risk skoru ve kredi raporu.
/// </summary>
public interface ICreditService
{
    /// <summary>
    /// Takes the customer and the amount of the pending order, and returns a CreditCheckResult
    /// inside a Result.
    /// </summary>
    Task<Result<CreditCheckResult>> CheckCreditAsync(int customerId, decimal orderAmount, CancellationToken ct = default);
    Task<Result> UpdateCreditLimitAsync(int customerId, decimal newLimit, string reason, int userId, CancellationToken ct = default);
    Task<Result<RiskScoreDto>> CalculateRiskScoreAsync(int customerId, CancellationToken ct = default);
    /// <summary>
    /// unblockDate is nullable, so a block can be placed without an end date.
    /// </summary>
    Task<Result> BlockCustomerAsync(int customerId, string reason, DateTime? unblockDate, int userId, CancellationToken ct = default);
    Task<Result> UnblockCustomerAsync(int customerId, string reason, int userId, CancellationToken ct = default);
    Task<Result<List<CreditHistoryDto>>> GetCreditHistoryAsync(int customerId, CancellationToken ct = default);
    Task<Result<int>> RequestCreditIncreaseAsync(CreditIncreaseRequestDto request, int userId, CancellationToken ct = default);
    Task<Result<List<CreditIncreaseRequestDto>>> GetPendingCreditRequestsAsync(CancellationToken ct = default);
    /// <summary>
    /// approved selects approval or rejection of the request named by requestId, and notes is a
    /// non-nullable string.
    /// </summary>
    Task<Result> ProcessCreditRequestAsync(int requestId, bool approved, string notes, int userId, CancellationToken ct = default);
    Task<Result<int>> AddCollateralAsync(CollateralDto collateral, int userId, CancellationToken ct = default);
    Task<Result<CustomerCreditReportDto>> GetCreditReportAsync(int customerId, CancellationToken ct = default);
    Task<Result<List<RiskyCustomerDto>>> GetRiskyCustomersAsync(CancellationToken ct = default);
}

/// <summary>Kredi kontrolü kararı.</summary>
public enum CreditDecision
{
    Approve,
    Warning,
    Block,
    /// <summary>
    /// BlockAll is a fourth value beyond Block, so code that switches on the decision must handle
    /// all four values.
    /// </summary>
    BlockAll
}

/// <summary>
/// Holds a credit check's figures and outcome. AvailableCredit, Decision and IsApproved are plain
/// settable values, and nothing here derives them from CreditLimit, CurrentBalance or
/// RequestedAmount.
/// </summary>
public class CreditCheckResult
{
    public int CustomerId { get; set; }
    public decimal CreditLimit { get; set; }
    public decimal CurrentBalance { get; set; }
    public decimal AvailableCredit { get; set; }
    public decimal RequestedAmount { get; set; }
    public bool IsBlocked { get; set; }
    public string? BlockReason { get; set; }
    public bool HasOverdueInvoices { get; set; }
    public decimal OverdueAmount { get; set; }
    public CreditDecision Decision { get; set; }
    public bool IsApproved { get; set; }
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// One weighted factor in a risk score, carrying its own int Score and Weight.
/// </summary>
public class RiskFactorDto
{
    public string FactorName { get; set; } = string.Empty;
    public int Score { get; set; }
    public int Weight { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Holds the overall score, its level and the contributing factors, stamped with CalculatedAt.
/// </summary>
public class RiskScoreDto
{
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public int RiskScore { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public List<RiskFactorDto> RiskFactors { get; set; } = new();
    public DateTime CalculatedAt { get; set; }
}

/// <summary>
/// Splits receivables into age buckets: Current, 1 to 30, 31 to 60, 61 to 90, 91 to 120 and over
/// 120 days. Total is stored separately and is not summed here from the buckets.
/// </summary>
public class AgingAnalysisDto
{
    public decimal Current { get; set; }
    public decimal Days1To30 { get; set; }
    public decimal Days31To60 { get; set; }
    public decimal Days61To90 { get; set; }
    public decimal Days91To120 { get; set; }
    public decimal Over120Days { get; set; }
    public decimal Total { get; set; }
}

/// <summary>
/// Aging starts as a new AgingAnalysisDto, so it is not null on a freshly built report.
/// </summary>
public class CustomerCreditReportDto
{
    public int CustomerId { get; set; }
    public string CustomerCode { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public DateTime ReportDate { get; set; }
    public decimal CreditLimit { get; set; }
    public decimal CurrentBalance { get; set; }
    public decimal AvailableCredit { get; set; }
    public decimal CreditUtilization { get; set; }
    public int RiskScore { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public bool IsBlocked { get; set; }
    public decimal TotalOverdueAmount { get; set; }
    public AgingAnalysisDto Aging { get; set; } = new();
}

/// <summary>
/// A summary row for GetRiskyCustomersAsync, with PrimaryRiskReason as text and RequiresAction as a
/// flag.
/// </summary>
public class RiskyCustomerDto
{
    public int CustomerId { get; set; }
    public string CustomerCode { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public int RiskScore { get; set; }
    public RiskLevel RiskLevel { get; set; }
    public decimal TotalBalance { get; set; }
    public decimal OverdueAmount { get; set; }
    public decimal CreditUtilization { get; set; }
    public string PrimaryRiskReason { get; set; } = string.Empty;
    public bool RequiresAction { get; set; }
}

public class CreditHistoryDto
{
    public DateTime Date { get; set; }
    /// <summary>
    /// Both limits are nullable, so an entry may lack the old limit or the new one.
    /// </summary>
    public decimal? OldLimit { get; set; }
    public decimal? NewLimit { get; set; }
    public string? Reason { get; set; }
}

public class CreditIncreaseRequestDto
{
    /// <summary>
    /// The same DTO is sent to RequestCreditIncreaseAsync and returned by
    /// GetPendingCreditRequestsAsync.
    /// </summary>
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public decimal RequestedLimit { get; set; }
    public string? Reason { get; set; }
}

public class CollateralDto
{
    public int CustomerId { get; set; }
    public string Type { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    /// <summary>
    /// ExpiryDate is nullable, which allows collateral with no expiry.
    /// </summary>
    public DateTime? ExpiryDate { get; set; }
}
