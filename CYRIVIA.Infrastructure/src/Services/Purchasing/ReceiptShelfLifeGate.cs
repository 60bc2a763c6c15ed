/*
 * Evaluates goods-receipt lines against shelf-life rules. Each path gathers the expiry and
 * manufacturing dates, the product's own shelf-life and minimum-acceptance days, and its
 * category's default shelf life, then passes them with today's date to ShelfLifeMath.Degerlendir.
 * The returned level, expiry, remaining days and threshold are copied into a ReceiptLineShelfLife,
 * together with the condition code that ReceiptConditionCodes.SktKoduOner suggests for that level.
 * One overload works on a saved receipt and reports failures through Result; the other previews a
 * single unsaved form entry and swallows errors. Each call creates and disposes its own
 * no-tracking context from the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Purchasing
{
    /// <summary>
    /// Belge kalıcılaştırılırken SKT/RAF-ÖMRÜ/MIN. KABUL otomatik değerlendirmesi.
    /// </summary>
    public static class ReceiptShelfLifeGate
    {
        /// <summary>Bir mal girişi belgesinin tüm satırlarını değerlendirir.</summary>
        public static async Task<Result<List<ReceiptLineShelfLife>>> DegerlendirAsync(
            IDbContextFactory<CyriviaDbContext> contextFactory, int receiptId, CancellationToken ct = default)
        {
            try
            {
                await using var ctx = await contextFactory.CreateDbContextAsync(ct);

                // Only lines with no InventoryLotId are read. They are ordered by LineNumber, with
                // Id breaking ties, so the result list follows the document order.
                var satirlar = await ctx.GoodsReceiptDetails
                    .AsNoTracking()
                    .Where(d => d.ReceiptId == receiptId && d.InventoryLotId == null)
                    .OrderBy(d => d.LineNumber).ThenBy(d => d.Id)
                    .Select(d => new
                    {
                        d.Id, d.LineNumber,
                        Kod = d.Product.ProductCode,
                        Ad = d.Product.ProductName,
                        d.ExpiryDate, d.ManufacturingDate,
                        KategoriId = d.Product.CategoryId,
                        UrunRafOmru = d.Product.ShelfLifeDays,
                        UrunMinKabul = d.Product.MinAcceptShelfLifeDays
                    })
                    .ToListAsync(ct);

                // Category defaults are fetched in one query for the distinct category ids rather
                // than once per line.
                var kategoriIds = satirlar.Select(s => s.KategoriId).Distinct().ToList();
                // When the receipt has no matching lines, the category query is skipped and an
                // empty map is used, so the method returns an empty successful list.
                var kategoriRaflar = kategoriIds.Count == 0
                    ? new Dictionary<int, int?>()
                    : (await ctx.ProductCategories.AsNoTracking()
                        .Where(c => kategoriIds.Contains(c.Id))
                        .Select(c => new { c.Id, c.DefaultShelfLifeDays })
                        .ToListAsync(ct)).ToDictionary(x => x.Id, x => x.DefaultShelfLifeDays);

                // Today's date is taken once so every line on the receipt is measured against the
                // same day.
                var bugun = DateTime.Today;
                var sonuc = new List<ReceiptLineShelfLife>();
                foreach (var s in satirlar)
                {
                    // If the category row is missing, TryGetValue leaves kategoriRaf null, the
                    // same as a category with no default.
                    kategoriRaflar.TryGetValue(s.KategoriId, out var kategoriRaf);
                    var (seviye, skt, kalan, esik) = ShelfLifeMath.Degerlendir(
                        s.ExpiryDate, s.ManufacturingDate, s.UrunRafOmru, kategoriRaf, s.UrunMinKabul, bugun);
                    sonuc.Add(new ReceiptLineShelfLife
                    {
                        DetailId = s.Id,
                        LineNumber = s.LineNumber,
                        ProductCode = s.Kod,
                        ProductName = s.Ad,
                        Skt = skt,
                        KalanGun = kalan,
                        EsikGun = esik,
                        Seviye = seviye,
                        OnerilenDurumKodu = ReceiptConditionCodes.SktKoduOner(seviye)
                    });
                }
                return Result<List<ReceiptLineShelfLife>>.Success(sonuc);
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation, is turned into a Failure result carrying
                // the exception message.
                return Result<List<ReceiptLineShelfLife>>.Failure($"SKT değerlendirmesi yapılamadı: {ex.Message}");
            }
        }

        /// <summary>Formdaki anlık girişi canlı olarak değerlendirir (kaydedilmemiş veri dahil).</summary>
        public static async Task<ReceiptLineShelfLife> DegerlendirAsync(
            IDbContextFactory<CyriviaDbContext> contextFactory, int productId,
            DateTime? expiry, DateTime? manufacturing, CancellationToken ct = default)
        {
            // The result object is created before the try block, so a failed lookup still returns
            // an object with its default values instead of throwing.
            var sonuc = new ReceiptLineShelfLife();
            try
            {
                await using var ctx = await contextFactory.CreateDbContextAsync(ct);

                var urun = await ctx.Products.AsNoTracking()
                    .Where(p => p.Id == productId)
                    .Select(p => new { p.ProductCode, p.ProductName, p.CategoryId, p.ShelfLifeDays, p.MinAcceptShelfLifeDays })
                    .FirstOrDefaultAsync(ct);

                int? kategoriRaf = null;
                // An unknown product leaves urun null. Its null shelf-life values then reach the
                // calculation, and only the entered dates are evaluated.
                if (urun != null && urun.CategoryId > 0)
                {
                    // The id is copied into a local so the query filter uses a plain int.
                    var kid = urun.CategoryId;
                    // If no category row matches, FirstOrDefaultAsync yields null, meaning there
                    // is no category default.
                    kategoriRaf = await ctx.ProductCategories.AsNoTracking()
                        .Where(c => c.Id == kid).Select(c => c.DefaultShelfLifeDays).FirstOrDefaultAsync(ct);
                }

                var (seviye, skt, kalan, esik) = ShelfLifeMath.Degerlendir(
                    expiry, manufacturing, urun?.ShelfLifeDays, kategoriRaf, urun?.MinAcceptShelfLifeDays, DateTime.Today);

                // The product code and name fall back to empty strings when the product was not
                // found.
                sonuc.ProductCode = urun?.ProductCode ?? "";
                sonuc.ProductName = urun?.ProductName ?? "";
                sonuc.Skt = skt;
                sonuc.KalanGun = kalan;
                sonuc.EsikGun = esik;
                sonuc.Seviye = seviye;
                sonuc.OnerilenDurumKodu = ReceiptConditionCodes.SktKoduOner(seviye);
            }
            catch { /* canlı önizleme hatası formu engellemez */ }
            return sonuc;
        }
    }
}
