/*
 * Carries delivery notes between the application layer and a UI, together with a filter request
 * and a shipping-update request. DeliveryNoteDto holds header data, its Details lines and
 * read-only flags for electronic dispatch. The two selection flags are the only members that raise
 * PropertyChanged, so a bound grid can react when a checkbox is toggled. The e-dispatch properties
 * build on each other: EDispatchDisplayStatus uses IsEDispatchReady when there is no UUID and
 * NormalizeEDispatchStatus when there is one. The line and quantity totals are computed from
 * Details until a value is assigned to them.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.DTOs.Sales;

public class DeliveryNoteDto : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so the setters call this with no
    /// argument.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    public int Id { get; set; }
    public string DeliveryNoteNumber { get; set; } = null!;
    public DateTime DeliveryDate { get; set; }
    public int? SalesOrderId { get; set; }
    public string? SalesOrderNumber { get; set; }
    public string? SalesOrderIds { get; set; } // Multiple order numbers (for consolidated notes)
    public int CustomerId { get; set; }
    public int? CustomerBranchId { get; set; }
    public string? CustomerBranchName { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerCode { get; set; }
    public int? WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    public int ShippingAddressId { get; set; }
    public string? ShippingAddressText { get; set; }
    public string? ShippingMethod { get; set; }
    public string? Carrier { get; set; }
    public string? TrackingNumber { get; set; }
    // Sevk planı.
    public int? VehicleId { get; set; }
    public int? DriverId { get; set; }
    public string? VehiclePlate { get; set; }
    public string? DriverName { get; set; }
    public string? DriverPhone { get; set; }
    public string? DriverTcNo { get; set; }
    public string? TrailerPlate { get; set; }
    public DeliveryNoteStatus Status { get; set; }
    public string? StatusText { get; set; }
    public DateTime? ShippedDate { get; set; }
    public DateTime? DeliveredDate { get; set; }
    public bool IsFullyInvoiced { get; set; }
    public decimal InvoicedPercentage { get; set; }
    public string? ReceiverName { get; set; }
    public string? Notes { get; set; }
    public string? ProofOfDelivery { get; set; }
    public string? EDispatchUUID { get; set; }
    public DateTime? EDispatchSentDate { get; set; }
    public string? EDispatchStatus { get; set; }
    public int? DispatchListId { get; set; }
    public string? DispatchListNumber { get; set; }
    public DateTime CreatedDate { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? ModifiedDate { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Starts as an empty list, so TotalLineCount and TotalQuantityShipped give 0 on a new instance
    /// instead of failing.
    /// </summary>
    public List<DeliveryNoteDetailDto> Details { get; set; } = new();

    // ==================== TOPLU E-İRSALİYE SEÇİMİ (UI; DB'ye yazılmaz) ====================
    private bool _isSelectedForPicking;
    public bool IsSelectedForPicking
    {
        get => _isSelectedForPicking;
        // Raises PropertyChanged only when the value actually changes, so assigning the same value
        // again sends no notification.
        set { if (_isSelectedForPicking != value) { _isSelectedForPicking = value; OnPropertyChanged(); } }
    }

    private bool _isSelectedForEDispatch;
    public bool IsSelectedForEDispatch
    {
        get => _isSelectedForEDispatch;
        set { if (_isSelectedForEDispatch != value) { _isSelectedForEDispatch = value; OnPropertyChanged(); } }
    }

    // ==================== E-İRSALİYE ====================
    // Hazır: henüz UUID yok + teslimat fiilen yapılmış (Shipped veya Delivered).
    public bool IsEDispatchReady => string.IsNullOrEmpty(EDispatchUUID)
        && (Status == DeliveryNoteStatus.Shipped || Status == DeliveryNoteStatus.Delivered);

    // GİB durum kodunu kullanıcı diline çevir; kabul edilen irsaliye "Alındı" olarak gösterilir.
    public static string NormalizeEDispatchStatus(string? raw)
    {
        // Null, empty and whitespace-only input all trim to empty and are shown as sent.
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return "Gönderildi";
        // Invariant upper-casing turns dotless ı into I, so 'alındı' becomes 'ALINDI' and matches
        // the checks below. Matching 'PTAL' covers both 'IPTAL' and 'İPTAL'.
        var u = s.ToUpperInvariant();
        // Checks run in order and the first match wins: cancel beats reject, reject beats
        // received, and received beats sent.
        if (u.Contains("PTAL") || u.Contains("CANCEL")) return "İptal";
        // The regex accepts RED only as a standalone word. For example, 'RED' and 'DURUM: RED'
        // match, but 'CREDIT' and 'REDUCED' do not.
        if (u.Contains("REDDED") || Regex.IsMatch(u, "(?<![A-Z])RED(?![A-Z])") || u.Contains("REJECT")) return "Reddedildi";
        // GİB irsaliye durum kodları: 1100/1200 alındı; 1000 gönderildi.
        if (u.Contains("ALIND") || u.Contains("KABUL") || u.Contains("RECEIV") || u.Contains("ACCEPT")
            || u.Contains("1100") || u.Contains("1200"))
            return "Alındı";
        if (u.Contains("GÖNDER") || u.Contains("GONDER") || u.Contains("SENT") || u.Contains("1000"))
            return "Gönderildi";
        // Unrecognised values come back trimmed but keep their original casing.
        return s;
    }

    // UUID'si olan ya da taslak/bekliyor veya iade durumunda olmayan irsaliye.
    public bool IsEDispatchOutboxItem => !string.IsNullOrEmpty(EDispatchUUID)
        || (Status != DeliveryNoteStatus.Draft && Status != DeliveryNoteStatus.Returned);

    // Kolondaki e-irsaliye durumu (EDispatchStatus alanından).
    public string EDispatchDisplayStatus => !string.IsNullOrEmpty(EDispatchUUID)
        ? NormalizeEDispatchStatus(EDispatchStatus)
        : (IsEDispatchReady ? "Hazır" : "—");

    public int TotalLineCount
    {
        // Computed from Details until the setter runs. After that the stored value wins even if
        // Details changes, so assigning 5 keeps returning 5 for a note with 3 lines.
        get => _totalLineCount ?? Details.Count;
        set => _totalLineCount = value;
    }
    private int? _totalLineCount;

    public decimal TotalQuantityShipped
    {
        // Follows the same rule as TotalLineCount: it sums QuantityShipped over Details unless a
        // value has been assigned.
        get => _totalQuantityShipped ?? Details.Sum(d => d.QuantityShipped);
        set => _totalQuantityShipped = value;
    }
    private decimal? _totalQuantityShipped;
}

public class DeliveryNoteFilterDto
{
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int? CustomerId { get; set; }
    public string? CustomerSearchText { get; set; }
    public string? DeliveryNoteNumber { get; set; }
    public DeliveryNoteStatus? Status { get; set; }
    public int? SalesOrderId { get; set; }
    public string? SalesOrderNumber { get; set; }
    public int? WarehouseId { get; set; }
    public DateTime? DeliveryStartDate { get; set; }
    public DateTime? DeliveryEndDate { get; set; }
    public string? Carrier { get; set; }
    public string? TrackingNumber { get; set; }
    public bool? HasEDispatch { get; set; }
    public string? EDispatchStatus { get; set; }
    /// <summary>
    /// Paging defaults to the first page of 50 rows, sorted by delivery date with the newest first.
    /// </summary>
    public int PageNumber { get; set; } = 1;
    public int PageSize { get; set; } = 50;
    public string SortBy { get; set; } = "DeliveryDate";
    public bool SortDescending { get; set; } = true;
}

public class DeliveryNoteShippingDto
{
    public string? ShippingMethod { get; set; }
    public string? Carrier { get; set; }
    public string? TrackingNumber { get; set; }
    // Sevk planı.
    public string? VehiclePlate { get; set; }
    public string? DriverName { get; set; }
    public string? DriverPhone { get; set; }
    public string? DriverTcNo { get; set; }
    public string? TrailerPlate { get; set; }
    public string? ReceiverName { get; set; }
    /// <summary>
    /// MarkShipped and MarkDelivered are independent flags, and this type does not stop both from
    /// being set.
    /// </summary>
    public bool MarkShipped { get; set; }
    public bool MarkDelivered { get; set; }
}
