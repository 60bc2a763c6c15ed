/*
 * Represents one row of the load count grid. It copies a load-check item DTO into read-only fields
 * and keeps the loaded quantity and discrepancy note editable. The difference against the prepared
 * quantity is computed on every read and re-announced whenever the loaded quantity changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Yüklemede Say (WPF) satırı. Salt okunur alanlar kalem DTO'sundan gelir;
/// yüklenen miktar ve fark notu düzenlenebilir.
/// </summary>
public partial class LoadCheckRow : ObservableObject
{
    [ObservableProperty]
    private decimal _loadedQuantity;

    [ObservableProperty]
    private string? _discrepancyNote;

    public LoadCheckRow(LoadCheckItemDto k)
    {
        ItemId = k.ItemId;
        CustomerName = k.CustomerName;
        BranchName = k.BranchName;
        OrderNumber = k.OrderNumber;
        ProductCode = k.ProductCode;
        ProductName = k.ProductName;
        UnitCode = k.UnitCode;
        PlannedQuantity = k.PlannedQuantity;
        PreparedQuantity = k.PreparedQuantity;
        LotNumber = k.LotNumber;
        ExpiryDate = k.ExpiryDate;
        StatusText = k.ItemStatusText;
        ItemStatus = k.ItemStatus;
        AddressMissing = k.AddressMissing;
        SayimaAcik = k.SayimaAcik;
        DeliveryNoteNumber = k.DeliveryNoteNumber;
        // With no recorded loaded amount, the row starts at the prepared quantity, so a fresh row
        // shows no difference.
        _loadedQuantity = k.LoadedQuantity ?? k.PreparedQuantity;
        // Düzenlenmiş satırın mevcut düzeltme notu varsa onu koru.
        _discrepancyNote = k.LoadDiscrepancyNote;
    }

    public int ItemId { get; }
    public string CustomerName { get; }
    public string? BranchName { get; }
    public string OrderNumber { get; }
    public string ProductCode { get; }
    public string ProductName { get; }
    public string UnitCode { get; }
    public decimal PlannedQuantity { get; }
    public decimal PreparedQuantity { get; }
    public string? LotNumber { get; }
    public DateTime? ExpiryDate { get; }
    public string StatusText { get; }
    /// <summary>
    /// Stored as an int and compared by casting DispatchItemStatus. It decides which lock message
    /// KilitNedeni shows when counting is closed.
    /// </summary>
    public int ItemStatus { get; }
    public bool AddressMissing { get; }
    public bool SayimaAcik { get; }
    public string? DeliveryNoteNumber { get; }

    // Sayıma kapalı kalemde gösterilen kilit gerekçesi.
    public string KilitNedeni => SayimaAcik ? "" :
        ItemStatus == (int)DispatchItemStatus.Prepared
            ? (string.IsNullOrEmpty(DeliveryNoteNumber)
                ? "İrsaliyesi onaylı/geçersiz — sayım değiştirilemez"
                : $"İrsaliye {DeliveryNoteNumber} onaylı — sayım değiştirilemez")
            : $"'{StatusText}' — hazırlanmamış kalem sayıma girmez";

    /// <summary>
    /// Loaded minus prepared. For example, 12 loaded against 10 prepared gives 2, which shows as
    /// "+2". Negative values keep their minus sign from formatting, and zero shows as empty text.
    /// </summary>
    public decimal Difference => LoadedQuantity - PreparedQuantity;
    public bool HasDifference => Difference != 0;
    public string DifferenceText =>
        Difference == 0 ? "" : (Difference > 0 ? $"+{Difference:#,0.##}" : $"{Difference:#,0.##}");

    /// <summary>
    /// Difference and the properties derived from it have no backing fields, so they are notified
    /// here each time the generated setter stores a new loaded quantity.
    /// </summary>
    partial void OnLoadedQuantityChanged(decimal value)
    {
        OnPropertyChanged(nameof(Difference));
        OnPropertyChanged(nameof(HasDifference));
        OnPropertyChanged(nameof(DifferenceText));
    }
}
