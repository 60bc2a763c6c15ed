/*
 * Builds the list of POS card receipts that are still awaiting reconciliation, each with its days
 * to the planned value date and a suggested settlement bank. One context loads the open POS
 * receipts and, once up front, the bank accounts and GL accounts whose codes start with "108", a
 * lookup of all bank accounts, and the 200 most recently reconciled receipts. Each receipt is then
 * matched in memory against these lists through PosBankResolver, so the number of queries does not
 * depend on how many receipts there are. Any exception is returned as a failed Result rather than
 * thrown.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Finance;

public partial class PaymentReceiptService : IPaymentReceiptService
{
    /// <summary>
    /// Returns receipts ordered by planned value date, earliest first, so overdue items come at the
    /// top.
    /// </summary>
    public async Task<Result<List<PendingPosReceiptDto>>> GetPendingPosReceiptsAsync(CancellationToken ct = default)
    {
        try
        {
            // The context is created per call from the factory and disposed when the method exits,
            // including on the failure path.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Bekleyen POS dekontları: POS ödeme şeklini içeren, henüz kasaya odalanmamış fişler
            var posPendingReceipts = await context.PaymentReceipts
                .AsNoTracking()
                .Include(r => r.Lines)
                .Include(r => r.Customer)
                .Where(r => r.Status != PaymentReceiptStatus.Cancelled 
                         && !r.IsReconciled
                         && r.PlannedValueDate != null
                         && r.Lines.Any(l => l.PaymentMethod == PaymentMethod.PosCard))
                .OrderBy(r => r.PlannedValueDate)
                .ToListAsync(ct);

            // POS bankaları (GL sınıfı aynı kod öneki → transit hesaba göre filtrele) + GL adı (154 hariç ad için)
            var bankAccounts = await context.BankAccounts.AsNoTracking()
                .Where(b => b.Code.StartsWith("108"))
                .Select(b => new
                {
                    b.Id, b.Code, b.Name,
                    b.GeneralLedgerAccountId, b.SettlementTargetBankAccountId,
                })
                .ToListAsync(ct);

            // Projects the anonymous rows into PosBankRef so the resolver can take a named type
            // through its selector delegates.
            var bankAccountsLite = bankAccounts
                .Select(b => new PosBankRef(b.Id, b.Code, b.Name,
                    b.GeneralLedgerAccountId, b.SettlementTargetBankAccountId))
                .ToList();

            var glAccounts = await context.Set<GeneralLedgerAccount>().AsNoTracking()
                .Where(a => a.AccountCode.StartsWith("108"))
                .Select(a => new { a.Id, a.AccountCode, a.AccountName })
                .ToListAsync(ct);

            // Covers every bank account, not just the "108" ones, because a suggested settlement
            // target can be any bank account.
            var allBanks = await context.BankAccounts.AsNoTracking()
                .Select(b => new { b.Id, b.Code, b.Name })
                .ToDictionaryAsync(b => b.Id, b => new { b.Code, b.Name }, ct);

            // Eşleştirme önerileri için son POS uzlaşma geçişlerini hazırla
            var recentReconciledSettlements = await context.PaymentReceipts.AsNoTracking()
                .Where(r => r.IsReconciled && r.SettlementBankAccountId != null)
                .OrderByDescending(r => r.ReconciledAt)
                .Select(r => new { 
                    r.SettlementBankAccountId, 
                    PosCode = r.Lines.Where(l => l.PaymentMethod == PaymentMethod.PosCard).Select(l => l.GlAccountCode).FirstOrDefault() 
                })
                .Take(200)
                .ToListAsync(ct);

            // Uses the local date, so DaysRemaining turns over at local midnight.
            var today = DateTime.Today;
            var rez = new List<PendingPosReceiptDto>();

            foreach (var r in posPendingReceipts)
            {
                // The query's Any filter means at least one PosCard line exists, so First finds
                // one; only this first POS line's GL code drives the matching below.
                var posLine = r.Lines.First(l => l.PaymentMethod == PaymentMethod.PosCard);
                var posBankMatch = glAccounts.FirstOrDefault(g =>
                        PosBankResolver.SameCode(g.AccountCode, posLine.GlAccountCode));

                // The result may be null, so each later use goes through the null-conditional
                // operator.
                var posInfo = PosBankResolver.ResolvePosBank(
                    bankAccountsLite,
                    posLine.GlAccountCode,
                    b => b.Code,
                    b => b.GeneralLedgerAccountId,
                    b => b.Name,
                    posBankMatch?.Id,
                    posBankMatch?.AccountName);

                // Öneri: önce kanalın (genel müdürlük) atanmış karşı barkı; yoksa son geçiş
                var suggestedId = posInfo?.SettlementTargetBankAccountId;
                string? suggestedSource = suggestedId.HasValue ? "POS hesabı tanımı" : null;

                // The fallback runs only when the resolved POS bank defines no settlement target.
                if (!suggestedId.HasValue)
                {
                    // The list is sorted newest first, so this takes the most recent of the last
                    // 200 reconciled receipts whose POS code matches.
                    var lastMatch = recentReconciledSettlements.FirstOrDefault(rs =>
                        PosBankResolver.SameCode(rs.PosCode, posLine.GlAccountCode));
                    if (lastMatch?.SettlementBankAccountId != null)
                    {
                        suggestedId = lastMatch.SettlementBankAccountId;
                        suggestedSource = "son geçiş";
                    }
                }

                // The null-forgiving operator relies on the query excluding receipts without a
                // planned value date.
                var plannedDate = r.PlannedValueDate!.Value.Date;
                // For example, a planned date of the 10th with today the 13th gives -3, which
                // marks the receipt as overdue; a date equal to today gives 0 and is not overdue.
                var daysRemaining = (plannedDate - today).Days;

                // The sums cover all POS lines of the receipt, not only the line used for
                // matching; 1000 with a commission of 25 gives a NetAmount of 975.
                var totalPosAmount = r.Lines.Where(l => l.PaymentMethod == PaymentMethod.PosCard).Sum(l => l.Amount);
                var totalPosCommission = r.Lines.Where(l => l.PaymentMethod == PaymentMethod.PosCard).Sum(l => l.CommissionAmount);

                // This stays null when there is no suggestion or the suggested id is not found
                // among the bank accounts, and then the name and display fields are null too.
                var suggestedBank = suggestedId.HasValue && allBanks.TryGetValue(suggestedId.Value, out var foundBank)
                    ? foundBank
                    : null;

                rez.Add(new PendingPosReceiptDto
                {
                    ReceiptId = r.Id,
                    ReceiptNumber = r.ReceiptNumber,
                    CustomerName = r.Customer?.CompanyName ?? "",
                    Amount = totalPosAmount,
                    CommissionAmount = totalPosCommission,
                    NetAmount = totalPosAmount - totalPosCommission,
                    ReceiptDate = r.ReceiptDate,
                    PlannedValueDate = plannedDate,
                    DaysRemaining = daysRemaining,
                    IsOverdue = daysRemaining < 0,
                    PosAccountCode = posLine.GlAccountCode ?? posBankMatch?.AccountCode ?? "108",
                    PosAccountName = posInfo?.Name ?? posBankMatch?.AccountName ?? "POS/Kredi Kartı",
                    SuggestedTargetBankAccountId = suggestedId,
                    SuggestedTargetName = suggestedBank?.Name,
                    SuggestedTargetDisplay = suggestedBank != null ? $"{suggestedBank.Code} · {suggestedBank.Name}" : null,
                    SuggestedSource = suggestedSource
                });
            }

            return Result<List<PendingPosReceiptDto>>.Success(rez);
        }
        catch (Exception ex)
        {
            // The inner exception's message is preferred because it usually carries the database
            // error.
            return Result<List<PendingPosReceiptDto>>.Failure($"Hata: {ex.InnerException?.Message ?? ex.Message}");
        }
    }
}
