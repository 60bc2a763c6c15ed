using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Purchasing;

/// <summary>
/// Alış faturası belgeleri — faturanın fiziki kâğıdının (PDF/JPG/PNG/TIFF)
/// veritabanına kaydı (FileData) ve indirilmesi (görüntüleme
/// gerekmez — okuma kütüphanelerinden bağımsız, sadece ikili olarak kaydedilir
/// ve geçici dosyaya çıkarılır).
///
/// Kapsam: ekleme (uzantı, boyut, ek sayısı ve aynı dosya denetimi), listeleme,
/// geçici dosyaya çıkarma ve yumuşak silme. Ekleme ve silme işlem günlüğüne yazılır.
/// </summary>
public sealed class PurchaseInvoiceAttachmentService
{
    public const int MaxDosyaBayt = 10 * 1024 * 1024;   // 10 MB (PDF/JPG/PNG/TIFF için yeterli)
    public const int MaxEkSayisi = 5;                    // Bir faturada en fazla 5 ek

    /// <summary>
    /// Case-insensitive keys let ".PDF" or ".Jpg" match as well.
    /// </summary>
    private static readonly Dictionary<string, string> IzinliUzantilar =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { ".pdf", "application/pdf" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".png", "image/png" },
            { ".tif", "image/tiff" },
            { ".tiff", "image/tiff" },
        };

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PurchaseInvoiceAttachmentService(IDbContextFactory<CyriviaDbContext> contextFactory)
    {
        _contextFactory = contextFactory;
    }

    /// Dosya uzantısından izinli bir MIME türü üretir — eşleşmezse null (izinsiz uzantı;
    /// yalnız PDF ve görüntü dosyaları kabul edilir).
    public static string? UzantidanTip(string dosyaAdi)
    {
        // A null name is turned into an empty string, which has no extension, so the lookup fails
        // and null is returned.
        var uzanti = Path.GetExtension(dosyaAdi ?? "");
        return IzinliUzantilar.TryGetValue(uzanti, out var tip) ? tip : null;
    }

    // ─── Ekle ───

    public async Task<(bool Ok, string Mesaj, int? Kimlik)> EkleAsync(
        int invoiceId, string dosyaYolu, string? not, int userId, CancellationToken ct = default)
    {
        // The file checks run before any database context is created, so a bad path or type never
        // reaches the database.
        if (!File.Exists(dosyaYolu))
            return (false, "Dosya bulunamadı.", null);

        var tip = UzantidanTip(dosyaYolu);
        if (tip is null)
            return (false, "Yalnız PDF, JPG, PNG ve TIFF eklenebilir (tarayıcı çıktısı).", null);

        var bilgi = new FileInfo(dosyaYolu);
        // An empty file is rejected on its own, apart from the size cap.
        if (bilgi.Length == 0)
            return (false, "Dosya boş.", null);
        if (bilgi.Length > MaxDosyaBayt)
            return (false, $"Dosya çok büyük ({bilgi.Length / 1024.0 / 1024.0:N1} MB). En çok {MaxDosyaBayt / 1024 / 1024} MB eklenebilir.", null);

        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);

        // ─── Denetim ───
        if (!await ctx.PurchaseInvoices.AnyAsync(i => i.Id == invoiceId && !i.IsDeleted, ct))
            return (false, "Fatura bulunamadı.", null);

        // Fazla ekleme denetimi — aktif ek sayısına göre (kapasite dolmuşsa ekleme iptal).
        var sayi = await ctx.PurchaseInvoiceAttachments.CountAsync(a => a.InvoiceId == invoiceId && !a.IsDeleted, ct);
        // Only non-deleted attachments count toward the cap, so soft-deleting one frees a slot.
        // With 5 active and 1 deleted, the count is 4 and one more may be added.
        if (sayi >= MaxEkSayisi)
            return (false, $"Bu faturada zaten {sayi} ek var — en çok {MaxEkSayisi} ek eklenebilir.", null);

        // Aynı faturada aynı ad ve boyutta aktif bir ek varsa "aynı dosya" kabul edilip
        // yenisi EKLENMEZ (aynı dosya farklı faturalara eklenebilir).
        var ad = Path.GetFileName(dosyaYolu);
        // The cast cannot overflow, because the length is already known to be at most MaxDosyaBayt
        // (10,485,760 bytes).
        var boyut = (int)bilgi.Length;
        // Two files count as duplicates when their name and byte size match; the content is not
        // compared. The same name with a different size is accepted as a new file.
        var mevcutAyniDosya = await ctx.PurchaseInvoiceAttachments
            .AnyAsync(a => a.InvoiceId == invoiceId && !a.IsDeleted && a.FileName == ad && a.FileSize == boyut, ct);
        if (mevcutAyniDosya)
            return (false, $"'{ad}' bu faturaya zaten eklenmiş.", null);

        // ─── Kaydet ───
        byte[] veri;
        try
        {
            veri = await File.ReadAllBytesAsync(dosyaYolu, ct);
        }
        catch (Exception ex)
        {
            // A read error becomes a failure result instead of an exception.
            return (false, "Dosya okunamadı: " + ex.Message, null);
        }

        var ek = new PurchaseInvoiceAttachment
        {
            InvoiceId     = invoiceId,
            FileName      = ad,
            ContentType   = tip,
            FileSize      = boyut,
            FileData      = veri,
            Note          = string.IsNullOrWhiteSpace(not) ? null : not.Trim(),
            IsActive      = true,
            CreatedDate   = DateTime.Now,
            CreatedBy     = userId,
        };
        ctx.PurchaseInvoiceAttachments.Add(ek);

        // The audit call comes before SaveChangesAsync, so anything it adds to the context is
        // written in the same save as the attachment.
        ctx.Denetle("Depo", "Create", "PurchaseInvoiceAttachment", invoiceId,
            $"Alış faturasına belge eklendi: {ad} ({boyut / 1024.0:N0} KB)", ad);
        await ctx.SaveChangesAsync(ct);

        // ek.Id is read only after SaveChangesAsync, when the database has assigned it.
        return (true, $"'{ad}' faturaya eklendi ({boyut / 1024.0:N0} KB).", ek.Id);
    }

    /// Belirli faturaya ait aktif ekleri listeler (eklenme sırasına göre — liste UI'si).
    public async Task<List<EkOzeti>> ListeleAsync(int invoiceId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        return await ctx.PurchaseInvoiceAttachments.AsNoTracking()
            .Where(a => a.InvoiceId == invoiceId && !a.IsDeleted)
            .OrderBy(a => a.Id)
            .Select(a => new EkOzeti(a.Id, a.FileName, a.ContentType, a.FileSize, a.Note, a.CreatedDate))
            .ToListAsync(ct);
    }

    /// İndir — eki geçici klasöre çıkarır ve dosyanın yolunu döner (çağıran taraf
    /// varsayılan uygulamayla açabilir) — yalnız geçici dosya yazılır.
    public async Task<(bool Ok, string Mesaj, string? GecicYol)> DisaAktarAsync(int ekId, CancellationToken ct = default) // ct: iptal belirleyicisi
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // Only the name and bytes are projected, so the other columns are not loaded.
        var ek = await ctx.PurchaseInvoiceAttachments.AsNoTracking()
            .Where(a => a.Id == ekId && !a.IsDeleted)
            .Select(a => new { a.FileName, a.FileData })
            .FirstOrDefaultAsync(ct);
        if (ek is null)
            return (false, "Ek bulunamadı.", null);

        try
        {
            var klasor = Path.Combine(Path.GetTempPath(), "CYRIVIA_FaturaEk");
            Directory.CreateDirectory(klasor);
            // The attachment id prefix keeps two attachments with the same file name, on this or
            // another invoice, from overwriting each other in the shared temp folder. For example,
            // ids 7 and 9 named "fatura.pdf" become "7_fatura.pdf" and "9_fatura.pdf".
            var yol = Path.Combine(klasor, $"{ekId}_{ek.FileName}");
            await File.WriteAllBytesAsync(yol, ek.FileData, ct);
            // On success the path is returned both as the message and as the path.
            return (true, yol, yol);
        }
        catch (Exception ex)
        {
            return (false, "Dosya açılamadı: " + ex.Message, null);
        }
    }

    /// Ek'i siler (YUMUŞAK — BaseEntity.IsDeleted; kayıt tablodan silinmez, işlem
    /// günlüğüne yazılır — liste ve dışa aktar yalnız IsDeleted==false eklerde çalışır).
    public async Task<(bool Ok, string Mesaj)> SilAsync(int ekId, int userId, CancellationToken ct = default)
    {
        await using var ctx = await _contextFactory.CreateDbContextAsync(ct);
        // The entity is tracked, unlike in the read methods, so the changes below are written by
        // SaveChangesAsync.
        var ek = await ctx.PurchaseInvoiceAttachments.FirstOrDefaultAsync(a => a.Id == ekId, ct);
        if (ek is null) return (false, "Ek bulunamadı.");

        // IsDeleted is what the list and export queries filter on; IsActive is cleared alongside
        // it.
        ek.IsDeleted    = true;
        ek.IsActive     = false;
        ek.ModifiedDate = DateTime.Now;
        ek.ModifiedBy   = userId;

        ctx.Denetle("Depo", "Delete", "PurchaseInvoiceAttachment", ek.InvoiceId,
            "Fatura eki silindi: " + ek.FileName, ek.FileName);
        await ctx.SaveChangesAsync(ct);
        return (true, "'" + ek.FileName + "' silindi.");
    }

    public sealed record EkOzeti(int Id, string FileName, string ContentType,
                                  int FileSize, string? Note, DateTime CreatedDate);
}
