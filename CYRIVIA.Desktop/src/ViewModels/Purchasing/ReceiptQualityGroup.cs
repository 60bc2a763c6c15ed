using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Quality;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Tek kalite emri kartı — üretim detay sayfasındaki gruplama ile aynı
/// desen (ProductionOrderDetailViewModel.ProductionOrderGroup).
/// </summary>
public class ReceiptQualityGroup : ObservableObject
{
    public int InspectionOrderId { get; init; }
    public string OrderNumber { get; init; } = "";
    public string StatusText { get; init; } = "";
    public InspectionResult Result { get; init; }
    public string ResultText { get; init; } = "";
    public string ProductCode { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string? LotNumber { get; init; }
    public DateTime OrderDate { get; init; }
    public DateTime? ActualEndDate { get; init; }
    public string? Notes { get; init; }
    /// <summary>
    /// Null means no amount recorded, which differs from zero.
    /// </summary>
    public decimal? AcceptedQuantity { get; init; }
    public decimal? RejectedQuantity { get; init; }

    /// <summary>Foto sayısı binding ile izlenir — ScanTab üstüne yeni foto
    /// geldiğinde kart sayacı otomatik güncellenir.</summary>
    public bool HasPhotos => Photos.Count > 0;
    public int PhotoCount => Photos.Count;
    public bool HasParams => Params.Count > 0;
    public bool HasNotes => !string.IsNullOrWhiteSpace(Notes);

    /// <summary>HasPhotos/PhotoCount PropertyChanged raise eder;
    /// ScanTab bu helper'ı çağırarak binding'leri tetikler.</summary>
    public void NotifyPhotos()
    {
        // Photos is a plain ObservableCollection, so adding items never raises change notices for
        // these computed properties; callers must invoke NotifyPhotos after changing Photos.
        OnPropertyChanged(nameof(HasPhotos));
        OnPropertyChanged(nameof(PhotoCount));
    }

    /// <summary>
    /// Lot part is dropped when LotNumber is null or whitespace, e.g. "QO-1  ·  P01 Flour" instead
    /// of "...  ·  Lot: L5".
    /// </summary>
    public string HeaderText =>
        $"{OrderNumber}  ·  {ProductCode} {ProductName}" +
        (string.IsNullOrWhiteSpace(LotNumber) ? "" : $"  ·  Lot: {LotNumber}");

    /// <summary>Tarih — tamamlandıysa başlangıç → bitiş.</summary>
    public string TarihMetni => ActualEndDate.HasValue
        ? $"{OrderDate:dd.MM.yyyy} → {ActualEndDate:dd.MM.yyyy HH:mm}"
        : $"{OrderDate:dd.MM.yyyy}";

    /// <summary>
    /// Params has an init setter but HasParams is never re-notified, so replace or fill it before
    /// binding.
    /// </summary>
    public ObservableCollection<ReceiptQualityParam> Params { get; init; } = new();
    public ObservableCollection<QualityPhotoItem> Photos { get; } = new();
}
