/*
 * Maps each chip status to a Turkish badge label and a background hex colour for display. A status
 * outside the four named values gets an empty label.
 */
namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Durum şeridinde bir zorunlu ambar parçası — kod + renkli rozet.
/// </summary>
public sealed record SpecialAreaChip(string Kod, SpecialAreaChipDurum Durum)
{
    public string DurumMetni => Durum switch
    {
        SpecialAreaChipDurum.Yeni => "yeni",
        SpecialAreaChipDurum.Acik => "açık",
        SpecialAreaChipDurum.Pasif => "pasif",
        SpecialAreaChipDurum.Uyumsuz => "düzeltilecek",
        _ => ""
    };

    /// <summary>
    /// A status outside the four named values uses the same colour as Acik.
    /// </summary>
    public string Zemin => Durum switch
    {
        SpecialAreaChipDurum.Yeni => "#1B5E20",
        SpecialAreaChipDurum.Acik => "#37474F",
        SpecialAreaChipDurum.Pasif => "#E65100",
        SpecialAreaChipDurum.Uyumsuz => "#6A1B9A",
        _ => "#37474F"
    };
}
