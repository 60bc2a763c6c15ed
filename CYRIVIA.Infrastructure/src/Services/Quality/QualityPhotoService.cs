/*
 * Stores inspection photos as byte arrays on InspectionPhoto rows, each tied to an inspection
 * order and optionally to one of its parameter lines. AddPhotoAsync validates the input, checks
 * that the order exists and the line belongs to it, rejects repeated content by hashing the bytes,
 * and saves the row. GetPhotosAsync lists metadata and thumbnails, GetImageAsync fetches only the
 * full image, and DeletePhotoAsync marks a row deleted. Each method opens and disposes its own
 * context.
 */
using System.Security.Cryptography;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.Interfaces.Quality;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CYRIVIA.Infrastructure.Services.Quality;

/// <summary>
/// Kalite kontrol fotoğraf albümü. Görsel satırın kendisinde saklanır; içerik SHA-256 özetiyle
/// aynı emre ikinci kez eklenmez. Silme yumuşaktır (IsDeleted), listeleme görsel verisini taşımaz.
/// </summary>
public class QualityPhotoService : IQualityPhotoService
{
    /// <summary>Bir fotoğrafın üst sınırı: 10 MB.</summary>
    public const int MaxBoyut = 10 * 1024 * 1024;

    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Optional; only AddPhotoAsync writes to it.
    /// </summary>
    private readonly ILogger<QualityPhotoService>? _logger;

    public QualityPhotoService(IDbContextFactory<CyriviaDbContext> contextFactory, ILogger<QualityPhotoService>? logger = null)
    {
        _contextFactory = contextFactory;
        _logger = logger;
    }

    /// <summary>
    /// The input checks run before any database work and in this order: empty data, then size, then
    /// content type.
    /// </summary>
    public async Task<Result<int>> AddPhotoAsync(int inspectionOrderId, int? inspectionOrderDetailId, string fileName, string contentType,
        byte[] imageData, string? description, int? userId, CancellationToken cancellationToken = default)
    {
        if (imageData == null || imageData.Length == 0)
            return Result<int>.Failure("Fotoğraf boş.");
        // The message derives the limit in MB from MaxBoyut: 10485760 / 1048576 = 10.
        if (imageData.Length > MaxBoyut)
            return Result<int>.Failure($"Fotoğraf {MaxBoyut / (1024 * 1024)} MB sınırını aşıyor.");
        // Only the content type prefix is checked, case-insensitively; a null type counts as an
        // empty string and is rejected.
        if (!(contentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return Result<int>.Failure("Yalnız görsel dosyası eklenebilir.");
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
            // The order is checked by Id alone.
            if (!await context.Set<InspectionOrder>().AnyAsync(o => o.Id == inspectionOrderId, cancellationToken))
                return Result<int>.Failure($"Muayene emri bulunamadı: {inspectionOrderId}");
            // A given detail Id must belong to this same order, so a photo cannot point at another
            // order's parameter line.
            if (inspectionOrderDetailId.HasValue && !await context.Set<InspectionOrderDetail>()
                    .AnyAsync(d => d.Id == inspectionOrderDetailId.Value && d.InspectionOrderId == inspectionOrderId, cancellationToken))
                return Result<int>.Failure("Parametre satırı bu muayene emrine ait değil.");

            // SHA-256 of the bytes as 64 lowercase hex characters, so identical content always
            // yields the same string.
            var ozet = Convert.ToHexString(SHA256.HashData(imageData)).ToLowerInvariant();
            // Duplicates are searched only among this order's non-deleted photos, so the same
            // image can go onto another order, or back onto this one after it was deleted.
            if (await context.Set<InspectionPhoto>().AnyAsync(p => p.InspectionOrderId == inspectionOrderId && !p.IsDeleted && p.ContentHash == ozet, cancellationToken))
                return Result<int>.Failure("Bu fotoğraf bu muayene emrine zaten eklenmiş.");

            var simdi = DateTime.UtcNow;
            // A detail Id makes this a Parameter photo, otherwise an Order photo; GetFileName
            // strips any directory part, a null name becomes foto, and contentType is non-null
            // because the earlier check rejects null.
            var foto = new InspectionPhoto
            {
                PhotoKind = inspectionOrderDetailId.HasValue ? "Parameter" : "Order",
                InspectionOrderId = inspectionOrderId,
                InspectionOrderDetailId = inspectionOrderDetailId,
                FileName = Path.GetFileName(fileName ?? "foto"),
                ContentType = contentType!,
                FileSize = imageData.Length,
                ImageData = imageData,
                ContentHash = ozet,
                Description = description,
                DeviceName = Environment.MachineName,
                UploadedAt = simdi,
                UploadedById = userId,
                Source = "DESKTOP",
                CreatedDate = simdi,
                CreatedBy = userId
            };
            context.Set<InspectionPhoto>().Add(foto);
            await context.SaveChangesAsync(cancellationToken);
            // SaveChangesAsync fills in the Id that is returned.
            return Result<int>.Success(foto.Id);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Kalite fotoğrafı eklenemedi (muayene #{Id})", inspectionOrderId);
            // Validation failures return earlier without logging; only exceptions from the
            // database part reach this handler.
            return Result<int>.Failure("Fotoğraf eklenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// The projection leaves out ImageData, so lists carry thumbnails and metadata but never full
    /// images; sorting by upload time and then Id keeps photos with equal times in a stable order.
    /// </summary>
    public async Task<Result<List<InspectionPhoto>>> GetPhotosAsync(int inspectionOrderId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var liste = await context.Set<InspectionPhoto>().AsNoTracking()
            .Where(p => p.InspectionOrderId == inspectionOrderId && !p.IsDeleted)
            .OrderBy(p => p.UploadedAt).ThenBy(p => p.Id)
            .Select(p => new InspectionPhoto
            {
                Id = p.Id, PhotoKind = p.PhotoKind, InspectionOrderId = p.InspectionOrderId,
                InspectionOrderDetailId = p.InspectionOrderDetailId, FileName = p.FileName, ContentType = p.ContentType,
                FileSize = p.FileSize, Width = p.Width, Height = p.Height, ThumbnailData = p.ThumbnailData,
                ThumbSize = p.ThumbSize, ContentHash = p.ContentHash, Description = p.Description, DeviceName = p.DeviceName,
                CapturedAt = p.CapturedAt, UploadedAt = p.UploadedAt, UploadedById = p.UploadedById,
                ImagePurgedAt = p.ImagePurgedAt, Source = p.Source, CreatedDate = p.CreatedDate
            })
            .ToListAsync(cancellationToken);
        return Result<List<InspectionPhoto>>.Success(liste);
    }

    /// <summary>
    /// Only ImageData and ImagePurgedAt are selected; a deleted or missing row is reported as not
    /// found, and an empty image reports the purge date as day.month.year when one is set.
    /// </summary>
    public async Task<Result<byte[]>> GetImageAsync(int photoId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var foto = await context.Set<InspectionPhoto>().AsNoTracking()
            .Where(p => p.Id == photoId && !p.IsDeleted)
            .Select(p => new { p.ImageData, p.ImagePurgedAt })
            .FirstOrDefaultAsync(cancellationToken);
        if (foto == null)
            return Result<byte[]>.Failure("Fotoğraf bulunamadı.");
        if (foto.ImageData == null || foto.ImageData.Length == 0)
            return Result<byte[]>.Failure(foto.ImagePurgedAt.HasValue
                ? $"Fotoğrafın görsel verisi {foto.ImagePurgedAt:dd.MM.yyyy} tarihinde temizlenmiş."
                : "Fotoğrafın görsel verisi yok.");
        return Result<byte[]>.Success(foto.ImageData);
    }

    /// <summary>
    /// This is a soft delete: the row and its image data stay and only IsDeleted and the modifier
    /// fields change, so deleting an already deleted photo returns not found.
    /// </summary>
    public async Task<Result> DeletePhotoAsync(int photoId, int? userId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var foto = await context.Set<InspectionPhoto>().FirstOrDefaultAsync(p => p.Id == photoId && !p.IsDeleted, cancellationToken);
        if (foto == null)
            return Result.Failure("Fotoğraf bulunamadı.");
        foto.IsDeleted = true;
        foto.ModifiedDate = DateTime.UtcNow;
        foto.ModifiedBy = userId;
        await context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }
}
