using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Finance;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Valretor banka ve kasa hesaplarini CYRIVIA Account hiyerarsisine baglar.
    /// Migration bittikten sonra BankAccount.AccountId ve CashRegister.AccountId
    /// null gelmis olabilir; bu metod Code uzerinden eslestirip FK'yi restore eder.
    /// </summary>
    private async Task LinkBankAccountsToHierarchyAsync(MigrationResult result, CancellationToken ct)
    {
        // A fresh context from the factory keeps these tracked changes apart from other migration
        // steps.
        await using var db = await _contextFactory.CreateDbContextAsync(ct);

        // CYRIVIA Account tablosundaki tum kayitlar code->Id sozlugu
        // (100.* , 102.* prefiksli olanlari)
        var accounts = await db.Set<CYRIVIA.Domain.Entities.Finance.Account>()
            .Where(a => (a.Code.StartsWith("100") || a.Code.StartsWith("102"))
                        && !a.IsDeleted)
            .Select(a => new { a.Id, a.Code })
            .AsNoTracking()
            .ToListAsync(ct);

        var dict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first account for a code; later duplicates, including ones that differ
        // only in case or surrounding spaces, are ignored silently.
        foreach (var a in accounts) dict.TryAdd(a.Code.Trim(), a.Id);

        // Banka hesaplari: AccountId null olanlari Code ile esle
        var bankAccounts = await db.Set<CYRIVIA.Domain.Entities.Finance.BankAccount>()
            .Where(b => b.AccountId == null && !b.IsDeleted)
            .ToListAsync(ct);

        int linkedBanks = 0;
        foreach (var b in bankAccounts)
        {
            // Bank codes are only trimmed, not padded, so they must equal an account code exactly,
            // apart from letter case.
            if (dict.TryGetValue(b.Code.Trim(), out var accId))
            {
                b.AccountId = accId;
                linkedBanks++;
            }
        }

        // Kasa hesaplari: "100.02" -> accountId
        var cashRegisters = await db.Set<CYRIVIA.Domain.Entities.Finance.CashRegister>()
            .Where(c => c.AccountId == null)
            .ToListAsync(ct);

        int linkedCash = 0;
        foreach (var c in cashRegisters)
        {
            // Kasa kodu "100.02" veya "100.01" formatinda
            if (dict.TryGetValue(c.Code.Trim(), out var accId))
            {
                c.AccountId = accId;
                linkedCash++;
            }
            else
            {
                // Son rakamga gore 100.{code:D2} dene (ornegin Code="1" -> "100.01")
                var m = System.Text.RegularExpressions.Regex.Match(c.Code, @"\d+$");
                if (m.Success)
                {
                    // The regex only accepts trailing digits, so a long run of digits can overflow
                    // int and make int.Parse throw, which aborts the whole linking step before
                    // anything is saved.
                    int n = int.Parse(m.Value);
                    // The number is zero-padded to two digits, so Code "K3" becomes "100.03",
                    // while 123 stays "100.123".
                    var key = $"100.{n:D2}";
                    if (dict.TryGetValue(key, out var accId2))
                    {
                        c.AccountId = accId2;
                        linkedCash++;
                    }
                }
            }
        }

        // Nothing is saved and no warning is added when no bank account or cash register was
        // linked.
        if (linkedBanks > 0 || linkedCash > 0)
        {
            await db.SaveChangesAsync(ct);
            result.Warnings.Add($"[TDHP] {linkedBanks} banka hesabı, {linkedCash} kasa Account ile eşleştirildi.");
        }
    }
}
