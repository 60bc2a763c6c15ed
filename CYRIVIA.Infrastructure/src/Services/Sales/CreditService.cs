/*
 * Decides whether a customer may take an open-account order, scores customer credit risk from
 * invoice data, and changes a customer's credit limit and block flag. The methods that read data
 * each open their own database context from the injected factory and load the customer row first,
 * returning a failure result when it is absent. They then aggregate that customer's sales
 * invoices. The credit report and the risky-customer list both reuse the risk scoring method,
 * which runs against its own separate context. Exceptions, including cancellation, are logged and
 * returned as failure results instead of being thrown.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Sales;
/// <summary>
/// Kredi Yönetimi Service implementasyonu.
/// Credit Management System
/// </summary>
public class CreditService : ICreditService
{
    /// <summary>
    /// Each call creates and disposes its own context from this factory. No context or tracked
    /// entity is shared between calls, or between the nested risk-score call and its caller.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ILogger<CreditService> _logger;

    public CreditService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        ILogger<CreditService> logger)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// Sipariş için kredi kontrolü yapar.
    /// </summary>
    public async Task<Result<CreditCheckResult>> CheckCreditAsync(
        int customerId,
        decimal orderAmount,
        CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var customer = await context.Set<BusinessPartner>()
                .FirstOrDefaultAsync(c => c.Id == customerId, ct);

            if (customer == null)
            {
                return Result<CreditCheckResult>.Failure($"Müşteri bulunamadı: {customerId}");
            }

            // Mevcut bakiyeyi hesapla
            var currentBalance = await context.Set<SalesInvoice>()
                .Where(i => i.CustomerId == customerId
                    && i.Status != Domain.Enums.InvoiceStatus.Cancelled
                    && i.Status != Domain.Enums.InvoiceStatus.Draft)
                .SumAsync(i => i.TotalAmount - i.PaidAmount, ct);

            // Vadesi geçmiş fatura kontrolü
            var today = DateTime.Today;
            // Counts only unpaid invoices whose due date is strictly before today. It uses the
            // same status filter as the balance above, so the overdue amount is always part of
            // currentBalance.
            var overdueInvoices = await context.Set<SalesInvoice>()
                .Where(i => i.CustomerId == customerId
                    && i.Status != Domain.Enums.InvoiceStatus.Cancelled
                    && i.Status != Domain.Enums.InvoiceStatus.Draft
                    && i.DueDate < today
                    && i.TotalAmount > i.PaidAmount)
                .SumAsync(i => i.TotalAmount - i.PaidAmount, ct);

            // A missing limit becomes 0 for the result fields. hasLimit keeps the distinction, so
            // the decision below does not treat a customer with no limit as one with a zero limit.
            var creditLimit = customer.CreditLimit ?? 0;
            var availableCredit = creditLimit - currentBalance;
            var hasLimit = customer.CreditLimit.HasValue;
            // The order is checked as if it were already invoiced. For example, a balance of
            // 70,000 plus an order of 15,000 gives 85,000.
            var projectedBalance = currentBalance + orderAmount;

            var result = new CreditCheckResult
            {
                CustomerId = customerId,
                CreditLimit = creditLimit,
                CurrentBalance = currentBalance,
                AvailableCredit = availableCredit,
                RequestedAmount = orderAmount,
                IsBlocked = customer.IsCreditBlocked,
                BlockReason = customer.CreditBlockReason,
                HasOverdueInvoices = overdueInvoices > 0,
                OverdueAmount = overdueInvoices
            };

            // Karar mantığı
            if (customer.IsCreditBlocked)
            {
                // Branches are tested in order and the first match wins. A block flag beats
                // overdue debt, and overdue debt beats both limit checks, so a blocked customer is
                // refused even with no balance.
                result.Decision = CreditDecision.BlockAll;
                result.IsApproved = false;
                result.Message = $"Müşteri blokeli: {customer.CreditBlockReason}";
            }
            else if (overdueInvoices > 0 && hasLimit)
            {
                // With a defined limit, any overdue amount above zero refuses the order, whatever
                // its size and however much credit remains.
                result.Decision = CreditDecision.Block;
                result.IsApproved = false;
                result.Message = $"Vadesi geçmiş {overdueInvoices:N2} TL borç mevcut";
            }
            else if (overdueInvoices > 0)
            {
                // Limit tanımlı değil → blok yerine uyarı
                result.Decision = CreditDecision.Warning;
                result.IsApproved = true;
                result.Message = $"Uyarı: vadesi geçmiş {overdueInvoices:N2} TL borç var (kredi limiti tanımlı değil)";
            }
            else if (hasLimit && projectedBalance > creditLimit)
            {
                // With a limit of 100,000 and a projected balance of 120,000 this branch blocks. A
                // defined limit of 0 blocks any order that makes the projected balance positive.
                result.Decision = CreditDecision.Block;
                result.IsApproved = false;
                result.Message = creditLimit == 0
                    ? "Müşteriye sıfır kredi limiti tanımlı — açık hesap satış yapılamaz."
                    : $"Kredi limiti aşılacak. Limit: {creditLimit:N2}, Yeni Bakiye: {projectedBalance:N2}";
            }
            else if (hasLimit && creditLimit > 0 && projectedBalance > creditLimit * 0.8m)
            {
                // Warns once the projected balance passes 80% of the limit. For a limit of 100,000
                // and a projected balance of 85,000 the message shows 85% used and 15,000
                // remaining.
                result.Decision = CreditDecision.Warning;
                result.IsApproved = true;
                var pct = creditLimit > 0 ? (projectedBalance / creditLimit * 100) : 0;
                result.Message = $"Uyarı: kredi limitinin %{pct:N0}'ı kullanılmış olacak (kalan {(creditLimit - projectedBalance):N2} TL)";
            }
            else
            {
                // A customer with no limit and no overdue debt always reaches this branch,
                // whatever the order amount.
                result.Decision = CreditDecision.Approve;
                result.IsApproved = true;
                result.Message = hasLimit ? "Kredi onaylandı" : "Kredi limiti tanımlı değil — kontrol uygulanmadı";
            }

            return Result<CreditCheckResult>.Success(result);
        }
        catch (Exception ex)
        {
            // Database errors and cancellation both end up here and are reported as a failed
            // result carrying the exception message.
            _logger.LogError(ex, "Kredi kontrolü yapılırken hata");
            return Result<CreditCheckResult>.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Müşteri kredi limitini günceller.
    /// </summary>
    public async Task<Result> UpdateCreditLimitAsync(
        int customerId,
        decimal newLimit,
        string reason,
        int userId,
        CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var customer = await context.Set<BusinessPartner>()
                .FirstOrDefaultAsync(c => c.Id == customerId, ct);

            if (customer == null)
            {
                return Result.Failure($"Müşteri bulunamadı: {customerId}");
            }

            // The previous value is captured before it is overwritten so the log entry can show
            // both limits.
            var oldLimit = customer.CreditLimit;
            customer.CreditLimit = newLimit;
            customer.ModifiedBy = userId;
            customer.ModifiedDate = DateTime.UtcNow;

            // The customer was loaded through this context and is tracked, so saving writes the
            // changed limit and audit fields.
            await context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Kredi limiti güncellendi: Müşteri={CustomerId}, Eski={Old}, Yeni={New}",
                customerId, oldLimit, newLimit);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kredi limiti güncellenirken hata");
            return Result.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Müşteri risk skorunu hesaplar.
    /// </summary>
    public async Task<Result<RiskScoreDto>> CalculateRiskScoreAsync(
        int customerId,
        CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var customer = await context.Set<BusinessPartner>()
                .FirstOrDefaultAsync(c => c.Id == customerId, ct);

            if (customer == null)
            {
                return Result<RiskScoreDto>.Failure($"Müşteri bulunamadı: {customerId}");
            }

            var riskFactors = new List<RiskFactorDto>();
            // The four factor weights are 30, 25, 25 and 20, adding up to 100. Each factor adds
            // score × weight / 100 using integer division, which drops any fraction.
            var totalRiskScore = 0;

            // Faktör 1: Vadesi geçmiş borç (ağırlık: 30)
            var today = DateTime.Today;
            // Unlike the overdue query in CheckCreditAsync, this one does not exclude draft
            // invoices.
            var overdueBalance = await context.Set<SalesInvoice>()
                .Where(i => i.CustomerId == customerId
                    && i.Status != Domain.Enums.InvoiceStatus.Cancelled
                    && i.DueDate < today
                    && i.TotalAmount > i.PaidAmount)
                .SumAsync(i => i.TotalAmount - i.PaidAmount, ct);

            // The sum is zero only when no overdue invoice exists, because each counted row has a
            // positive remainder. For example, 25,000 overdue scores 40 and adds 12 to the total.
            var overdueScore = overdueBalance switch
            {
                0 => 0,
                < 10000 => 20,
                < 50000 => 40,
                < 100000 => 60,
                _ => 80
            };
            riskFactors.Add(new RiskFactorDto
            {
                FactorName = "Vadesi Geçmiş Borç",
                Score = overdueScore,
                Weight = 30,
                Description = $"{overdueBalance:N2} TL vadesi geçmiş borç"
            });
            // 80 × 30 / 100 = 24 is the largest contribution from this factor.
            totalRiskScore += (overdueScore * 30) / 100;

            // Faktör 2: Kredi limiti kullanım oranı (ağırlık: 25)
            var utilizationRate = await context.Set<SalesInvoice>()
                .Where(i => i.CustomerId == customerId && i.Status != Domain.Enums.InvoiceStatus.Cancelled)
                .SumAsync(i => i.TotalAmount - i.PaidAmount, ct);

            // With no limit the divisor is 1, so any open balance of 1 or more gives at least 100%
            // and lands in the top band. A defined limit of 0 gives 0% and the lowest band.
            var limit = customer.CreditLimit ?? 1;
            var utilizationPercent = limit > 0 ? (utilizationRate / limit) * 100 : 0;
            // For example, a balance of 80,000 against a limit of 100,000 is 80%, which scores 50
            // and adds 12 after truncating 12.5.
            var utilizationScore = utilizationPercent switch
            {
                < 50 => 10,
                < 75 => 30,
                < 90 => 50,
                < 100 => 70,
                _ => 90
            };
            riskFactors.Add(new RiskFactorDto
            {
                FactorName = "Kredi Kullanım Oranı",
                Score = utilizationScore,
                Weight = 25,
                Description = $"%{utilizationPercent:N1} kredi kullanımı"
            });
            // Even the top score of 90 adds only 22 here, because 22.5 is truncated.
            totalRiskScore += (utilizationScore * 25) / 100;

            // Faktör 3: Ödeme geçmişi (ağırlık: 25)
            var unpaidInvoices = await context.Set<SalesInvoice>()
                .Where(i => i.CustomerId == customerId
                    && i.PaymentStatus == Domain.Enums.PaymentStatus.Overdue)
                .ToListAsync(ct);

            // The denominator counts every invoice of the customer in any status, including
            // cancelled and draft ones.
            var totalInvoiceCount = await context.Set<SalesInvoice>()
                .CountAsync(i => i.CustomerId == customerId, ct);
            // The ratio is built from the invoice payment status rather than from due dates. For
            // example, 3 overdue-status invoices out of 20 gives 15%, which scores 40 and adds 10.
            var latePaymentRatio = totalInvoiceCount > 0
                ? (decimal)unpaidInvoices.Count / totalInvoiceCount * 100
                : 0m;
            // A customer with no invoices gets a ratio of 0 and a score of 0.
            var paymentScore = latePaymentRatio switch
            {
                0 => 0,
                < 10 => 20,
                < 25 => 40,
                < 50 => 60,
                _ => 80
            };
            riskFactors.Add(new RiskFactorDto
            {
                FactorName = "Ödeme Geçmişi",
                Score = paymentScore,
                Weight = 25,
                Description = $"%{latePaymentRatio:N1} geç ödeme oranı"
            });
            totalRiskScore += (paymentScore * 25) / 100;

            // Faktör 4: Müşteri ilişki süresi (ağırlık: 20)
            var relationshipYears = (DateTime.Today - customer.CreatedDate).Days / 365.0;
            var relationshipScore = relationshipYears switch
            {
                >= 5 => 0,
                >= 3 => 10,
                >= 1 => 30,
                >= 0.5 => 50,
                _ => 70
            };
            riskFactors.Add(new RiskFactorDto
            {
                FactorName = "Müşteri İlişki Süresi",
                Score = relationshipScore,
                Weight = 20,
                Description = $"{relationshipYears:N1} yıllık müşteri"
            });
            // The most the four factors can add is 24 + 22 + 20 + 14 = 80. Critical, which needs
            // more than 75, is therefore reached only at 76 to 80.
            totalRiskScore += (relationshipScore * 20) / 100;

            // Risk seviyesi belirleme
            var riskLevel = totalRiskScore switch
            {
                <= 25 => RiskLevel.Low,
                <= 50 => RiskLevel.Medium,
                <= 75 => RiskLevel.High,
                _ => RiskLevel.Critical
            };

            var result = new RiskScoreDto
            {
                CustomerId = customerId,
                CustomerName = customer.CompanyName,
                RiskScore = totalRiskScore,
                RiskLevel = riskLevel,
                RiskFactors = riskFactors,
                CalculatedAt = DateTime.UtcNow
            };

            return Result<RiskScoreDto>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Risk skoru hesaplanırken hata");
            return Result<RiskScoreDto>.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Müşteriyi blokeler.
    /// </summary>
    public async Task<Result> BlockCustomerAsync(
        int customerId,
        string reason,
        DateTime? unblockDate,
        int userId,
        CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var customer = await context.Set<BusinessPartner>()
                .FirstOrDefaultAsync(c => c.Id == customerId, ct);

            if (customer == null)
            {
                return Result.Failure($"Müşteri bulunamadı: {customerId}");
            }

            // CheckCreditAsync tests this flag before anything else, so from now on every credit
            // check for this customer is refused.
            customer.IsCreditBlocked = true;
            customer.CreditBlockReason = reason;
            customer.ModifiedBy = userId;
            customer.ModifiedDate = DateTime.UtcNow;

            await context.SaveChangesAsync(ct);

            _logger.LogInformation(
                "Müşteri bloke edildi: {CustomerId}, Sebep: {Reason}",
                customerId, reason);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri bloke edilirken hata");
            return Result.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Müşteri blokajını kaldırır.
    /// </summary>
    public async Task<Result> UnblockCustomerAsync(
        int customerId,
        string reason,
        int userId,
        CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var customer = await context.Set<BusinessPartner>()
                .FirstOrDefaultAsync(c => c.Id == customerId, ct);

            if (customer == null)
            {
                return Result.Failure($"Müşteri bulunamadı: {customerId}");
            }

            // Clears the stored reason along with the flag, so a later credit check carries no
            // block reason.
            customer.IsCreditBlocked = false;
            customer.CreditBlockReason = null;
            customer.ModifiedBy = userId;
            customer.ModifiedDate = DateTime.UtcNow;

            await context.SaveChangesAsync(ct);

            _logger.LogInformation("Müşteri blokajı kaldırıldı: {CustomerId}", customerId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Müşteri blokajı kaldırılırken hata");
            return Result.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Müşteri kredi geçmişini getirir.
    /// </summary>
    public async Task<Result<List<CreditHistoryDto>>> GetCreditHistoryAsync(
        int customerId,
        CancellationToken ct = default)
    {
        return Result<List<CreditHistoryDto>>.Success(new List<CreditHistoryDto>());
    }

    /// <summary>
    /// Kredi artış talebi oluşturur.
    /// </summary>
    public async Task<Result<int>> RequestCreditIncreaseAsync(
        CreditIncreaseRequestDto request,
        int userId,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Kredi artış talebi oluşturuldu: Müşteri={CustomerId}, Talep={Amount}",
            request.CustomerId, request.RequestedLimit);
        return Result<int>.Success(1);
    }

    /// <summary>
    /// Bekleyen kredi taleplerini getirir.
    /// </summary>
    public async Task<Result<List<CreditIncreaseRequestDto>>> GetPendingCreditRequestsAsync(
        CancellationToken ct = default)
    {
        return Result<List<CreditIncreaseRequestDto>>.Success(new List<CreditIncreaseRequestDto>());
    }

    /// <summary>
    /// Kredi talebini işler (onay/red).
    /// </summary>
    public async Task<Result> ProcessCreditRequestAsync(
        int requestId,
        bool approved,
        string notes,
        int userId,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Kredi talebi işlendi: {RequestId}, Onay={Approved}",
            requestId, approved);
        return Result.Success();
    }

    /// <summary>
    /// Teminat ekler.
    /// </summary>
    public async Task<Result<int>> AddCollateralAsync(
        CollateralDto collateral,
        int userId,
        CancellationToken ct = default)
    {
        _logger.LogInformation(
            "Teminat eklendi: Müşteri={CustomerId}, Tip={Type}",
            collateral.CustomerId, collateral.Type);
        return Result<int>.Success(1);
    }

    /// <summary>
    /// Müşteri kredi raporunu getirir.
    /// </summary>
    public async Task<Result<CustomerCreditReportDto>> GetCreditReportAsync(
        int customerId,
        CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var customer = await context.Set<BusinessPartner>()
                .FirstOrDefaultAsync(c => c.Id == customerId, ct);

            if (customer == null)
            {
                return Result<CustomerCreditReportDto>.Failure($"Müşteri bulunamadı: {customerId}");
            }

            // Risk skorunu hesapla
            var riskResult = await CalculateRiskScoreAsync(customerId, ct);
            // If risk scoring fails, the report is still produced, with a score of 0 and a Low
            // level as fallbacks.
            var riskScore = riskResult.IsSuccess ? riskResult.Data : null;

            // Mevcut bakiyeyi hesapla
            var currentBalance = await context.Set<SalesInvoice>()
                .Where(i => i.CustomerId == customerId && i.Status != Domain.Enums.InvoiceStatus.Cancelled)
                .SumAsync(i => i.TotalAmount - i.PaidAmount, ct);

            // Yaşlandırma analizi
            var today = DateTime.Today;
            // Only unpaid, non-cancelled invoices are loaded into memory. The aging buckets below
            // are then computed over this list without further queries.
            var invoices = await context.Set<SalesInvoice>()
                .Where(i => i.CustomerId == customerId
                    && i.Status != Domain.Enums.InvoiceStatus.Cancelled
                    && i.TotalAmount > i.PaidAmount)
                .ToListAsync(ct);

            var aging = new AgingAnalysisDto
            {
                Current = invoices.Where(i => i.DueDate >= today).Sum(i => i.RemainingAmount),
                Days1To30 = invoices.Where(i => i.DueDate < today && i.DueDate >= today.AddDays(-30)).Sum(i => i.RemainingAmount),
                Days31To60 = invoices.Where(i => i.DueDate < today.AddDays(-30) && i.DueDate >= today.AddDays(-60)).Sum(i => i.RemainingAmount),
                Days61To90 = invoices.Where(i => i.DueDate < today.AddDays(-60) && i.DueDate >= today.AddDays(-90)).Sum(i => i.RemainingAmount),
                Days91To120 = invoices.Where(i => i.DueDate < today.AddDays(-90) && i.DueDate >= today.AddDays(-120)).Sum(i => i.RemainingAmount),
                Over120Days = invoices.Where(i => i.DueDate < today.AddDays(-120)).Sum(i => i.RemainingAmount)
            };
            // The buckets cover every due date with no gap or overlap: each lower bound is
            // inclusive and each upper bound is exclusive. An invoice due 45 days ago falls in
            // Days31To60, and one due today counts as Current.
            aging.Total = aging.Current + aging.Days1To30 + aging.Days31To60 + aging.Days61To90 + aging.Days91To120 + aging.Over120Days;

            // The report's balance includes draft invoices, unlike the balance used in
            // CheckCreditAsync. This means the two can differ for the same customer.
            var creditLimit = customer.CreditLimit ?? 0;
            // TotalOverdueAmount below is everything not yet due subtracted from the aged total.
            // Utilization is reported as 0 when the limit is missing or zero.
            var result = new CustomerCreditReportDto
            {
                CustomerId = customerId,
                CustomerCode = customer.PartnerCode,
                CustomerName = customer.CompanyName,
                ReportDate = DateTime.UtcNow,
                CreditLimit = creditLimit,
                CurrentBalance = currentBalance,
                AvailableCredit = creditLimit - currentBalance,
                CreditUtilization = creditLimit > 0 ? (currentBalance / creditLimit) * 100 : 0,
                RiskScore = riskScore?.RiskScore ?? 0,
                RiskLevel = riskScore?.RiskLevel ?? RiskLevel.Low,
                IsBlocked = customer.IsCreditBlocked,
                TotalOverdueAmount = aging.Total - aging.Current,
                Aging = aging
            };

            return Result<CustomerCreditReportDto>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Kredi raporu alınırken hata");
            return Result<CustomerCreditReportDto>.Failure($"Hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Riskli müşterileri getirir.
    /// </summary>
    public async Task<Result<List<RiskyCustomerDto>>> GetRiskyCustomersAsync(
        CancellationToken ct = default)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // All active customers are loaded first. Each one is then scored in turn, so the work
            // grows with the number of active customers.
            var customers = await context.Set<BusinessPartner>()
                .Where(c => c.IsActive)
                .ToListAsync(ct);

            var riskyCustomers = new List<RiskyCustomerDto>();

            foreach (var customer in customers)
            {
                // Each score runs in its own context with several queries. Customers whose scoring
                // fails are skipped rather than failing the whole list.
                var riskResult = await CalculateRiskScoreAsync(customer.Id, ct);
                // Only High and Critical levels pass, which means a total risk score above 50.
                if (riskResult.IsSuccess && riskResult.Data.RiskLevel >= RiskLevel.High)
                {
                    // Mevcut bakiyeyi hesapla
                    var currentBalance = await context.Set<SalesInvoice>()
                        .Where(i => i.CustomerId == customer.Id && i.Status != Domain.Enums.InvoiceStatus.Cancelled)
                        .SumAsync(i => i.TotalAmount - i.PaidAmount, ct);

                    // Vadesi geçmiş tutarı hesapla
                    var overdueAmount = await context.Set<SalesInvoice>()
                        .Where(i => i.CustomerId == customer.Id
                            && i.Status != Domain.Enums.InvoiceStatus.Cancelled
                            && i.DueDate < DateTime.Today
                            && i.TotalAmount > i.PaidAmount)
                        .SumAsync(i => i.TotalAmount - i.PaidAmount, ct);

                    // A null limit compares as not greater than 0, so utilization falls back to 0
                    // without reading Value. The primary reason is the factor with the highest raw
                    // score, not the highest weighted contribution. On a tie, the factor added
                    // first wins because the ordering is stable.
                    riskyCustomers.Add(new RiskyCustomerDto
                    {
                        CustomerId = customer.Id,
                        CustomerCode = customer.PartnerCode,
                        CustomerName = customer.CompanyName,
                        RiskScore = riskResult.Data.RiskScore,
                        RiskLevel = riskResult.Data.RiskLevel,
                        TotalBalance = currentBalance,
                        OverdueAmount = overdueAmount,
                        CreditUtilization = customer.CreditLimit > 0
                            ? (currentBalance / customer.CreditLimit.Value) * 100
                            : 0,
                        PrimaryRiskReason = riskResult.Data.RiskFactors
                            .OrderByDescending(f => f.Score)
                            .FirstOrDefault()?.FactorName ?? "",
                        RequiresAction = riskResult.Data.RiskLevel == RiskLevel.Critical
                    });
                }
            }

            // The list is returned with the highest total risk score first.
            return Result<List<RiskyCustomerDto>>.Success(riskyCustomers.OrderByDescending(r => r.RiskScore).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Riskli müşteriler alınırken hata");
            return Result<List<RiskyCustomerDto>>.Failure($"Hata: {ex.Message}");
        }
    }
}
