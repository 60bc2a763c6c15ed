/*
 * Computes ledger balances for requested account codes. It loads every account's id and code,
 * matches them to the codes in memory, sums debit minus credit per matched account in the
 * database, and then rolls those sums up per requested code. Exceptions are logged and returned as
 * a failed result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Finance;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Finance;

public partial class PaymentReceiptService : IPaymentReceiptService
{
    public async Task<Result<Dictionary<string, decimal>>> GetGlBalancesAsync(IEnumerable<string> codes, CancellationToken ct = default)
    {
        try
        {
            // Null, blank and duplicate codes are dropped, and a null or fully blank input returns
            // an empty dictionary.
            var codeList = codes?.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList() ?? new List<string>();
            if (codeList.Count == 0)
                return Result<Dictionary<string, decimal>>.Success(new Dictionary<string, decimal>());

            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            var allAccounts = await context.LedgerAccounts.AsNoTracking()
                .Select(a => new { a.Id, a.AccountCode })
                .ToListAsync(ct);

            // A code matches any account whose code starts with it, so one account can count
            // toward several codes: account "1001" adds to both "1" and "100".
            var matchingAccounts = allAccounts
                .Where(a => codeList.Any(c => a.AccountCode == c || a.AccountCode.StartsWith(c)))
                .ToList();

            var ids = matchingAccounts.Select(a => a.Id).ToList();
            // With no matching accounts, each requested code maps to 0.
            if (ids.Count == 0)
                return Result<Dictionary<string, decimal>>.Success(codeList.ToDictionary(c => c, c => 0m));

            var balByAccId = await context.LedgerTransactionLines
                .Where(l => ids.Contains(l.AccountId))
                .GroupBy(l => l.AccountId)
                .Select(g => new { AccountId = g.Key, Bal = g.Sum(x => x.DebitAmount - x.CreditAmount) })
                .ToListAsync(ct);

            var resultDict = balByAccId.ToDictionary(x => x.AccountId, x => x.Bal);

            var result = new Dictionary<string, decimal>();
            foreach (var code in codeList)
            {
                // Accounts without transaction lines count as 0. For code "10" with account "100"
                // at 50 and account "101" with no lines, the result is 50.
                result[code] = matchingAccounts
                    .Where(a => a.AccountCode == code || a.AccountCode.StartsWith(code))
                    .Sum(a => resultDict.GetValueOrDefault(a.Id, 0m));
            }
            return Result<Dictionary<string, decimal>>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GL hesap bakiyeleri hatası");
            return Result<Dictionary<string, decimal>>.Failure($"Hata: {ex.Message}");
        }
    }
}
