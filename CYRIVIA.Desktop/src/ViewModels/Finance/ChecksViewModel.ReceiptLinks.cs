/*
 * Fills two per-check caches for the checks on the current page: a set of check ids already looked
 * up and a dictionary of receipt-link summaries. It first reads the receipt lines that point at
 * the page's checks. It then reads every other check on those same receipts to flag receipts
 * holding a check whose status differs from the default. All queries use one short-lived context
 * from the factory, and the caches are written only after every query has succeeded, so a failed
 * query leaves them as they were.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Win32;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    /// <summary>
    /// Çekler sayfası ViewModel'i
    /// </summary>
    public partial class ChecksViewModel : ModernListPageViewModel<Check>
    {
        /// <summary>
        /// Makbuz_Bagi sütun değeri, kalem (PaymentReceiptLine) birleştirmesi vb.
        /// </summary>
        private async Task MakbuzBagiOlculenleri()
        {
            // Only saved checks (Id above zero) are looked up, and duplicates are dropped so the
            // Contains list sent to the database stays small.
            var sayfaIdleri = Items
                .Where(c => c.Id > 0)
                .Select(c => c.Id)
                .Distinct()
                .ToList();
            // With nothing to look up, the method returns before opening a context and leaves both
            // caches untouched.
            if (sayfaIdleri.Count == 0)
            {
                return;
            }

            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Ordering by receipt id matters for the final loop: if one check sits on several
                // receipts, later rows overwrite earlier ones, so the highest receipt id wins.
                var tahsilat = await context.PaymentReceiptLines
                    .AsNoTracking()
                    .Where(l => l.CheckId.HasValue && sayfaIdleri.Contains(l.CheckId.Value) && !l.IsDeleted)
                    .OrderBy(l => l.PaymentReceiptId)
                    .Select(l => new
                    {
                        CekId = l.CheckId!.Value,
                        MakbuzId = l.PaymentReceiptId,
                        MakbuzNo = l.PaymentReceipt != null ? l.PaymentReceipt.ReceiptNumber : (string?)null,
                        MakbuzDurum = l.PaymentReceipt != null ? (PaymentReceiptStatus?)l.PaymentReceipt.Status : null
                    })
                    .ToListAsync();

                var makbuzIdleri = tahsilat.Select(b => b.MakbuzId).Distinct().ToList();
                // Holds receipts that contain at least one check, from any page, whose Status is
                // not the enum default.
                var cekiTarihiOlanMakbuzlar = new HashSet<int>();
                if (makbuzIdleri.Count > 0)
                {
                    // This second pass widens to every check line on the found receipts, including
                    // checks not on this page; for example, receipt 7 may list checks 3 and 9
                    // while only 3 is shown.
                    var kalemCekleri = await context.PaymentReceiptLines
                        .AsNoTracking()
                        .Where(l => makbuzIdleri.Contains(l.PaymentReceiptId) && l.CheckId.HasValue && !l.IsDeleted)
                        .Select(l => new { l.PaymentReceiptId, CekId = l.CheckId!.Value })
                        .ToListAsync();
                    var tumCekIdleri = kalemCekleri.Select(x => x.CekId).Distinct().ToList();
                    var bulunanTarihli = (await context.Checks
                        .AsNoTracking()
                        .Where(c => tumCekIdleri.Contains(c.Id) && c.Status != default(CheckStatus))
                        .Select(c => c.Id)
                        .ToListAsync())
                        .ToHashSet();
                    foreach (var x in kalemCekleri)
                    {
                        if (bulunanTarihli.Contains(x.CekId))
                        {
                            cekiTarihiOlanMakbuzlar.Add(x.PaymentReceiptId);
                        }
                    }
                }

                // Every page id is marked as measured and its old summary removed first, so a
                // check with no lines ends up measured with no entry rather than keeping a stale
                // one.
                foreach (var sayfaId in sayfaIdleri)
                {
                    _makbuzBagiOlculenler.Add(sayfaId);
                    _makbuzOzetleri.Remove(sayfaId);
                }
                foreach (var b in tahsilat)
                {
                    // A blank receipt number becomes an empty string and a missing status falls
                    // back to the default; the last argument is true only when no check on that
                    // receipt had a non-default status.
                    _makbuzOzetleri[b.CekId] = new MakbuzBagi(
                        b.MakbuzId,
                        string.IsNullOrWhiteSpace(b.MakbuzNo) ? "" : b.MakbuzNo!.Trim(),
                        b.MakbuzDurum ?? default,
                        !cekiTarihiOlanMakbuzlar.Contains(b.MakbuzId));
                }
            }
            catch { /* Tabloda yoksa boş bırak */ }
        }
    }
}
