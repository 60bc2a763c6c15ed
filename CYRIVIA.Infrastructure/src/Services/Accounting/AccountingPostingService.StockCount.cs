/*
 * Posts the difference between counted and recorded stock as one journal voucher and then closes
 * the count. A single method loads the count in its own transaction and checks that it exists, is
 * not yet posted, and is fully adjusted. It prices each variance row and groups surpluses and
 * shortages by stock account code. It then previews, closes without a voucher, or builds and links
 * a voucher. Posting goes through ClaimStockCountPostAsync and BuildVoucherAsync in the same
 * transaction, so only one session records the count as posted.
 */
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Accounting;


public partial class AccountingPostingService : IAccountingPostingService
{
    // Stok sayım farkını tek yevmiye fişi olarak muhasebeleştirir ve sayımı kapatır.
    public async Task<AccountingPostingResult> PostStockCountAsync(int stockCountId, int userId, bool preview = false, CancellationToken ct = default)
    {
        // The result is created outside the try so the catch at the end can still put an exception
        // message into it.
        var res = new AccountingPostingResult { Preview = preview };
        try
        {
        // The context and transaction are disposed on every return, and no early return commits.
        // An uncommitted transaction is rolled back when it is disposed, so a return before a
        // commit leaves no changes.
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            var sc = await ctx.StockCounts
                .Include(s => s.Details)
                .FirstOrDefaultAsync(s => s.Id == stockCountId, ct);
            if (sc == null) { res.Error = "Sayım bulunamadı."; return res; }
            // Posting an already posted count reports success rather than an error, so repeated
            // calls do nothing.
            if (sc.IsPosted)
            {
                res.Success = true;
                res.Messages.Add("Sayım zaten muhasebeleşmiş.");
                return res;
            }
            if (sc.Status != StockCountStatus.Eslendi)
            {
                res.Error = "Yalnız stok eşitlemesi yapılmış (Eşitlenmiş) sayım muhasebeleştirilebilir.";
                return res;
            }
            // Every detail row must be adjusted, even rows with zero variance, before anything is
            // posted.
            if (sc.Details.Any(d => !d.IsAdjusted))
            {
                res.Error = "Eşitlenmemiş satırlar var — önce stok eşitlemesini tamamlayın.";
                return res;
            }

            // Fark tutarı: VarianceCost kaydedilmişse onu kullan,
            // yoksa birim maliyetle hesapla.
            var aktifFark = sc.Details
                .Where(d => d.Variance != 0)
                .Select(d => (d.ProductId, d.Variance, Cost:
                    d.VarianceCost ?? (d.UnitCost.HasValue ? d.Variance * d.UnitCost.Value : 0)))
                .ToList();
            // Rows whose cost is zero are only counted here. The Cost != 0 filters below leave
            // them out of both sides of the voucher.
            var noCostCount = aktifFark.Count(v => v.Cost == 0);
            if (noCostCount > 0)
                res.Messages.Add($"⚠ {noCostCount} fark satırının maliyeti yok (0 ₺) — fiş tutarına katılamadı.");
            // Products and their accounting groups are loaded in two batched queries and indexed
            // by Id, so the grouping below does no per-row database calls.
            var scProdIds = aktifFark.Select(v => v.ProductId).Distinct().ToList();
            var scProds = await ctx.Products.Where(p => scProdIds.Contains(p.Id))
                .Select(p => new { p.Id, p.AccountingGroupId, p.ProductType })
                .ToListAsync(ct);
            var scProdByIdD = scProds.ToDictionary(p => p.Id);
            var scGroupIds = scProds.Where(p => p.AccountingGroupId != null)
                .Select(p => p.AccountingGroupId!.Value).Distinct().ToList();
            var scGroups = await ctx.AccountingGroups.Where(g => scGroupIds.Contains(g.Id))
                .Select(g => new { g.Id, g.StockAccountCode })
                .ToListAsync(ct);
            var scGroupByIdD = scGroups.ToDictionary(g => g.Id);
            // A blank account code on the count falls back to the fixed code, and a non-blank one
            // is trimmed.
            var surplusCode = string.IsNullOrWhiteSpace(sc.SurplusAccountCode) ? "397" : sc.SurplusAccountCode!.Trim();
            var shortageCode = string.IsNullOrWhiteSpace(sc.ShortageAccountCode) ? "197" : sc.ShortageAccountCode!.Trim();
            var lines = new List<(string Code, decimal Deb, decimal Cre, string Narration)>();

            // Fazla tarafı: stok hesapları borç, fazla hesabı alacak.
            var fazla = aktifFark
                .Where(v => v.Variance > 0 && v.Cost != 0)
                .GroupBy(v => scProdByIdD.GetValueOrDefault(v.ProductId)?.AccountingGroupId is int gid && scGroupByIdD.TryGetValue(gid, out var g) ? g.StockAccountCode : "190")
                .Select(g => new { Code = g.Key, Amount = Math.Round(g.Sum(x => x.Cost), 2) })
                .Where(x => x.Amount > 0)
                .OrderBy(x => x.Code).ToList();
            // For example, groups worth 100.00 and 50.00 give a total of 150.00. Those two stock
            // accounts are debited and the surplus account is credited 150.00. The surplus account
            // is then debited 150.00 against 649, so it nets to zero.
            var fazlaTotal = fazla.Sum(x => x.Amount);
            if (fazlaTotal > 0)
            {
                var surplusAcc = await ToPostableAsync(ctx, surplusCode, ct);
                foreach (var l in fazla)
                    lines.Add((await ToPostableAsync(ctx, l.Code, ct), l.Amount, 0, $"Sayım fazlası — stok girişi ({l.Code})"));
                lines.Add((surplusAcc, 0, fazlaTotal, "Sayım ve Tesellüm Fazlaları"));
                // Fazla hesabı ↔ 649: sayım fazlası gelire devredilir.
                var acc = await ToPostableAsync(ctx, "649", ct);
                lines.Add((surplusAcc, fazlaTotal, 0, "Sayım fazlası kapanış (gelire devir)"));
                lines.Add((acc, 0, fazlaTotal, "Diğer Olağan Gelir ve Kârlar"));
            }

            // Açık tarafı: noksan hesabı (varsayılan 197) borç, stok hesapları alacak;
            // kapanış kaydı ayrıca yapılır.
            var acik = aktifFark
                .Where(v => v.Variance < 0 && v.Cost != 0)
                .GroupBy(v =>
                    scProdByIdD.GetValueOrDefault(v.ProductId) is var p && p.AccountingGroupId is int gid && scGroupByIdD.TryGetValue(gid, out var g)
                        ? g.StockAccountCode : "190")
                .Select(g => new { Code = g.Key, Amount = Math.Round(-g.Sum(x => x.Cost), 2) })
                .Where(x => x.Amount > 0)
                .OrderBy(x => x.Code).ToList();
            // Shortage costs are negative, so the sum is negated. A row with Variance -3 and
            // UnitCost 12.50 gives Cost -37.50, which becomes a credit of 37.50 to its stock
            // account.
            var acikTotal = acik.Sum(x => x.Amount);
            if (acikTotal > 0)
            {
                var shortageAcc = await ToPostableAsync(ctx, shortageCode, ct);
                lines.Add((shortageAcc, acikTotal, 0, "Sayım ve Tesellüm Noksanları"));
                foreach (var l in acik)
                    lines.Add((await ToPostableAsync(ctx, l.Code, ct), 0, l.Amount, $"Sayım noksanı — stok çıkışı ({l.Code})"));
                // Unlike the surplus side, no closing pair is added, so the shortage total stays
                // on the shortage account.
                res.Messages.Add($"ℹ 197'de {acikTotal:N2} ₺ açık kaldı — kapanış kaydı (689+KDV düzeltme / 621 fire / 135 personel) SMMM onayıyla ayrıca yapılmalı.");
            }

            // No lines means that no row produced a positive rounded amount on either side.
            if (lines.Count == 0)
            {
                // In preview nothing is saved or committed here. The success message below is
                // returned anyway.
                if (!preview)
                {
                    // Sayımda tutarlı fark YOK: fiş kurmuyoruz ama sayım yarım kalmasın.
                    if (!await ClaimStockCountPostAsync(ctx, sc.Id, ct))
                    {
                        // A false claim is taken to mean that another session already posted the
                        // count, so this is reported as success.
                        res.Success = true;
                        res.Messages.Add("Sayım başka oturumda muhasebeleştirildi.");
                        return res;
                    }
                    sc.IsPosted = true;
                    sc.PostedDate = DateTime.UtcNow;
                    sc.PostedBy = userId;
                    sc.Status = StockCountStatus.Kapatildi;     // Eşitlendi → Kapatıldı
                    ctx.Denetle("Muhasebe", "Post", "Stok-Sayım", sc.Id,
                        $"Stok sayımı kapatıldı (tutarlı fark yok, fiş üretilmedi): {sc.CountNumber}",
                        sc.CountNumber, "INFO");
                    await ctx.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                }
                res.Success = true;
                res.Messages.Add("Sayımda tutarlı fark yok — yevmiye fişi üretilmedi, sayım kapatıldı.");
                return res;
            }

            int periodId;
            // The period comes from the count date's year and month. An InvalidOperationException
            // from EnsurePeriodAsync becomes the returned error instead of reaching the outer
            // catch.
            try { periodId = await EnsurePeriodAsync(ctx, sc.CountDate.Year, sc.CountDate.Month, ct); }
            catch (InvalidOperationException ex) { res.Error = ex.Message; return res; }

            if (preview)
            {
                // Fiş önizlemesi — deftere yazmaz, işlem geri alınır.
                res.Messages.Insert(0, $"Fiş önizleme — {sc.CountNumber} ({sc.CountDate:dd.MM.yyyy}):");
                foreach (var l in lines)
                    res.Messages.Add(l.Deb > 0 ? $"  {l.Code}  BORÇ {l.Deb,14:N2}  — {l.Narration}" : $"  {l.Code}  ALACAK {l.Cre,12:N2}  — {l.Narration}");
                res.TotalDebit = lines.Sum(l => l.Deb);
                res.TotalCredit = lines.Sum(l => l.Cre);
                res.Success = true;
                // The explicit rollback discards the period work, so a preview leaves the ledger
                // as it was.
                await tx.RollbackAsync(ct);
                return res;
            }

            // Mükerrer post koruması: claim bayrağı ve fiş aynı transaction içinde.
            if (!await ClaimStockCountPostAsync(ctx, sc.Id, ct))
            {
                res.Success = true;
                res.Messages.Add("Sayım başka oturumda muhasebeleştirildi (mükerrer post engellendi).");
                return res;
            }

            LedgerTransaction voucher;
            try
            {
                voucher = await BuildVoucherAsync(ctx, periodId, "Stok-Sayım", sc.Id, sc.CountDate,
                    $"Stok Sayım Farkı {sc.CountNumber}", VoucherType.Olağan, lines, userId, ct);
            }
            catch (InvalidOperationException ex)
            {
                // Returning here leaves the transaction uncommitted, so the claim is undone when
                // it is disposed.
                res.Error = ex.Message;
                return res;
            }

            // Saving before the count is updated gives a newly built voucher its database Id,
            // which the next line reads.
            await ctx.SaveChangesAsync(ct);
            // voucher == null → fiş zaten var; mevcut fiş bağlanır
            if (voucher == null)
                sc.VoucherId = await ctx.LedgerTransactions
                    .Where(t => t.SourceModule == "Stok-Sayım" && t.SourceDocumentId == sc.Id)
                    .Select(t => (int?)t.Id).FirstOrDefaultAsync(ct);
            else
                sc.VoucherId = voucher.Id;
            // The count is marked posted and closed after its voucher link is set.
            sc.IsPosted = true;
            sc.PostedDate = DateTime.UtcNow;
            sc.PostedBy = userId;
            sc.Status = StockCountStatus.Kapatildi;               // Eslendi → Kapatildi
            ctx.Denetle("Muhasebe", "Post", "Stok-Sayım", sc.Id,
                    voucher != null
                        ? $"Stok sayım farkı muhasebeleştirildi: {sc.CountNumber} → fiş {voucher.VoucherNumber} ({voucher.TotalDebit:N2} TL)"
                        : $"Stok sayım farkı muhasebeleştirildi: {sc.CountNumber} (fiş başka yoldan üretilmiş, mevcut fiş bağlandı)",
                    voucher?.VoucherNumber ?? sc.CountNumber, "INFO");
            // This second save writes the count changes and the audit entry, and the commit makes
            // both saves durable together.
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);

            res.Success = true;
            if (voucher != null)
            {
                res.TotalDebit = voucher.TotalDebit;
                res.TotalCredit = voucher.TotalCredit;
                res.Messages.Add($"Fiş üretildi: {voucher.VoucherNumber}");
            }
            // PeriodId is set whether a voucher was built or an existing one was linked.
            res.PeriodId = periodId;
            return res;
        }
        catch (Exception ex)
        {
            // Any other exception, including a failed save or commit, becomes the error message,
            // and the uncommitted transaction is rolled back on disposal.
            res.Error = ex.Message;
            return res;
        }
    }
}
