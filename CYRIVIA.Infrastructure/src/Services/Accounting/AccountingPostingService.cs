/*
 * Posts a purchase invoice to the ledger as one approved, balanced voucher, all inside a single
 * database transaction. It creates the invoice month's accounting period if there is none, refuses
 * periods that are not open, and runs the audit call before the final save. Invoices in draft or
 * cancelled state, and invoices that already have a non-cancelled voucher, return success without
 * a new voucher. The static helpers turn account codes into postable leaf or partner sub-account
 * codes. They also create LedgerAccount and GeneralLedgerAccount rows, whose names, type and
 * normal balance come from the code itself.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using AccountType = CYRIVIA.Domain.Entities.Accounting.AccountType;

namespace CYRIVIA.Infrastructure.Services.Accounting;

public partial class AccountingPostingService : IAccountingPostingService
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    public AccountingPostingService(IDbContextFactory<CyriviaDbContext> contextFactory) { _contextFactory = contextFactory; }

    /// <summary>Alış faturası → cyrivia_ledger_transactions (auto-post; aynı fatura zaten muhasebeleşmişse atla).</summary>
    public async Task<AccountingPostingResult> PostPurchaseInvoiceAsync(int invoiceId, int userId, CancellationToken ct = default)
    {
        // Errors are returned in Error rather than thrown, so callers always get a result object.
        var result = new AccountingPostingResult { Preview = false };
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
            // Any early return below exits without commit, so disposing the transaction rolls
            // back, including a period created at the step before an unbalanced voucher is found.
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            var pi = await ctx.PurchaseInvoices.Include(i => i.Details).ThenInclude(d => d.Tax).FirstOrDefaultAsync(i => i.Id == invoiceId, ct);
            if (pi == null) { result.Error = "Fatura bulunamadı."; return result; }
            // Draft and cancelled invoices count as success but leave PurchaseCount at 0.
            if (pi.Status == PurchaseInvoiceStatus.Draft || pi.Status == PurchaseInvoiceStatus.Cancelled) { result.Success = true; return result; }
            // A non-cancelled voucher with this source module and invoice id means the invoice is
            // already posted, so only the IsAccounted flag is repaired and committed.
            var alreadyPosted = await ctx.LedgerTransactions.AnyAsync(
                t => t.SourceModule == "Alış-Fatura" && t.SourceDocumentId == pi.Id && t.Status != VoucherStatus.Cancelled, ct);
            if (alreadyPosted) { pi.IsAccounted = true; await ctx.SaveChangesAsync(ct); await tx.CommitAsync(ct); result.Success = true; return result; }

            var year = pi.InvoiceDate.Year; var month = pi.InvoiceDate.Month;
            var period = await ctx.AccountingPeriods.FirstOrDefaultAsync(p => p.Year == year && p.Month == month, ct);
            // A missing period is built from the invoice month, e.g. month 2 gives code
            // "{year}-02"; AddMonths(1).AddDays(-1) lands on the month's true last day, leap years
            // included. It is saved at once so period.Id is set for the voucher.
            if (period == null) { var ps = new DateTime(year, month, 1); period = new AccountingPeriod { Code = $"{year}-{month:D2}", Name = $"{year}/{month:D2}", Year = year, Month = month,
                    StartDate = ps, EndDate = ps.AddMonths(1).AddDays(-1), Status = AccountingPeriodStatus.Open, CreatedDate = DateTime.UtcNow };
                ctx.AccountingPeriods.Add(period); await ctx.SaveChangesAsync(ct); }
            else if (period.Status != AccountingPeriodStatus.Open) { result.Error = "Dönem " + period.Code + " kapalı/kilitli — muhasebeleştirilemez."; return result; }

            var isReturn = pi.InvoiceTypeCode == "IADE";
            var lineRawList = await BuildPurchaseInvoiceLinesAsync(ctx, pi, ct);
            var td = lineRawList.Sum(l => l.Debit); var tcr = lineRawList.Sum(l => l.Credit);
            // The imbalance is rounded to cents, so a difference of 0.004 passes while 0.006
            // rounds to 0.01 and rejects the voucher.
            if (Math.Round(td - tcr, 2) != 0m) { result.Error = $"Dengesiz fiş: B {td:N2} ≠ A {tcr:N2}"; return result; }
            var voucher = new LedgerTransaction
            {
                VoucherNumber = await NextVoucherNoAsync(ctx, year, month, ct), PeriodId = period.Id, TransactionDate = pi.InvoiceDate,
                VoucherType = VoucherType.Purchase, Status = VoucherStatus.Approved,
                Description = isReturn ? "Alış İade Faturası " + pi.InvoiceNumber : "Alış Faturası " + pi.InvoiceNumber,
                SourceModule = "Alış-Fatura", SourceDocumentId = pi.Id, TotalDebit = td, TotalCredit = tcr,
                PostedDate = DateTime.UtcNow, PostedBy = userId, CreatedDate = DateTime.UtcNow
            };
            // Voucher lines are numbered from 1 in the order BuildPurchaseInvoiceLinesAsync
            // returned them.
            var lineNo = 1;
            foreach (var l in lineRawList)
                voucher.Lines.Add(new LedgerTransactionLine { LineNumber = lineNo++, AccountId = l.AccountId, DebitAmount = l.Debit, CreditAmount = l.Credit,
                    Description = l.Description, CreatedDate = DateTime.UtcNow });
            ctx.LedgerTransactions.Add(voucher);
            pi.IsAccounted = true;
            // The audit entry goes through the same context, so it is saved and committed together
            // with the voucher and the IsAccounted flag.
            IslemGunluguExtensions.Denetle(ctx, "Muhasebe", "Post", "Alış-Fatura", pi.Id,
                (isReturn ? "Alış iade faturası muhasebeleştirildi: " : "Alış faturası muhasebeleştirildi: ")
                + $"{pi.InvoiceNumber} → fiş {voucher.VoucherNumber} ({td:N2} TL)",
                voucher.VoucherNumber, "INFO");
            // A unique-key violation raised here is caught below and reported as success, covering
            // a second posting of the same invoice that won the race.
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            result.Success = true; result.PurchaseCount = 1; result.TotalDebit = td; result.TotalCredit = tcr; result.PeriodId = period.Id;
            return result;
        } catch (DbUpdateException ex) when (IsUniqueViolation(ex)) { result.Success = true; return result; }
          catch (Exception ex) { result.Error = ex.Message; return result; }
    }

    /// <summary>
    /// An empty or null code returns "". Only a code found in the chart with IsPostable false is
    /// redirected, to its first postable child by ordered code. For example, "320" with children
    /// "320.001" and "320.002" gives "320.001". Unknown or postable codes, and non-postable codes
    /// without children, come back unchanged.
    /// </summary>
    private static async Task<string> ToPostableAsync(CyriviaDbContext ctx, string? code, CancellationToken ct)
    {
        code = (code ?? "").Trim(); if (string.IsNullOrEmpty(code)) return code;
        return await ctx.GeneralLedgerAccounts.Where(a => a.AccountCode == code).Select(a => (bool?)a.IsPostable).FirstOrDefaultAsync(ct) == false
            ? await ctx.GeneralLedgerAccounts.Where(a => a.IsPostable && (a.AccountCode.StartsWith(code + ".") || a.AccountCode.StartsWith(code + "-")))
                         .OrderBy(a => a.AccountCode).Select(a => a.AccountCode).FirstOrDefaultAsync(ct) ?? code : code;
    }
    /// <summary>
    /// Uses the partner's own code when ResolveCariSub accepts it as a sub-account of the control
    /// code. Otherwise, or with no partner, it falls back to the control code's postable leaf.
    /// </summary>
    private async Task<string> CariLeafAsync(CyriviaDbContext ctx, int? partnerId, string controlCode, CancellationToken ct)
    {
        if (partnerId != null) { var pc = ResolveCariSub(await ctx.BusinessPartners.Where(b => b.Id == partnerId.Value)
                            .Select(b => b.PartnerCode).FirstOrDefaultAsync(ct) ?? "", controlCode); if (pc != controlCode) return pc; }
        return await ToPostableAsync(ctx, controlCode, ct);
    }
    private static bool IsUniqueViolation(Exception ex) => DbErrors.IsUniqueViolation(ex);
    /// <summary>
    /// Returns an existing LedgerAccount id by exact code. Otherwise the name is taken from the
    /// first non-empty source: DisplayName, the chart name unless it is garbage, the 120./320.
    /// partner name, then DefaultName. SaveChanges here also flushes any other pending changes in
    /// the context.
    /// </summary>
    static async Task<int> EnsureAccountAsync(CyriviaDbContext ctx, string code, CancellationToken ct)
    {
        var existing = await ctx.LedgerAccounts.Where(a => a.AccountCode == code).Select(a => (int?)a.Id).FirstOrDefaultAsync(ct);
        if (existing != null) return existing.Value;
        var name = CheckAccountResolver.DisplayName(code);
        if (string.IsNullOrWhiteSpace(name)) { name = await ctx.GeneralLedgerAccounts.Where(g => g.AccountCode == code).Select(g => g.AccountName).FirstOrDefaultAsync(ct); if (CheckAccountResolver.IsGarbageName(name)) name = null; }
        if (string.IsNullOrWhiteSpace(name)) name = await ResolvePartnerAccountNameAsync(ctx, code, ct);
        if (string.IsNullOrWhiteSpace(name)) name = DefaultName(code);
        var la = new LedgerAccount { AccountCode = code, AccountName = name, Level = 1, IsPostable = true,
            AccountType = MapType(code), NormalBalance = MapNormal(code),
            IsCashAccount = code == "100", IsBankAccount = code == "102",
            IsControlAccount = code == "120" || code == "320", CreatedDate = DateTime.UtcNow };
        ctx.LedgerAccounts.Add(la);
        await UpsertGeneralLedgerAccountAsync(ctx, code, name, ct);
        await ctx.SaveChangesAsync(ct);
        return la.Id;
    }

    /// <summary>
    /// Adds nothing for codes not starting with a digit, or for 120/320 partner sub-accounts. An
    /// existing row only has a garbage name replaced by a non-garbage one. The new row is left for
    /// the caller's SaveChanges.
    /// </summary>
    private static async Task UpsertGeneralLedgerAccountAsync(CyriviaDbContext ctx, string code, string name, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(code) || code.Length == 0 || !char.IsDigit(code[0])) return;
        if (code.StartsWith("120.") || code.StartsWith("320.") || code.StartsWith("120-") || code.StartsWith("320-")) return;
        var g = await ctx.GeneralLedgerAccounts.FirstOrDefaultAsync(g => g.AccountCode == code, ct);
        if (g != null) { if (CheckAccountResolver.IsGarbageName(g.AccountName) && !CheckAccountResolver.IsGarbageName(name)) g.AccountName = name; return; }

        var seg = code.Split('.', '-');
        var segCode = seg[0];
        int cls = code[0] - '0';
        // For example, "153.01" gives class 1, group 15, level 2 and parent "153". A one-digit
        // code such as "7" gives group 70.
        int grp = segCode.Length >= 2 && int.TryParse(segCode[..2], out var gi) ? gi : cls * 10;
        int? prn = null;
        if (seg.Length > 1)
        {
            // The parent is everything before the last separator, so "770.01-3" looks up "770.01".
            // The parent id stays null when no such row exists.
            string parentCode = code[..code.LastIndexOfAny(new[] { '.', '-' })];
            prn = await ctx.GeneralLedgerAccounts.Where(p => p.AccountCode == parentCode).Select(p => (int?)p.Id).FirstOrDefaultAsync(ct);
        }
        ctx.GeneralLedgerAccounts.Add(new GeneralLedgerAccount { AccountCode = code, AccountName = name, AccountClass = cls, AccountGroup = grp, AccountLevel = seg.Length,
            ParentAccountId = prn, AccountType = MapType(code).ToString(), AccountNature = MapNormal(code).ToString(), IsPostable = true, CreatedDate = DateTime.UtcNow });
    }

    private static async Task<string?> ResolvePartnerAccountNameAsync(CyriviaDbContext ctx, string code, CancellationToken ct)
    {
        // Tries the Accounts table by exact code first. Then it tries partners whose code matches
        // either the dotted or the dashed form, so "320.015" also finds "320-015".
        if (!code.StartsWith("120.") && !code.StartsWith("320.")) return null;
        var byTutar = await ctx.Accounts.Where(a => a.Code == code && !a.IsDeleted).Select(a => a.Name).FirstOrDefaultAsync(ct);
        if (!string.IsNullOrWhiteSpace(byTutar)) return byTutar;
        var dash = code.Replace('.', '-');
        return await ctx.Set<BusinessPartner>().Where(bp => !bp.IsDeleted && (bp.PartnerCode == code || bp.PartnerCode == dash)).Select(bp => bp.CompanyName).FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Falls back to DefaultName only when DisplayName returns null.
    /// </summary>
    private static string LineName(string code) => CheckAccountResolver.DisplayName(code) ?? DefaultName(code);

    /// <summary>
    /// Codes outside this fixed list get "Hesap " plus the code.
    /// </summary>
    internal static string DefaultName(string code) => code switch
    {
        "100" => "Kasa", "101" => "Alınan Çekler", "102" => "Bankalar", "103" => "Verilen Çekler", "108" => "Diğer Hazır Değerler (Kredi Kartı)",
        "120" => "Alıcılar", "121" => "Alacak Senetleri",
        "150" => "İlk Madde ve Malzeme", "151" => "Yarı Mamuller - Üretim", "152" => "Mamuller", "153" => "Ticari Mallar", "157" => "Diğer Stoklar",
        "190" => "Devreden KDV", "191" => "İndirilecek KDV", "320" => "Satıcılar", "321" => "Borç Senetleri", "360" => "Ödenecek Vergi ve Fonlar", "391" => "Hesaplanan KDV",
        "653" => "Komisyon Giderleri",
        "600" => "Yurtiçi Satışlar", "601" => "Yurtdışı Satışlar", "610" => "Satıştan İadeler",
        "620" => "Satılan Mamulün Maliyeti", "621" => "Satılan Ticari Mallar Maliyeti", "622" => "Satılan Hizmet Maliyeti",
        "642" => "Faiz Gelirleri", "646" => "Kambiyo Kârları", "656" => "Kambiyo Zararları",
        "690" => "Dönem Kârı veya Zararı", "692" => "Dönem Net Kârı veya Zararı", "590" => "Dönem Net Kârı", "591" => "Dönem Net Zararı",
        "720" => "Direkt İşçilik Giderleri", "721" => "Direkt İşçilik Giderleri Yansıtma", "730" => "Genel Üretim Giderleri", "731" => "Genel Üretim Giderleri Yansıtma", "770" => "Genel Yönetim Giderleri",
        _ => "Hesap " + code };

    /// <summary>
    /// Chosen by the first digit, and an empty code counts as Asset. Within class 6, codes starting
    /// 69 are Equity and codes starting 60 or 64 are Revenue; every other 6xx, such as 610, 620 or
    /// 656, is Expense. Digits 8, 9 and non-digits fall to Asset.
    /// </summary>
    private static AccountType MapType(string code) => code.Length == 0 ? AccountType.Asset : code[0] switch
    { '1' or '2' => AccountType.Asset, '3' or '4' => AccountType.Liability, '5' => AccountType.Equity,
      '6' => code.StartsWith("69") ? AccountType.Equity : (code.StartsWith("60") || code.StartsWith("64") ? AccountType.Revenue : AccountType.Expense),
      '7' => AccountType.Expense, _ => AccountType.Asset };
    /// <summary>
    /// Asset and Expense accounts are debit-normal, the rest credit-normal, e.g. 391 (Liability)
    /// and 600 (Revenue) give Credit.
    /// </summary>
    private static BalanceDirection MapNormal(string code) => MapType(code) is AccountType.Asset or AccountType.Expense ? BalanceDirection.Debit : BalanceDirection.Credit;

    /// <summary>
    /// The partner code is kept only if it is longer than the control code, starts with it and
    /// contains '.' or '-'. For example, "120.0042" under "120" is kept, while "1205" or "C0042"
    /// yields "120".
    /// </summary>
    internal static string ResolveCariSub(string partnerCode, string controlCode)
    {
        var pc = (partnerCode ?? "").Trim();
        return pc.Length > controlCode.Length && pc.StartsWith(controlCode) && (pc.Contains('.') || pc.Contains('-')) ? pc : controlCode;
    }
}
