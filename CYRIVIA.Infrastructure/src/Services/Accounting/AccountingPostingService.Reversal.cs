/*
 * Produces a storno (reversal) voucher for a ledger transaction that was posted from a source
 * document, and holds small static helpers for building voucher lines and mapping accounts.
 * ReverseVoucherAsync does all its reads and writes in one database transaction on its own
 * context. It swaps every debit and credit of the original voucher, files the result in the
 * original's period, and writes an audit entry. The helpers map stock kinds to inventory account
 * codes and keep running line numbers and totals through ref parameters. They also compute a net
 * open balance.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;

namespace CYRIVIA.Infrastructure.Services.Accounting
{
    /// <summary>
    /// ═══════════════════════════════════════════════════════════════
    ///  OTOMATİK MUHASEBE FİŞİ ÜRETİCİ (Auto Postings)
    /// ═══════════════════════════════════════════════════════════════
    ///  Ticari belgelerden (Alış/Satış/Tahsilat/Ödeme/Stok) otomatik olarak
    ///  LedgerTransaction + LedgerTransactionLine oluşturur.
    ///
    ///  - Her belge için DENGELİ fiş üretilir (TotalDebit = TotalCredit)
    ///  - Aynı belgeye tekrar çağrı gelirse yenisi üretilMEZ (idempotent)
    ///  - Reverse desteği: belge iptalinde storno fiş üretilir.
    ///
    ///  Hesap eşleştirme:
    ///  - Stok hareketleri: Mamul=152, Hammadde=150, Ambalaj=150, ...
    ///  - Satış: Hesap Plan'daki gelir hesapları (600/601)
    ///  - Satış KDV: 391 Hesaplanan KDV
    ///  - Alış KDV: 191 İndirilecek KDV
    ///  - Dönem borç (Cari Alacak): 120
    ///  - Dönem alacak (Cari Borç): 320
    ///  - Tahsilat: 100 Kasa / 102 Banka → 120 Müşteri
    ///  - Ödeme: 320 Tedarikçi → 100 Kasa / 102 Banka
    /// </summary>
    public partial class AccountingPostingService : IAccountingPostingService
    {
        /// <summary>
        /// Never throws: failures come back in result.Error, and the transaction is not committed.
        /// When there is no original voucher, or a reversal already exists, it returns Success with
        /// zero totals and writes nothing, so repeated calls add no second storno.
        /// </summary>
        public async System.Threading.Tasks.Task<AccountingPostingResult> ReverseVoucherAsync(string sourceModule, int sourceDocId, int userId, System.Threading.CancellationToken ct = default)
        {
            var result = new AccountingPostingResult { Preview = false };
            try
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
                await using var tx = await ctx.Database.BeginTransactionAsync(ct);

                // Only the first voucher matching module and document id is reversed, and its
                // lines are loaded so they can be mirrored.
                var original = await ctx.LedgerTransactions
                    .Include(t => t.Lines)
                    .FirstOrDefaultAsync(t => t.SourceModule == sourceModule && t.SourceDocumentId == sourceDocId, ct);
                if (original == null)
                {
                    result.Success = true;
                    return result;
                }

                // SourceModule'deki her satır reverse edilecek (borç↔alacak ters)
                // Reverse fiş: Module + "-İptal"
                var revModule = sourceModule + "-İptal";

                // Eğer zaten reverse fiş varsa çık
                if (await ctx.LedgerTransactions.AnyAsync(t =>
                    t.SourceModule == revModule && t.SourceDocumentId == sourceDocId, ct))
                {
                    result.Success = true;
                    return result;
                }

                // Reverse fiş original ile aynı periyoda düşer (Mizan tutarlı kalsın).
                var referenceDate = original.TransactionDate;
                int year = referenceDate.Year;
                int month = referenceDate.Month;

                int periodId;
                // A period failure comes back as an error result; the open transaction is then
                // disposed without a commit, so nothing is saved.
                try { periodId = await EnsurePeriodAsync(ctx, year, month, ct); }
                catch (InvalidOperationException ex) { result.Error = ex.Message; return result; }

                // The voucher number comes from the original's year and month, not from today, so
                // numbering follows the period the storno lands in.
                var voucherNo = await NextVoucherNoAsync(ctx, year, month, ct);

                var rev = new LedgerTransaction
                {
                    VoucherNumber = voucherNo,
                    PeriodId = periodId,
                    TransactionDate = original.TransactionDate,
                    VoucherType = VoucherType.Journal,
                    Status = Domain.Entities.Accounting.VoucherStatus.Draft,
                    Description = $"İPTAL/STORNO — {original.Description}",
                    SourceModule = revModule,
                    SourceDocumentId = sourceDocId,
                    TotalDebit = original.TotalCredit,  // tersi
                    TotalCredit = original.TotalDebit,
                    PostedDate = DateTime.UtcNow,
                    PostedBy = userId,
                    CreatedDate = DateTime.UtcNow
                };

                // Lines are renumbered from 1 in the original line order. Account and cost center
                // are kept, so each account nets to zero across the two vouchers.
                int ln = 1;
                foreach (var l in original.Lines.OrderBy(x => x.LineNumber))
                {
                    rev.Lines.Add(new LedgerTransactionLine
                    {
                        LineNumber = ln++,
                        AccountId = l.AccountId,
                        DebitAmount = l.CreditAmount,    // TERS
                        CreditAmount = l.DebitAmount,    // TERS
                        Description = $"STORNO: {l.Description}",
                        CostCenterId = l.CostCenterId,
                        CreatedDate = DateTime.UtcNow
                    });
                }

                ctx.LedgerTransactions.Add(rev);

                // LOG: İŞLEM GÜNLÜĞÜ — STORNO
                ctx.Denetle(
                    "Muhasebe",
                    "Reverse",
                    sourceModule,
                    sourceDocId,
                    $"Fiş storno edildi: {original.VoucherNumber} → {rev.VoucherNumber} — {original.Description} ({rev.TotalDebit:N2} TL)",
                    rev.VoucherNumber,
                    "INFO"
                );

                await ctx.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);

                result.Success = true;
                result.TotalDebit = rev.TotalDebit;
                result.TotalCredit = rev.TotalCredit;
                result.PeriodId = periodId;
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message; return result;
            }
        }

        // ─────────────────────────────────────────────────────────
        //  YARDIMCILAR
        // ─────────────────────────────────────────────────────────
        private static readonly ConditionalWeakTable<CyriviaDbContext, Dictionary<string, int>> DbMaxVoucherSeqCache
            = new ConditionalWeakTable<CyriviaDbContext, Dictionary<string, int>>();
        /// <summary>
        /// Maps a stock kind to an inventory account code. Packaging shares 150 with raw material,
        /// and any unlisted or null kind falls to 153.
        /// </summary>
        internal static string InventoryAccountCode(string t)
        { switch (t) { case "Hammadde": return "150"; case "Ambalaj": return "150"; case "YariMamul": return "151"; case "Mamul": return "152"; case "Ticari": return "153"; case "DigerIsletme": return "157"; default: return "153"; } }
        private static void AddLine(List<LedgerTransactionLine> lines, int accId, decimal d, decimal c, string desc, ref int ln, ref decimal td, ref decimal tcr)
        { lines.Add(new LedgerTransactionLine { LineNumber = ln++, AccountId = accId, DebitAmount = d, CreditAmount = c, Description = desc, CreatedDate = DateTime.UtcNow }); td += d; tcr += c; }
        /// <summary>
        /// Net balance signed toward the party: debit minus credit for customers, credit minus
        /// debit otherwise. A closed amount moves it toward zero without crossing zero. Customer
        /// 1000/200 with 300 closed gives 500, and with 900 closed gives 0. A raw value of -100
        /// with 50 closed gives -50.
        /// </summary>
        internal static decimal OpenBalance(decimal debit, decimal credit, decimal closed, bool cust)
        { decimal raw = cust ? (debit - credit) : (credit - debit); if (closed <= 0) return raw; return raw >= 0 ? Math.Max(0, raw - closed) : Math.Min(0, raw + closed); }
        /// <summary>
        /// Same building rule as AddLine, kept with its own list and counters so reversal lines and
        /// totals stay apart from forward ones.
        /// </summary>
        private static void RevLine(List<LedgerTransactionLine> rl, int accId, decimal d, decimal c, string desc, ref int rln, ref decimal rtd, ref decimal rtc)
        { rl.Add(new LedgerTransactionLine { LineNumber = rln++, AccountId = accId, DebitAmount = d, CreditAmount = c, Description = desc, CreatedDate = DateTime.UtcNow }); rtd += d; rtc += c; }
        /// <summary>
        /// Differs from InventoryAccountCode only in that packaging has no case, so it falls to the
        /// default 153.
        /// </summary>
        internal static string InventoryAccountCodeWithoutPackaging(string t)
        { switch (t) { case "Hammadde": return "150"; case "YariMamul": return "151"; case "Mamul": return "152"; case "Ticari": return "153"; case "DigerIsletme": return "157"; default: return "153"; } }
    }
}
