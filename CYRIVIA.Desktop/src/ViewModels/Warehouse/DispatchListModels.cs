/*
 * Holds the row shapes for warehouse dispatch screens: a plain summary of one dispatch list, and
 * an observable line item that is edited while goods are prepared. The summary works out its
 * preparation percentage from its item counts. The line item raises change notifications for the
 * fields that are edited during picking.
 */
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    // ════════════════════════════════════════════════════
    // SEVKİYAT LİSTELERİ — Ana görünüm listesi modeli
    // ════════════════════════════════════════════════════
    public class DispatchListSummary
    {
        public int Id { get; set; }
        public string DispatchNumber { get; set; } = "";
        public string WarehouseName { get; set; } = "";
        public DateTime DispatchDate { get; set; }
        public string? VehiclePlate { get; set; }
        public string? DriverName { get; set; }
        public DispatchListStatus Status { get; set; }
        public string StatusText { get; set; } = "";
        public int TotalItems { get; set; }
        public int PreparedItems { get; set; }
        public int CustomerCount { get; set; }
        /// <summary>
        /// The double cast keeps the fraction, so 3 prepared of 12 gives 25 rather than 0 from
        /// integer division. A zero total returns 0 instead of NaN.
        /// </summary>
        public double PrepPercent => TotalItems > 0 ? (double)PreparedItems / TotalItems * 100 : 0;
    }

    // ════════════════════════════════════════════════════
    // HAZIRLAMA — Satır Modeli
    // ════════════════════════════════════════════════════
    public partial class PrepLineItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public int Id { get; set; }
        public int DispatchListId { get; set; }
        public int SalesOrderId { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; } = "";
        public string BranchName { get; set; } = "";
        public int ProductId { get; set; }
        public string ProductCode { get; set; } = "";
        public string ProductName { get; set; } = "";
        public int UnitId { get; set; }
        public string UnitCode { get; set; } = "";
        public int WarehouseId { get; set; }
        public decimal OrderedQuantity { get; set; }

        /// <summary>
        /// The toolkit's source generator turns each marked field into a public property, such as
        /// PreparedQuantity, that raises PropertyChanged. This is why the class must be partial.
        /// </summary>
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private decimal _preparedQuantity;
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string? _lotNumber;
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private DateTime? _expiryDate;
        public int? LotId { get; set; }
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string? _locationCode;
        public int? LocationId { get; set; }
        public int RouteOrder { get; set; }
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private DispatchItemStatus _itemStatus;

        /// <summary>
        /// Maps each known item status to a Turkish display label, and any other value falls back
        /// to the enum member's name.
        /// </summary>
        public string StatusText => ItemStatus switch
        {
            DispatchItemStatus.Pending => "Bekliyor",
            DispatchItemStatus.Preparing => "Hazırlanıyor",
            DispatchItemStatus.Prepared => "Hazırlandı",
            DispatchItemStatus.Loaded => "Yüklendi",
            _ => ItemStatus.ToString()
        };

        /// <summary>
        /// Only the Prepared status counts, so an item that is already Loaded reports false.
        /// </summary>
        public bool IsPrepared => ItemStatus == DispatchItemStatus.Prepared;
        public string OrderNumber { get; set; } = "";
    }
}
