/*
 * Posts double-entry ledger vouchers for cheque and promissory-note events. PostCheckEventAsync
 * loads a check in its own context and transaction and picks one debit/credit account pair from
 * the check's current status and direction. It then chooses a posting date, makes sure an active
 * accounting period exists for that month, builds the voucher through BuildVoucherAsync, writes an
 * audit entry, and saves and commits. PostCheckProvisionAsync runs the same sequence for a fixed
 * provision entry on checks under follow-up. Failures come back in the result's Error text instead
 * of being thrown.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Accounting;

/// <summary>
/// Operasyonel belgeden çift kayıt muhasebe fişi üretir.
/// </summary>
public partial class AccountingPostingService : IAccountingPostingService
{
    #region Çekirdek yardımcılar

    /// <summary>Muhasebe dönemini bulur, yoksa oluşturur; kapalı döneme post edilmez.</summary>
    private static async Task<int> EnsurePeriodAsync(CyriviaDbContext ctx, int year, int month, CancellationToken ct)
    {
        // Periods are matched by year and month only. When none exists, one is created and saved
        // right away so that it gets an Id. Because the caller's transaction is open on this
        // context, that insert is discarded if the caller returns without committing.
        var period = await ctx.AccountingPeriods.FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);
        if (period == null)
        {
            // Example: for month 3, Code is "{year}-03", StartDate is the 1st of March, and
            // EndDate is the 1st of April minus one day, which is 31 March.
            var start = new DateTime(year, month, 1);
            period = new AccountingPeriod
            {
                Code = $"{year}-{month:D2}", Name = $"{year}/{month:D2}", Year = year, Month = month,
                StartDate = start, EndDate = start.AddMonths(1).AddDays(-1),
                Status = AccountingPeriodStatus.Aktif, CreatedDate = DateTime.UtcNow
            };
            ctx.AccountingPeriods.Add(period);
            await ctx.SaveChangesAsync(ct);
        }
        // A newly created period is always Aktif, so this throw only fires for an existing period.
        // Callers catch InvalidOperationException and turn its message into the result's Error.
        if (period.Status != AccountingPeriodStatus.Aktif)
            throw new InvalidOperationException($"Dönem {period.Code} kapalı/kilitli — muhasebeleştirilemez.");
        return period.Id;
    }

    private static async Task<string> NextVoucherNoAsync(CyriviaDbContext ctx, int year, int month, CancellationToken ct)
    {
        // Voucher numbers take the form prefix plus a four-digit sequence. Example: if the
        // database max is 12 and an unsaved local voucher holds 13, the result is
        // "MUH-YYYYMM-0014".
        var prefix = $"MUH-{year}{month:D2}-";
        // The dictionary is obtained per context instance, so cached maxima are shared only by
        // calls made on the same context.
        var cache = DbMaxVoucherSeqCache.GetValue(ctx, _ => new Dictionary<string, int>());
        int dbMax;
        lock (cache)
        {
            cache.TryGetValue(prefix, out dbMax);
        }
        // The database is queried only the first time a prefix is seen for this context. Later
        // calls reuse the cached database max and rely on the Local scan for anything added since.
        if (!cache.ContainsKey(prefix))
        {
            var dbNumbers = await ctx.LedgerTransactions.Where(t => t.VoucherNumber.StartsWith(prefix))
                .Select(t => t.VoucherNumber).ToListAsync(ct);
            dbMax = MaxSeq(dbNumbers);
            lock (cache)
            {
                cache[prefix] = dbMax;
            }
        }
        // Local also holds vouchers that were added but not yet saved. This gives several vouchers
        // built in one context consecutive numbers instead of repeating the same one.
        var localNumbers = ctx.LedgerTransactions.Local.Where(t => t.VoucherNumber != null && t.VoucherNumber.StartsWith(prefix)).Select(t => t.VoucherNumber);
        var max = Math.Max(dbMax, MaxSeq(localNumbers));
        return $"{prefix}{max + 1:D4}";
    }

    /// <summary>
    /// Takes the text after the last '-' as the sequence. Numbers with fewer than three parts, or
    /// with a non-numeric tail, are skipped. Empty input returns 0, so the first voucher of a month
    /// gets 0001. Example: "MUH-YYYYMM-0007" splits into three parts and yields 7.
    /// </summary>
    private static int MaxSeq(IEnumerable<string> voucherNumbers)
    {
        int max = 0;
        foreach (var n in voucherNumbers)
        {
            var p = n.Split('-');
            if (p.Length >= 3 && int.TryParse(p[^1], out var s) && s > max) max = s;
        }
        return max;
    }

    /// <summary>Ödeme bloğundaki PaymentMethod → hesap kodu.</summary>
    private static string MethodAccountCode(PaymentMethod m, bool isCollection) => m switch
    {
        PaymentMethod.Kasa => "100",
        PaymentMethod.BankaTransferi => "102",
        PaymentMethod.KrediKarti => "108",
        PaymentMethod.Cek => isCollection ? "101" : "103",
        PaymentMethod.Senet => isCollection ? "121" : "321",
        _ => "102"
    };

    #endregion

    /// <summary>
    /// The voucher reflects the check's status at the moment of the call. Statuses that do not
    /// apply to the check's direction return Success without creating any voucher.
    /// </summary>
    public async Task<AccountingPostingResult> PostCheckEventAsync(int checkId, int userId, CancellationToken ct = default)
    {
        var result = new AccountingPostingResult { Preview = false };
        try
        {
            // Every early return before CommitAsync disposes the transaction uncommitted, which
            // also drops a period created by EnsurePeriodAsync in this call.
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var chk = await ctx.Set<Check>().FirstOrDefaultAsync(c => c.Id == checkId, ct);
            if (chk == null) { result.Error = "Çek/senet bulunamadı."; return result; }

            // A true value means the check was received from a customer. A false value means it
            // was issued to a supplier.
            bool market = chk.Direction == CheckDirection.Alindi;
            string portfolio = CheckAccountResolver.PortfolioCode(chk.CheckType, chk.Direction, chk.DueDate);
            string inColl = CheckAccountResolver.InCollectionCode(chk.CheckType);
            // For collection, endorsement and bounced received checks, this flag decides whether
            // the credit leaves the in-collection account or the portfolio account.
            bool wasInCollection = chk.SentToCollectionDate.HasValue;

            // Each case adds exactly one debit line and one credit line for the same amount, which
            // keeps the voucher balanced.
            var lines = new List<(string accountCode, decimal debit, decimal credit, string? description)>();
            var amount = chk.Amount;

            string evt;
            switch (chk.Status)
            {
                // For a received check: Dr portfolio / Cr the customer's leaf under 120. For an
                // issued check: Dr the supplier's leaf under 320 / Cr portfolio.
                case CheckStatus.Alindi:
                {
                    evt = "Giriş";
                    if (market)
                    {
                        var cari = await CariLeafAsync(ctx, chk.CustomerId, "120", ct);
                        lines.Add((portfolio, amount, 0, "Alınan çek/senet portföye"));
                        lines.Add((cari, 0, amount, "Alıcılar (çek/senet karşılığı)"));
                    }
                    else
                    {
                        var ana = await CariLeafAsync(ctx, chk.SupplierId, "320", ct);
                        lines.Add((ana, amount, 0, "Satıcılar (çek/senet karşılığı)"));
                        lines.Add((portfolio, 0, amount, "Verilen çek/senet"));
                    }
                    break;
                }
                // Only received checks are handed to a bank for collection. For issued checks this
                // status posts nothing.
                case CheckStatus.TahsileVerildi:
                {
                    evt = "Tahsile Verildi";
                    if (!market)
                    {
                        result.Success = true;
                        return result;
                    }
                    lines.Add((inColl, amount, 0, "Bankaya tahsile verilen çek/senet"));
                    lines.Add((portfolio, 0, amount, "Portföyden tahsile çıkış"));
                    break;
                }
                case CheckStatus.Tahsil:
                {
                    evt = "Tahsil";
                    if (!market)
                    {
                        result.Success = true;
                        return result;
                    }
                    string kasa;
                    string description;
                    // When both a cash register and a bank account are set, the cash register
                    // wins.
                    if (chk.CashRegisterId.HasValue)
                    {
                        kasa = await ResolveCashTransferCodeAsync(ctx, chk.CashRegisterId, ct);
                        description = "Kasa (çek/senet tahsil)";
                    }
                    else
                    {
                        kasa = await ResolveBankTransferCodeAsync(ctx, chk.BankAccountId, ct);
                        description = "Bankalar (çek/senet tahsil)";
                    }
                    lines.Add((kasa, amount, 0, description));
                    // Example: 1,000 collected after being sent to the bank gives Dr bank 1,000 /
                    // Cr in-collection 1,000. Without a collection step, the credit goes to
                    // portfolio.
                    lines.Add((wasInCollection ? inColl : portfolio, 0, amount, "Çek/senet tahsil edildi"));
                    break;
                }
                // Only issued checks are paid out. The bank account is credited and the
                // issued-check account is closed.
                case CheckStatus.Odendi:
                {
                    evt = "Ödeme";
                    if (market)
                    {
                        result.Success = true;
                        return result;
                    }
                    var kasa = await ResolveBankTransferCodeAsync(ctx, chk.BankAccountId, ct);
                    lines.Add((portfolio, amount, 0, "Verilen çek/senet ödendi"));
                    lines.Add((kasa, 0, amount, "Bankalar (çek/senet ödeme)"));
                    break;
                }
                case CheckStatus.Ciro:
                {
                    evt = "Ciro";
                    if (!market)
                    {
                        result.Success = true;
                        return result;
                    }
                    // When no endorsement target is set, the call reports Success but posts
                    // nothing. Callers have to read Messages to notice this.
                    if (!chk.EndorsedToSupplierId.HasValue && !chk.EndorsedToCustomerId.HasValue && !chk.EndorsedToAccountId.HasValue)
                    {
                        result.Success = true;
                        result.Messages.Add($"Çek {chk.CheckNumber}: ciro hedefi (cari/hesap) seçilmemiş — GL fişi ÜRETİLMEDİ. Çeki düzenleyip ciro hedefini seçin, sonra yeniden deneyin.");
                        return result;
                    }
                    string target;
                    // Target precedence is supplier, then customer, then a directly chosen
                    // account.
                    if (chk.EndorsedToSupplierId.HasValue)
                        target = await CariLeafAsync(ctx, chk.EndorsedToSupplierId, "320", ct);
                    else if (chk.EndorsedToCustomerId.HasValue)
                        target = await CariLeafAsync(ctx, chk.EndorsedToCustomerId, "120", ct);
                    else
                    {
                        // A directly chosen account is looked up by Id and converted to a postable
                        // code. A missing or blank code ends the call with an error.
                        var codeValue = await ctx.Accounts.Where(a => a.Id == chk.EndorsedToAccountId!.Value).Select(a => a.Code).FirstOrDefaultAsync(ct);
                        if (string.IsNullOrWhiteSpace(codeValue)) { result.Error = $"Çek {chk.CheckNumber}: ciro edilen hesap bulunamadı (Id={chk.EndorsedToAccountId})."; return result; }
                        target = await ToPostableAsync(ctx, codeValue, ct);
                    }
                    lines.Add((target, amount, 0, "Ciro edilen taraf (çek ciro)"));
                    lines.Add((wasInCollection ? inColl : portfolio, 0, amount, "Çek ciro edildi"));
                    break;
                }
                // For a received check, the customer receivable is restored from wherever the
                // check sat. For an issued check, the portfolio entry is reversed back onto the
                // supplier payable.
                case CheckStatus.Karsiliksiz:
                {
                    evt = "Karşılıksız";
                    if (market)
                    {
                        var cari = await CariLeafAsync(ctx, chk.CustomerId, "120", ct);
                        lines.Add((cari, amount, 0, "Alıcılar (karşılıksız çek)"));
                        lines.Add((wasInCollection ? inColl : portfolio, 0, amount, "Karşılıksız çek portföyden"));
                    }
                    else
                    {
                        var cari = await CariLeafAsync(ctx, chk.SupplierId, "320", ct);
                        lines.Add((portfolio, amount, 0, "Verilen çek iadesi"));
                        lines.Add((cari, 0, amount, "Satıcılar (çek iadesi)"));
                    }
                    break;
                }
                // Moves the customer receivable to account 128. That code is used as written and
                // is not resolved to a leaf.
                case CheckStatus.Takipte:
                {
                    evt = "Takibe Alındı";
                    if (!market) { result.Success = true; return result; }
                    var cari = await CariLeafAsync(ctx, chk.CustomerId, "120", ct);
                    lines.Add(("128", amount, 0, "Şüpheli ticari alacak (karşılıksız çek takibi)"));
                    lines.Add((cari, 0, amount, "Alıcılardan şüpheliye devir"));
                    break;
                }
                // Any other status is treated as having no accounting effect.
                default:
                    result.Success = true;
                    return result;
            }

            // The status name becomes part of the source key, so each event for the same check Id
            // is kept apart.
            var sourceModule = $"Finans-Çek-{chk.Status}";
            // The period comes from this date, so a back-dated event posts into its own month. If
            // that month's period is closed, the call fails.
            var date = chk.Status switch
            {
                CheckStatus.Alindi => chk.EntryDate ?? chk.IssueDate,
                CheckStatus.TahsileVerildi => chk.SentToCollectionDate ?? DateTime.Today,
                _ => chk.CollectionDate ?? chk.ExitDate ?? DateTime.Today
            };
            int periodId;
            try { periodId = await EnsurePeriodAsync(ctx, date.Year, date.Month, ct); }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }
            LedgerTransaction? rl;
            try
            {
                // BuildVoucherAsync may return null. In that case no audit entry is written, but
                // the save and commit still run.
                rl = await BuildVoucherAsync(ctx, periodId, sourceModule, chk.Id, date,
                    $"Çek/Senet {evt} — {chk.CheckNumber}", VoucherType.Mahsup, lines, userId, ct);
            }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }
            // The audit entry is added to the same context, so it is saved and committed together
            // with the voucher.
            if (rl != null) IslemGunluguExtensions.Denetle(ctx, "Muhasebe", "Post", sourceModule, chk.Id,
                $"Çek/senet fişi ({evt}): {chk.CheckNumber} → fiş {rl.VoucherNumber} ({amount:N2} TL)", rl.VoucherNumber, "INFO");
            // The commit is required here. Without it, disposing the transaction would roll back
            // both the voucher and any new period.
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            result.Success = true;
            result.PeriodId = periodId;
            return result;
        }
        catch (Exception ex) { result.Error = ex.Message; return result; }
    }

    /// <summary>
    /// Karşılıksız çek karşılık fişi: Dr 654 (karşılık gideri) / Cr 129 (Şüpheli Ticari Alacaklar Karşılığı).
    /// </summary>
    public async Task<AccountingPostingResult> PostCheckProvisionAsync(int checkId, int userId, CancellationToken ct = default)
    {
        var result = new AccountingPostingResult { Preview = false };
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            var chk = await ctx.Set<Check>().FirstOrDefaultAsync(c => c.Id == checkId, ct);
            if (chk == null) { result.Error = "Çek/senet bulunamadı."; return result; }
            // Provisions are allowed only after the check has reached Takipte, the status in which
            // PostCheckEventAsync moves the receivable to 128.
            if (chk.Status != CheckStatus.Takipte)
            {
                result.Error = "Karşılık yalnız takipteki (Takipte) çekler için ayrılabilir.";
                return result;
            }

            // The provision is dated today, not by any of the check's dates, so it lands in the
            // current month's period.
            var date = DateTime.Today;
            int periodId;
            try { periodId = await EnsurePeriodAsync(ctx, date.Year, date.Month, ct); }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }

            // Fixed accounts are used: the full check amount is expensed to 654 and credited to
            // the allowance account 129.
            var lines = new List<(string accountCode, decimal debit, decimal credit, string? description)>
            {
                ("654", chk.Amount, 0, "Karşılık gideri (karşılıksız çek)"),
                ("129", 0, chk.Amount, "Şüpheli ticari alacaklar karşılığı")
            };
            LedgerTransaction? rl;
            try
            {
                rl = await BuildVoucherAsync(ctx, periodId, "Finans-Çek-Karşılık", chk.Id, date,
                    $"Çek Karşılık — {chk.CheckNumber}", VoucherType.Mahsup, lines, userId, ct);
            }
            catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }
            if (rl != null) IslemGunluguExtensions.Denetle(ctx, "Muhasebe", "Post", "Finans-Çek-Karşılık", chk.Id,
                $"Karşılıksız çek karşılık fişi: {chk.CheckNumber} → fiş {rl.VoucherNumber} ({chk.Amount:N2} TL)", rl.VoucherNumber, "INFO");
            // Same ordering as the event posting: save first, then commit, so the voucher and its
            // audit entry persist together.
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            result.Success = true;
            result.PeriodId = periodId;
            return result;
        }
        catch (Exception ex) { result.Error = ex.Message; return result; }
    }
}
