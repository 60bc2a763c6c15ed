using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Bir mal kabule ait kalem bazlı <b>depo durum tespitlerini</b> yazar.
///
/// <para><b>Sözleşme:</b></para>
/// <para>• Yalnız dolu gönderilen alanlar yazılır — null "değişiklik yok"
///   demektir; bu sayede her çağıranın her alanı bilmesi gerekmez.</para>
/// <para>• <c>ConditionBy/At</c> SADECE durum kodu yazıldığında basılır; boş istek
///   DB'ye dokunmaz.</para>
/// <para>• Stoğa alınmış (<c>InventoryLotId</c> dolu) kalemler değiştirilmez.</para>
/// </summary>
public static class GoodsReceiptConditionWriter
{
    /// <summary>
    /// Verilen kalem kimlikleri için durum tespitini yazar; yazılan satır
    /// sayısını döndürür.
    /// </summary>
    /// <param name="contextFactory">Veritabanı bağlamı üreticisi.</param>
    /// <param name="receiptId">
    /// Mal kabul kimliği — bu kabule ait olmayan kalemler YAZILMAZ
    /// (<c>d.ReceiptId == receiptId</c> filtresi).
    /// </param>
    /// <param name="entries">Kalem kimliği → tespit payload'ı.</param>
    /// <param name="userId">Tespiti yapan kullanıcı kimliği (denetim).</param>
    public static async Task<Result<int>> SaveAsync(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        int receiptId,
        IEnumerable<ReceiptConditionEntry> entries,
        int userId,
        CancellationToken ct = default)
    {
        // A null entries sequence is treated as empty, and an empty request returns success with
        // zero rows without opening a context.
        var girisler = entries?.ToList() ?? [];
        if (girisler.Count == 0)
            return Result<int>.Success(0);

        // Doğrulama ÖNCE: geçersiz koda "0 satır yazıldı" demektense hata
        // dönmeli; çağıran kullanıcıya nedenini söyleyebilsin.
        foreach (var c in girisler)
        {
            // Note validation runs only alongside a code; a note sent without a code is neither
            // checked nor written.
            if (c.ConditionCode != null)
            {
                var h = ReceiptConditionCodes.Dogrula(c.ConditionCode, c.ConditionNote);
                if (h != null)
                    return Result<int>.Failure(h);
            }
            // Any single bad entry fails the whole call before anything is loaded, so no partial
            // write happens.
            if (c.AcceptedQuantity is < 0)
                return Result<int>.Failure("Kabul miktarı negatif olamaz.");
        }

        try
        {
            await using var context = await contextFactory.CreateDbContextAsync(ct);

            // Fazla kimlik gönderilse bile yalnız BU makbuzun kalemleri
            // taranır — yanlış kalem yazma yolu kapalı kalır.
            var rid = receiptId;
            // All details of the receipt are loaded and matched in memory; entry ids outside this
            // receipt never find a row.
            var kalemler = await context.GoodsReceiptDetails
                .Where(d => d.ReceiptId == rid)
                .ToListAsync(ct);

            // Duplicate DetailIds collapse to the last entry in input order, so a later entry wins
            // over an earlier one.
            var sozluk = girisler
                .GroupBy(g => g.DetailId)
                .ToDictionary(gr => gr.Key, gr => gr.Last());

            // One timestamp is taken for the whole batch so every row stamped in this call shares
            // the same ConditionAt, in local time.
            var simdi = DateTime.Now;
            var yazilan = 0;
            foreach (var kalem in kalemler)
            {
                // Rows already taken into stock are skipped silently and do not count toward the
                // returned total.
                if (kalem.InventoryLotId.HasValue) continue; // kabul edilmiş satır
                if (!sozluk.TryGetValue(kalem.Id, out var g)) continue;

                var degisti = false;

                if (g.ConditionCode != null)
                {
                    // Code and note are always written together, so sending a code without a note
                    // stores the trimmed form of null for the note.
                    kalem.ConditionCode = ReceiptConditionCodes.Normalize(g.ConditionCode);
                    kalem.ConditionNote = ReceiptConditionCodes.Kirp(g.ConditionNote);
                    kalem.ConditionBy = userId;
                    kalem.ConditionAt = simdi;
                    degisti = true;
                }

                // An equal quantity is not counted as a change, so resending the current value
                // with no code yields zero for that row.
                if (g.AcceptedQuantity is decimal ka && kalem.AcceptedQuantity != ka)
                {
                    kalem.AcceptedQuantity = ka;
                    degisti = true;
                }

                // The result counts changed rows, not matched entries; for example three entries
                // where one row is in stock and one repeats its quantity returns 1.
                if (degisti) yazilan++;
            }

            // SaveChanges is skipped when nothing changed, so a no-op request does not touch the
            // database.
            if (yazilan > 0)
                await context.SaveChangesAsync(ct);

            return Result<int>.Success(yazilan);
        }
        catch (Exception ex)
        {
            // Database and cancellation errors are returned as a failure result instead of being
            // thrown to the caller.
            return Result<int>.Failure("Durum tespiti kaydedilemedi: " + ex.Message);
        }
    }
}

/// <summary>
/// Kalem bazlı durum tespiti payload'ı.
/// <para>Tüm alanlar opsiyonel: yalnız DOLU gönderilenler DB'ye yazılır.</para>
/// </summary>
public sealed class ReceiptConditionEntry
{
    /// <summary><see cref="GoodsReceiptDetail"/> kimliği.</summary>
    public int DetailId { get; set; }

    /// <summary><see cref="ReceiptConditionCodes"/> kod anahtarı; null = değişmez.</summary>
    public string? ConditionCode { get; set; }

    /// <summary>
    /// Serbest metin — <c>SaveAsync</c> bunu <c>ReceiptConditionCodes.Dogrula</c> ile denetler.
    /// </summary>
    public string? ConditionNote { get; set; }

    /// <summary>
    /// Kısmi kabul — sipariş 100 koli, 45 koli sağlam gelince <c>45</c>.
    /// <para>Negatif olamaz; null = değişmez.</para>
    /// </summary>
    public decimal? AcceptedQuantity { get; set; }
}
