using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>Tek bir irsaliye işlenecek müşteri (+ opsiyonel şube)
/// için ön-izleme.</summary>
public class DeliveryNotePreview : ObservableObject
{
    public int CustomerId { get; set; }
    public int ShippingAddressId { get; set; }

    /// <summary>
    /// AssignedNumber may be shown even when NumberAvailable is false.
    /// </summary>
    public string AssignedNumber { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public string? BranchName { get; set; }
    public string ShippingAddress { get; set; } = "";
    public int ItemCount { get; set; }
    public decimal TotalQuantity { get; set; }
    /// <summary>
    /// Starts true; a preview counts as numbered until this is set false.
    /// </summary>
    public bool NumberAvailable { get; set; } = true;

    public List<DeliveryNotePreviewLine> Lines { get; set; } = new();

    /// <summary>"Müşteri — Şube" satırı; ana müşteri satırı
    /// (BranchName boş) yalnız müşteri adını gösterir.</summary>
    public string DisplayName => BranchName is null ? CustomerName : $"{CustomerName} — {BranchName}";
}
