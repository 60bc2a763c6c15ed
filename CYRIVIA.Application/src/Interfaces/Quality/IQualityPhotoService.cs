using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Quality;

namespace CYRIVIA.Application.Interfaces.Quality;

/// <summary>
/// Kalite kontrol fotoğraf albümü: muayene emrine (veya bir parametre satırına) kanıt fotoğrafı
/// ekleme, listeleme, görseli okuma ve silme.
/// </summary>
public interface IQualityPhotoService
{
    /// <summary>Aynı emre aynı içerik (SHA-256) ikinci kez eklenemez.</summary>
    Task<Result<int>> AddPhotoAsync(int inspectionOrderId, int? inspectionOrderDetailId, string fileName, string contentType, byte[] imageData, string? description, int? userId, CancellationToken cancellationToken = default);

    /// <summary>Emrin silinmemiş fotoğrafları, görsel verisi olmadan, yükleme sırasıyla.</summary>
    Task<Result<List<InspectionPhoto>>> GetPhotosAsync(int inspectionOrderId, CancellationToken cancellationToken = default);

    Task<Result<byte[]>> GetImageAsync(int photoId, CancellationToken cancellationToken = default);

    Task<Result> DeletePhotoAsync(int photoId, int? userId, CancellationToken cancellationToken = default);
}
