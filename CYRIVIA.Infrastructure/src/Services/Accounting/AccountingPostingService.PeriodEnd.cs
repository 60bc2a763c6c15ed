/*
 * Runs the month-end posting batch for one accounting period inside a single database transaction.
 * It finds or opens the period, then nets VAT accounts 391 and 191 into 360 or 190. It revalues
 * open foreign-currency receivables and payables at the latest rate before month end and posts a
 * reversal on the first day of the next month. In December, when closing is requested, it
 * transfers 6xx/7xx balances through 690 and 692 to 590 or 591. Each voucher is guarded by a
 * SourceModule plus period-id lookup, so a rerun skips steps already posted. Totals and messages
 * gather in one result; preview rolls everything back, otherwise the period may be locked, an
 * audit entry added and the transaction committed.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Infrastructure.Services.Accounting
{
    /// <summary>Dönem sonu toplu mahsup servisi.</summary>
    public partial class AccountingPostingService : IAccountingPostingService
    {
        /// <summary>
        /// Every outcome comes back through the returned result rather than as an exception: an
        /// open-period conflict, an unbalanced VAT voucher or any thrown exception sets Error.
        /// Success is set only after the final rollback or commit. closePeriod both enables the
        /// December income/expense closing and locks the period in any month.
        /// </summary>
        public async Task<AccountingPostingResult> RunAsync(int year, int month, int userId,
            bool preview = false, bool closePeriod = false, CancellationToken ct = default)
        {
            // Preview is recorded on the result up front so the caller can tell a dry run from a
            // real post even when an early return fires.
            var result = new AccountingPostingResult { Preview = preview };
            try
            {
                // Preview'da her ŞEY transaction içinde (tek nokta: en sonda) geri alınır.
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                // All saves below, including the intermediate ones, run inside this transaction.
                // An early return or exception disposes it uncommitted, so nothing persists, not
                // even a newly created period row.
                await using var tx = await ctx.Database.BeginTransactionAsync(ct);
                // monthEnd is an exclusive upper bound, the first day of the next month. For month
                // 12 it is January 1 of year+1, so `< monthEnd` covers the whole of December.
                var monthStart = new DateTime(year, month, 1);
                var monthEnd = monthStart.AddMonths(1);
                // A missing period is created as Open. An existing period that is not Open stops
                // the run, so a closed or locked month is never posted to again.
                var period = await ctx.AccountingPeriods.FirstOrDefaultAsync(
                    p => p.Year == year && p.Month == month, ct);
                if (period == null)
                {
                    // Code and Name use a two-digit month, so month 3 gives "{year}-03". EndDate
                    // is the last calendar day, one day before monthEnd.
                    period = new AccountingPeriod
                    {
                        Code = $"{year}-{month:D2}", Name = $"{year}/{month:D2}", Year = year, Month = month,
                        StartDate = monthStart, EndDate = monthEnd.AddDays(-1), Status = AccountingPeriodStatus.Open,
                        CreatedDate = DateTime.UtcNow
                    };
                    ctx.AccountingPeriods.Add(period);
                    // Saved at once so the database assigns period.Id. The ledger queries and
                    // every voucher below filter on or reference that id.
                    await ctx.SaveChangesAsync(ct);
                }
                else if (period.Status != AccountingPeriodStatus.Open)
                {
                    // Returning here leaves Success unset and skips every posting step.
                    result.Error = $"Dönem {period.Code} zaten kapalı/kilitli.";
                    return result;
                }
                // Id and code are copied to the result before any posting, so later errors still
                // report which period was processed.
                result.PeriodId = period.Id;
                result.PeriodCode = period.Code;

                // ---- KDV MAHSUP ----
                var a391 = await EnsureAccountAsync(ctx, "391", ct); // Hesaplanan KDV
                var a191 = await EnsureAccountAsync(ctx, "191", ct); // İndirilecek KDV
                var a360 = await EnsureAccountAsync(ctx, "360", ct); // Ödenecek Vergi ve Fonlar
                var a190 = await EnsureAccountAsync(ctx, "190", ct); // Devreden KDV
                // Only Posted vouchers already attached to this period count. Lines dated in the
                // month but filed under another period are ignored.
                var mevcutKdv = await ctx.LedgerTransactionLines
                    .Where(l => l.AccountId == a391 && l.Transaction.PeriodId == period.Id && l.Transaction.Status == VoucherStatus.Posted)
                    .ToListAsync(ct);
                var mevcutIndirilecekKdv = await ctx.LedgerTransactionLines
                    .Where(l => l.AccountId == a191 && l.Transaction.PeriodId == period.Id && l.Transaction.Status == VoucherStatus.Posted)
                    .ToListAsync(ct);
                // 391 is a credit-balance account and 191 a debit-balance account, so each balance
                // is taken in its natural direction. A negative value means the account is
                // overdrawn the other way, and such a value is not closed below.
                var hesaplananKdv = mevcutKdv.Sum(l => l.CreditAmount) - mevcutKdv.Sum(l => l.DebitAmount);
                var indirilecekKdv = mevcutIndirilecekKdv.Sum(l => l.DebitAmount) - mevcutIndirilecekKdv.Sum(l => l.CreditAmount);
                result.Messages.Add($"Hesaplanan KDV (391): {hesaplananKdv:N2}");
                result.Messages.Add($"İndirilecek KDV (191): {indirilecekKdv:N2}");
                // When both balances are zero or negative, no VAT voucher is built and only a
                // message is added.
                if (hesaplananKdv > 0 || indirilecekKdv > 0)
                {
                    // Idempotency: bu dönem için KDV mahsubu zaten yapıldıysa atla
                    bool kdvVar = await ctx.LedgerTransactions.AnyAsync(
                        t => t.SourceModule == "KDV-Mahsup" && t.SourceDocumentId == period.Id, ct);
                    // The lookup keys on SourceModule "KDV-Mahsup" with SourceDocumentId equal to
                    // the period id. One VAT offset per period is possible, and the fixed -0001
                    // voucher number relies on that.
                    if (kdvVar)
                    {
                        result.Messages.Add("Bu dönem için KDV mahsubu zaten yapılmış.");
                    }
                    else
                    {
                        // AddLine receives the running line number and the debit and credit totals
                        // by ref. td and tcr end up holding the voucher totals checked below.
                        var lines = new List<LedgerTransactionLine>();
                        int ln = 1;
                        decimal td = 0, tcr = 0;
                        if (hesaplananKdv > 0) AddLine(lines, a391, hesaplananKdv, 0, "Hesaplanan KDV kapama", ref ln, ref td, ref tcr);
                        if (indirilecekKdv > 0) AddLine(lines, a191, 0, indirilecekKdv, "İndirilecek KDV kapama", ref ln, ref td, ref tcr);
                        // Worked example: 391 = 1,000 and 191 = 700 gives debit 391 1,000, credit
                        // 191 700 and credit 360 300. With 191 = 1,200 instead, debit 190 200
                        // balances it, and td = tcr = 1,200. Equal balances add no third line.
                        var sonuc = hesaplananKdv - indirilecekKdv;
                        if (sonuc > 0) AddLine(lines, a360, 0, sonuc, "Ödenecek KDV", ref ln, ref td, ref tcr);
                        else if (sonuc < 0) AddLine(lines, a190, -sonuc, 0, "Devreden KDV", ref ln, ref td, ref tcr);
                        // The comparison is rounded to two decimals so sub-cent noise is not
                        // flagged. An imbalance aborts the whole run and the transaction is
                        // disposed uncommitted.
                        if (Math.Round(td - tcr, 2) != 0)
                        {
                            result.Error = $"KDV mahsup fişi dengesiz (B {td:N2} ≠ A {tcr:N2}).";
                            return result;
                        }
                        // Dated on the last day of the month and typed Closing. TotalDebit and
                        // TotalCredit come from the accumulated line totals rather than being
                        // recomputed.
                        var vKdv = new LedgerTransaction
                        {
                            VoucherNumber = $"MAH-{year}{month:D2}-0001", PeriodId = period.Id,
                            TransactionDate = monthEnd.AddDays(-1), VoucherType = VoucherType.Closing,
                            Status = VoucherStatus.Posted, Description = $"KDV Mahsubu {period.Code}",
                            SourceModule = "KDV-Mahsup", SourceDocumentId = period.Id, TotalDebit = td, TotalCredit = tcr,
                            PostedDate = DateTime.UtcNow, PostedBy = userId, CreatedDate = DateTime.UtcNow
                        };
                        foreach (var l in lines) vKdv.Lines.Add(l);
                        ctx.LedgerTransactions.Add(vKdv);
                        // Assigned rather than incremented, since at most one VAT voucher is
                        // produced per run.
                        result.MahsupCount = 1;
                        result.TotalDebit += td;
                        result.TotalCredit += tcr;
                        result.Messages.Add(sonuc > 0 ? $"→ Ödenecek KDV (360): {sonuc:N2}"
                            : sonuc < 0 ? $"→ Devreden KDV (190): {-sonuc:N2}" : "→ KDV sıfırlandı.");
                    }
                }
                else
                {
                    result.Messages.Add("Mahsup için KDV bakiyesi yok.");
                }

                // ---- KUR FARKI REVALÜASYONU ----
                // Dönem sonu: yabancı para ile açılmış ve kapanmamış cari kalemlerin dönem sonu
                // kuruyla yeniden değerlenmesi. Kâr → 646 Kambiyo Kârı, zarar → 656 Kambiyo Zararı;
                // karşı hesap kalemin cari hesabı (120/320).
                bool revalVar = await ctx.LedgerTransactions.AnyAsync(
                    t => t.SourceModule == "Kur-Reval" && t.SourceDocumentId == period.Id, ct);
                // The whole revaluation, including its reversal, is skipped when a "Kur-Reval"
                // voucher already exists for this period.
                if (!revalVar)
                {
                    // FirstOrDefault yields 0 when no default currency exists, which triggers the
                    // lookup by code. Items with CurrencyId 0 are excluded below regardless.
                    int defCur = await ctx.Set<Currency>().Where(c => c.IsDefault).Select(c => c.Id).FirstOrDefaultAsync(ct);
                    if (defCur == 0)
                        defCur = await ctx.Set<Currency>().Where(c => c.CurrencyCode == "TRY").Select(c => c.Id).FirstOrDefaultAsync(ct);

                    // Open items are selected by date only (before monthEnd), not by period, so
                    // earlier unclosed items are revalued again each month. Only the fields used
                    // for grouping and the remaining-balance arithmetic are loaded.
                    var openItems = await ctx.CurrentAccountTransactions
                        .Where(t => t.IsActive && !t.IsClosed && t.CurrencyId != defCur && t.CurrencyId != 0
                                    && t.TransactionDate < monthEnd)
                        .Select(t => new
                        {
                            t.AccountType, t.CustomerId, t.SupplierId, t.CurrencyId,
                            t.DebitAmount, t.CreditAmount, t.ExchangeRate, t.ClosedAmount
                        })
                        .ToListAsync(ct);
                    if (openItems.Count > 0)
                    {
                        // Dönem sonundan önceki en son kur; yoksa 0 (kalem atlanır).
                        var rates = await ctx.ExchangeRates
                            .Where(r => r.IsActive && !r.IsDeleted && r.RateDate < monthEnd)
                            .Select(r => new { r.CurrencyId, r.Rate, r.RateDate })
                            .ToListAsync(ct);
                        // Rates are loaded once and filtered in memory per currency.
                        // FirstOrDefault on decimal returns 0 when a currency has no rate before
                        // monthEnd, and such groups are then skipped.
                        decimal EnSonKur(int curId) => rates.Where(r => r.CurrencyId == curId)
                            .OrderByDescending(r => r.RateDate).Select(r => r.Rate).FirstOrDefault();
                        var a646 = await EnsureAccountAsync(ctx, "646", ct); // Kambiyo Kârı
                        var a656 = await EnsureAccountAsync(ctx, "656", ct); // Kambiyo Zararı
                        var a120 = await EnsureAccountAsync(ctx, "120", ct); // Alıcılar
                        var a320 = await EnsureAccountAsync(ctx, "320", ct); // Satıcılar
                        var revLines = new List<LedgerTransactionLine>();
                        int rvn = 1; decimal rvd = 0, rvc = 0;
                        // Remaining open amount in the item's natural direction: debit minus
                        // credit for customers, credit minus debit for suppliers, less the amount
                        // already closed. Positive means still owed.
                        static decimal KalanTutar(decimal debit, decimal credit, decimal closed, bool isCustomer)
                            => isCustomer ? (debit - credit - closed) : (credit - debit - closed);
                        // One revaluation pair is posted per counterparty and currency, so a
                        // customer with several open items in one currency yields a single net
                        // difference.
                        foreach (var grp in openItems.GroupBy(x => new { x.AccountType, x.CustomerId, x.SupplierId, x.CurrencyId }))
                        {
                            decimal kur = EnSonKur(grp.Key.CurrencyId);
                            if (kur <= 0) continue; // sentinel/tanımsız — atla (güvenli)
                            bool isCustomer = grp.Key.AccountType == CurrentAccountType.Customer;

                            // tlSum treats stored amounts as local-currency values. fxSum divides
                            // each item by its own booking rate to recover the foreign amount, and
                            // a rate of 0 or less counts as 1, leaving that item unchanged.
                            decimal tlSum = grp.Sum(x => KalanTutar(x.DebitAmount, x.CreditAmount, x.ClosedAmount, isCustomer));
                            decimal fxSum = grp.Sum(x => KalanTutar(x.DebitAmount, x.CreditAmount, x.ClosedAmount, isCustomer)
                                / (x.ExchangeRate <= 0 ? 1 : x.ExchangeRate));
                            // Worked example: 3,000 booked at rate 30 is 100 units; at month-end
                            // rate 32 that is 3,200, so the difference is +200. A customer gets
                            // debit 120 and credit 646. A supplier with the same figures gets
                            // debit 656 and credit 320.
                            var fark = Math.Round((fxSum * kur) - tlSum, 2);
                            if (fark == 0) continue;
                            if (isCustomer)
                            {
                                if (fark > 0) { RevLine(revLines, a120, fark, 0, "Kur farkı (alacak artış)", ref rvn, ref rvd, ref rvc); RevLine(revLines, a646, 0, fark, "Kambiyo Kârı", ref rvn, ref rvd, ref rvc); }
                                else { RevLine(revLines, a656, -fark, 0, "Kambiyo Zararı", ref rvn, ref rvd, ref rvc); RevLine(revLines, a120, 0, -fark, "Kur farkı (alacak azalış)", ref rvn, ref rvd, ref rvc); }
                            }
                            else // tedarikçi borcu TL değer artınca 320 artar → dönem zararı
                            {
                                if (fark > 0) { RevLine(revLines, a656, fark, 0, "Kambiyo Zararı", ref rvn, ref rvd, ref rvc); RevLine(revLines, a320, 0, fark, "Kur farkı (borç artış)", ref rvn, ref rvd, ref rvc); }
                                else { RevLine(revLines, a320, -fark, 0, "Kur farkı (borç azalış)", ref rvn, ref rvd, ref rvc); RevLine(revLines, a646, 0, -fark, "Kambiyo Kârı", ref rvn, ref rvd, ref rvc); }
                            }
                        }
                        // Each group adds an equal debit and credit, so the balance check acts as
                        // a guard. When every group rounds to zero or lacks a rate, nothing is
                        // posted.
                        if (revLines.Count > 0 && Math.Round(rvd - rvc, 2) == 0)
                        {
                            var vRev = new LedgerTransaction
                            {
                                VoucherNumber = $"KUR-{year}{month:D2}-0001", PeriodId = period.Id,
                                TransactionDate = monthEnd.AddDays(-1), VoucherType = VoucherType.Closing,
                                Status = VoucherStatus.Posted, Description = $"Dönem Sonu Kur Farkı Revalüasyonu {period.Code}",
                                SourceModule = "Kur-Reval", SourceDocumentId = period.Id, TotalDebit = rvd, TotalCredit = rvc,
                                PostedDate = DateTime.UtcNow, PostedBy = userId, CreatedDate = DateTime.UtcNow
                            };
                            foreach (var l in revLines) vRev.Lines.Add(l);
                            ctx.LedgerTransactions.Add(vRev);
                            result.TotalDebit += rvd;
                            result.TotalCredit += rvc;
                            // Incremented, not assigned, so the counter reports how many
                            // revaluation vouchers this run added.
                            result.FxRevalCount++;
                            result.Messages.Add($"Kur farkı revalüasyonu: {revLines.Count} satır (646 kâr {revLines.Where(l => l.AccountId == a646).Sum(l => l.CreditAmount):N2} / 656 zarar {revLines.Where(l => l.AccountId == a656).Sum(l => l.DebitAmount):N2}).");

                            // REVALÜASYON TERS KAYDI: revalüasyon ertesi dönemin ilk gününde ters fişle
                            // geri alınır; böylece ertesi dönemdeki tahsilat/ödemede kur farkı mükerrer olmaz.
                            var ertesiTarih = monthEnd;
                            // ertesiTarih is the first day of the next month, so for December the
                            // reversal lands in January of the next year. A period id of 0 marks
                            // the next period as unusable.
                            int kilitPeriodId;
                            try
                            {
                                // An InvalidOperationException from this call is treated as the
                                // next period being closed, per the message below. The revaluation
                                // itself is still kept.
                                kilitPeriodId = await EnsurePeriodAsync(ctx, ertesiTarih.Year, ertesiTarih.Month, ct);
                            }
                            catch (InvalidOperationException)
                            {
                                kilitPeriodId = 0; // ertesi dönem kapalı
                            }
                            // The reversal is checked separately by its own SourceModule keyed to
                            // this period id. When it already exists, no message is added.
                            bool tersKayitVar = kilitPeriodId > 0 && await ctx.LedgerTransactions.AnyAsync(
                                t => t.SourceModule == "Kur-Reval-Ters" && t.SourceDocumentId == period.Id, ct);
                            if (kilitPeriodId > 0 && !tersKayitVar)
                            {
                                // The voucher number comes from the next month's sequence, unlike
                                // the fixed -0001 numbers used within this period.
                                var vTers = new LedgerTransaction
                                {
                                    VoucherNumber = await NextVoucherNoAsync(ctx, ertesiTarih.Year, ertesiTarih.Month, ct),
                                    PeriodId = kilitPeriodId, TransactionDate = ertesiTarih,
                                    VoucherType = VoucherType.Closing, Status = VoucherStatus.Posted,
                                    Description = $"Kur Farkı Revalüasyonu TERS KAYIT ({period.Code} devri)",
                                    SourceModule = "Kur-Reval-Ters", SourceDocumentId = period.Id,
                                    TotalDebit = rvc,
                                    TotalCredit = rvd,
                                    PostedDate = DateTime.UtcNow, PostedBy = userId, CreatedDate = DateTime.UtcNow
                                };
                                // Each line mirrors a revaluation line with debit and credit
                                // swapped, so the next month starts from the original booked
                                // values. The header totals are swapped the same way.
                                int tln = 1;
                                foreach (var l in revLines)
                                    vTers.Lines.Add(new LedgerTransactionLine
                                    {
                                        LineNumber = tln++, AccountId = l.AccountId,
                                        DebitAmount = l.CreditAmount, CreditAmount = l.DebitAmount, // ters fiş
                                        Description = "Ters kayıt — " + l.Description, CreatedDate = DateTime.UtcNow
                                    });
                                ctx.LedgerTransactions.Add(vTers);
                                result.Messages.Add("Kur reval TERS KAYDI ertesi döneme yazıldı (mükerrer fark önlenir).");
                            }
                            else if (kilitPeriodId == 0)
                            {
                                // The revaluation stays posted without its reversal, and the
                                // message warns that a later settlement may book the difference
                                // again.
                                result.Messages.Add("Kur reval ters kaydı ATLANDI (ertesi dönem kapalı) — ertesi dönemde tahsilat olursa kur farkı mükerrer yazılabilir.");
                            }
                        }
                        else if (revLines.Count > 0)
                        {
                            // Only reached when lines exist but the totals differ. The revaluation
                            // is dropped while the rest of the run continues.
                            result.Messages.Add($"Kur reval fişi dengesiz, atlandı (B {rvd:N2} ≠ A {rvc:N2}).");
                        }
                    }
                }

                // ---- DÖNEM SONU GELİR/GİDER KAPANIŞI ----
                // 6xx/7xx hesaplarının dönem net bakiyesi 690 Dönem Kârı/Zararı'na, 692 üzerinden
                // 590 (Dönem Net Kârı) veya 591 (Dönem Net Zararı)'na devredilir. 692 ara hesabının
                // dönem sonu bakiyesi SIFIRLANIR.
                // Yalnız Aralık ayı kapatılırken; önceki kapanış fişi varsa atlanır.
                bool kapanisVar = await ctx.LedgerTransactions.AnyAsync(
                    t => t.SourceModule == "Kapanış-Sonuç" && t.SourceDocumentId == period.Id, ct);
                // The "Kapanış-Sonuç" lookup runs on every call, but closing only happens for
                // December with closePeriod set and no earlier closing voucher for this period.
                if (closePeriod && month == 12 && !kapanisVar)
                {
                    // Accounts are chosen by code prefix alone. Any account whose code starts with
                    // 6 or 7 takes part.
                    var incomeStatementAccList = await ctx.LedgerAccounts
                        .Where(a => a.AccountCode.StartsWith("6") || a.AccountCode.StartsWith("7"))
                        .Select(a => new { a.Id, a.AccountCode })
                        .ToListAsync(ct);
                    var incomeStatementAccIds = incomeStatementAccList.Select(a => a.Id).ToList();
                    // The map from id to code only supplies the account code shown in each closing
                    // line's description.
                    var incomeStatementCodes = incomeStatementAccList.ToDictionary(a => a.Id, a => a.AccountCode);

                    // Bu çalıştırmada eklenen fişler de sorguya girsin diye önce kaydedilir (transaction içinde).
                    await ctx.SaveChangesAsync(ct);
                    // The range runs from January 1 to monthEnd, so the whole year's posted
                    // activity is closed, not just December's. Grouping and summing happen in the
                    // database.
                    var yearStart = new DateTime(year, 1, 1);
                    // Kapanan yılın (Ocak–Aralık) ledger satırları.
                    var satirlar = await ctx.LedgerTransactionLines
                        .Where(l => incomeStatementAccIds.Contains(l.AccountId)
                                    && l.Transaction.TransactionDate >= yearStart
                                    && l.Transaction.TransactionDate < monthEnd
                                    && l.Transaction.Status == VoucherStatus.Posted)
                        .GroupBy(l => l.AccountId)
                        .Select(g => new { AccountId = g.Key, Debit = g.Sum(x => x.DebitAmount), Credit = g.Sum(x => x.CreditAmount) })
                        .ToListAsync(ct);
                    // Revenue and expense totals are tracked apart from the voucher totals ctd and
                    // ctc because they drive the net result line.
                    var closeLines = new List<LedgerTransactionLine>();
                    int cln = 1; decimal ctd = 0, ctc = 0; decimal gelirToplam = 0, giderToplam = 0;
                    foreach (var g in satirlar)
                    {
                        // Whether a balance counts as expense or revenue depends on the sign of
                        // its net balance, not its prefix. A zero balance adds no line.
                        var fark = g.Debit - g.Credit; // 6xx (gider) → Borç > 0 ; 7xx (gelir) → Borç < 0
                        if (fark > 0) // Gider pozitif → Alacak ile kapat
                        { AddLine(closeLines, g.AccountId, 0, fark, $"Gider kapama ({incomeStatementCodes[g.AccountId]})", ref cln, ref ctd, ref ctc); giderToplam += fark; }
                        else if (fark < 0) // Gelir negatif → Borç ile kapat
                        { AddLine(closeLines, g.AccountId, -fark, 0, $"Gelir kapama ({incomeStatementCodes[g.AccountId]})", ref cln, ref ctd, ref ctc); gelirToplam += -fark; }
                    }
                    // With no non-zero 6xx/7xx balances, nothing is closed or transferred.
                    if (closeLines.Count > 0)
                    {
                        // Net etki: gelir - gider. Pozitifse kâr (590), negatifse zarar (591).
                        var a690 = await EnsureAccountAsync(ctx, "690", ct);
                        // Worked example: revenue 1,000 and expense 800 give credit 690 200. The
                        // voucher then has debits 1,000 and credits 800 + 200, so it balances.
                        var netSonuc = gelirToplam - giderToplam;
                        if (netSonuc > 0) AddLine(closeLines, a690, 0, netSonuc, "Dönem Kârı (690)", ref cln, ref ctd, ref ctc);
                        else if (netSonuc < 0) AddLine(closeLines, a690, -netSonuc, 0, "Dönem Zararı (690)", ref cln, ref ctd, ref ctc);

                        // An imbalance here skips both closing vouchers but still lets the period
                        // lock and commit.
                        if (Math.Round(ctd - ctc, 2) == 0)
                        {
                            var vClose = new LedgerTransaction
                            {
                                VoucherNumber = $"KAP-{year}{month:D2}-0001", PeriodId = period.Id,
                                TransactionDate = monthEnd.AddDays(-1), VoucherType = VoucherType.Closing,
                                Status = VoucherStatus.Posted, Description = $"Dönem Sonu Gelir-Gider Kapanışı {period.Code}",
                                SourceModule = "Kapanış-Sonuç", SourceDocumentId = period.Id, TotalDebit = ctd, TotalCredit = ctc,
                                PostedDate = DateTime.UtcNow, PostedBy = userId, CreatedDate = DateTime.UtcNow
                            };
                            foreach (var l in closeLines) vClose.Lines.Add(l);
                            ctx.LedgerTransactions.Add(vClose);
                            result.TotalDebit += ctd;
                            result.TotalCredit += ctc;
                            result.ClosingCount++;

                            // Ardından Dönem Net Sonucu'nu 690'dan 692 (Geçici) üzerinden 590/591'e netlendir
                            if (netSonuc != 0)
                            {
                                // The transfer voucher is only created when the net result is
                                // non-zero.
                                var a692 = await EnsureAccountAsync(ctx, "692", ct);
                                var a590 = await EnsureAccountAsync(ctx, "590", ct);
                                var a591 = await EnsureAccountAsync(ctx, "591", ct);

                                var transferLines = new List<LedgerTransactionLine>();
                                int tln = 1; decimal ttd = 0, ttc = 0;
                                // The amount is taken as a magnitude, and the sign of netSonuc
                                // picks the direction. For a 200 profit: debit 690, credit 692,
                                // debit 692, credit 590, each for 200, leaving 690 and 692 at
                                // zero.
                                var absSonuc = Math.Abs(netSonuc);

                                if (netSonuc > 0)
                                {
                                    AddLine(transferLines, a690, absSonuc, 0, "690 kapama", ref tln, ref ttd, ref ttc);
                                    AddLine(transferLines, a692, 0, absSonuc, "692 net kâr", ref tln, ref ttd, ref ttc);
                                    AddLine(transferLines, a692, absSonuc, 0, "692 kapama", ref tln, ref ttd, ref ttc);
                                    AddLine(transferLines, a590, 0, absSonuc, "Dönem Net Kârı (590)", ref tln, ref ttd, ref ttc);
                                }
                                else
                                {
                                    AddLine(transferLines, a690, 0, absSonuc, "690 kapama", ref tln, ref ttd, ref ttc);
                                    AddLine(transferLines, a692, absSonuc, 0, "692 net zarar", ref tln, ref ttd, ref ttc);
                                    AddLine(transferLines, a692, 0, absSonuc, "692 kapama", ref tln, ref ttd, ref ttc);
                                    AddLine(transferLines, a591, absSonuc, 0, "Dönem Net Zararı (591)", ref tln, ref ttd, ref ttc);
                                }

                                // No balance check is needed because each pair of lines matches by
                                // construction. This voucher shares the period id but uses
                                // SourceModule "Kapanış-Devir", which the closing lookup does not
                                // test.
                                var vTransfer = new LedgerTransaction
                                {
                                    VoucherNumber = $"KAP-{year}{month:D2}-0002", PeriodId = period.Id,
                                    TransactionDate = monthEnd.AddDays(-1), VoucherType = VoucherType.Closing,
                                    Status = VoucherStatus.Posted, Description = $"Dönem Sonu Sonuç Devri (690→692→590/591) {period.Code}",
                                    SourceModule = "Kapanış-Devir", SourceDocumentId = period.Id, TotalDebit = ttd, TotalCredit = ttc,
                                    PostedDate = DateTime.UtcNow, PostedBy = userId, CreatedDate = DateTime.UtcNow
                                };
                                foreach (var l in transferLines) vTransfer.Lines.Add(l);
                                ctx.LedgerTransactions.Add(vTransfer);
                                result.TotalDebit += ttd;
                                result.TotalCredit += ttc;
                                result.ClosingCount++;
                            }

                            // A zero net result is reported as a profit of 0 to 590, though no
                            // transfer voucher was posted for it.
                            result.Messages.Add($"Dönem sonu kapanış: Gelir {gelirToplam:N2} − Gider {giderToplam:N2} = " + (netSonuc >= 0 ? $"Kâr {netSonuc:N2} → 590" : $"Zarar {-netSonuc:N2} → 591"));
                        }
                        else
                        {
                            // Reported only. Neither closing voucher is added in this case.
                            result.Messages.Add($"Kapanış fişi dengesiz, atlandı (B {ctd:N2} ≠ A {ctc:N2}).");
                        }
                    }
                }

                // ---- DÖNEM KİLİT ----
                if (closePeriod)
                {
                    // Runs for any month when closePeriod is set, not only December. A later run
                    // for this period then stops at the non-Open check.
                    period.Status = AccountingPeriodStatus.Closed;
                    period.ClosedDate = DateTime.UtcNow;
                    period.ClosedBy = userId;
                    result.PeriodClosed = true;
                    result.Messages.Add($"Dönem {period.Code} KAPATILDI.");
                }

                // Rolling back also undoes the intermediate saves for the new period and the
                // pre-closing flush. The result still carries the computed totals and messages.
                if (preview)
                    await tx.RollbackAsync(ct); // Önizleme: hiçbir değişiklik yok
                else
                {
                    // The audit entry is registered on the same context before the final save. Its
                    // severity is CRITICAL when the period is being closed, otherwise INFO.
                    IslemGunluguExtensions.Denetle(ctx, "Muhasebe", "Post", "AccountingPeriod", period.Id,
                        $"Dönem sonu mahsup {period.Code}: {result.VoucherCount} fiş" + (result.PeriodClosed ? " — dönem KAPATILDI" : ""),
                        period.Code, closePeriod ? "CRITICAL" : "INFO");
                    // Saving before committing is needed because vouchers and the period status
                    // change are only tracked on the context until now.
                    await ctx.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                }
                // Success is set for both preview and real runs; result.Preview tells them apart.
                result.Success = true;
                return result;
            }
            catch (Exception ex)
            {
                // Any exception, cancellation included, is turned into an error message. The
                // transaction is disposed without commit, so no partial posting remains.
                result.Error = ex.Message;
                return result;
            }
        }
    }
}
