/*
 * Copies every field of a QualityPhotoInfo into a new QualityPhotoItem for display, and builds its
 * thumbnail from the stored thumbnail bytes, passing 160, falling back to the legacy file path
 * when that yields null.
 */
using CYRIVIA.Application.Interfaces.Quality;

namespace CYRIVIA.Desktop.Helpers;

public static class QualityPhotoMapper
{
    public static QualityPhotoItem ToItem(QualityPhotoInfo f) => new()
    {
        Id = f.Id, LegacyDocumentId = f.LegacyDocumentId, InspectionOrderId = f.InspectionOrderId,
        FileName = f.FileName, Description = f.Description, ParameterName = f.ParameterName,
        Source = f.Source, DeviceName = f.DeviceName, UploadedAt = f.UploadedAt, CapturedAt = f.CapturedAt,
        UploadedByName = f.UploadedByName, FileSize = f.FileSize, HasImage = f.HasImage, LegacyFilePath = f.LegacyFilePath,
        Thumbnail = ImageBytesHelper.ToBitmap(f.Thumbnail, 160) ?? ImageBytesHelper.FromFile(f.LegacyFilePath, 160)
    };
}
