/*
 * Read-only display item for one quality-inspection gallery photo, deriving badge text, badge
 * colour, size, date and tooltip strings from its init-only fields. An item is either a document
 * record or a legacy local-file record, and that distinction drives the badge and whether it can
 * be opened.
 */
using System.IO;
using System.Windows.Media;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Kalite fotograf galerisindeki bir oge: belge kaydi ya da eski yerel dosya kaydi.
/// </summary>
public class QualityPhotoItem
{
    public int Id { get; init; }
    public int LegacyDocumentId { get; init; }
    public int InspectionOrderId { get; init; }
    public string FileName { get; init; } = "";
    public string Source { get; init; } = "DESKTOP";
    public string? Description { get; init; }
    public string? ParameterName { get; init; }
    public string? DeviceName { get; init; }
    public DateTime UploadedAt { get; init; }
    public DateTime? CapturedAt { get; init; }
    public string? UploadedByName { get; init; }
    public int FileSize { get; init; }
    public bool HasImage { get; init; }
    public string? LegacyFilePath { get; init; }
    public ImageSource? Thumbnail { get; init; }

    public bool IsMobile => Source == "MOBILE";

    /// <summary>
    /// An item that has both ids counts as a document, not a legacy item.
    /// </summary>
    public bool IsLegacy => LegacyDocumentId > 0 && Id == 0;

    public bool IsMissing => Thumbnail is null && !HasImage;

    /// <summary>
    /// File.Exists runs on every read, so each binding refresh checks the disk again.
    /// </summary>
    public bool CanOpen => HasImage
        || (IsLegacy && !string.IsNullOrWhiteSpace(LegacyFilePath) && File.Exists(LegacyFilePath));

    /// <summary>
    /// Legacy is tested before Source, so a legacy item with Source "MOBILE" still shows the
    /// local-file badge. RozetArkaPlan follows the same order with ARGB colours.
    /// </summary>
    public string KaynakRozeti => IsLegacy ? "YEREL DOSYA" : IsMobile ? "MOBİL" : "MASAÜSTÜ";

    public string RozetArkaPlan => IsLegacy ? "#CCB26A00" : IsMobile ? "#CC1B5E20" : "#CC1E293B";

    /// <summary>
    /// Sizes below 1 MiB show whole kilobytes by integer division, at least 1, so 500 bytes gives
    /// "1 KB". Larger sizes show one decimal, so 1572864 bytes gives "1.5 MB", with the separator
    /// set by the current culture.
    /// </summary>
    public string BoyutMetni => FileSize < 1048576
        ? $"{Math.Max(1, FileSize / 1024)} KB"
        : $"{FileSize / 1048576d:0.0} MB";

    public string TarihMetni => UploadedAt.ToString("dd.MM.yyyy HH:mm");

    public string AltMetin
    {
        get
        {
            var metin = TarihMetni;
            if (!string.IsNullOrWhiteSpace(UploadedByName))
                metin = metin + " · " + UploadedByName;
            return metin;
        }
    }

    public string Ipucu
    {
        get
        {
            // The file name and the badge, size and date line are always shown. The other lines
            // are added in a fixed order only when their fields are non-blank.
            var satirlar = new List<string> { FileName };
            if (!string.IsNullOrWhiteSpace(ParameterName))
                satirlar.Add("Parametre: " + ParameterName);
            if (!string.IsNullOrWhiteSpace(Description))
                satirlar.Add(Description);
            satirlar.Add($"{KaynakRozeti} · {BoyutMetni} · {TarihMetni}");
            if (!string.IsNullOrWhiteSpace(UploadedByName))
                satirlar.Add("Ekleyen: " + UploadedByName);
            if (!string.IsNullOrWhiteSpace(DeviceName))
                satirlar.Add("Cihaz: " + DeviceName);
            if (CapturedAt.HasValue)
                satirlar.Add($"Çekim (cihaz saati): {CapturedAt:dd.MM.yyyy HH:mm}");
            if (IsLegacy)
                satirlar.Add("Eski dosya kaydı: " + LegacyFilePath);
            return string.Join(Environment.NewLine, satirlar);
        }
    }
}
