/*
 * Sales order shapes: a read model that raises a change event only for its delivery-selection
 * flag, its lines, update requests that replace the order's lines, and a pair for previewing a
 * line price. Only IsSelectedForDelivery raises PropertyChanged; every other property is a plain
 * auto-property. The shipped and invoiced flags and line quantities are stored, not computed from
 * the lines.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.DTOs.Sales;

/// <summary>
/// Satış siparişi başlığı ve kalemleri. Yalnız IsSelectedForDelivery değişikliği arayüze bildirilir.
/// </summary>
public class SalesOrderDto : INotifyPropertyChanged
{
    /// <summary>
    /// Only the IsSelectedForDelivery setter raises this event; changes to other properties are not
    /// announced.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, and the null-conditional invoke does
    /// nothing when no handler is attached.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public string? SalesChannel { get; set; }

    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? CustomerCode { get; set; }
    public int? CustomerBranchId { get; set; }
    public string? CustomerBranchName { get; set; }
    public int? ShippingAddressId { get; set; }

    public string? SalespersonCode { get; set; }
    public string? SalespersonName { get; set; }

    public DateTime RequestedDeliveryDate { get; set; }
    public DateTime? ConfirmedDeliveryDate { get; set; }

    public int? PaymentTermId { get; set; }
    public string? PaymentTermName { get; set; }
    public int CurrencyId { get; set; }
    /// <summary>
    /// Defaults to "TRY" while CurrencyId defaults to 0; the two are not kept in step here.
    /// </summary>
    public string CurrencyCode { get; set; } = "TRY";
    public decimal ExchangeRate { get; set; } = 1m;

    public OrderStatus Status { get; set; }
    public string StatusText { get; set; } = string.Empty;

    public decimal Subtotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal TotalAmount { get; set; }

    public string? CustomerPOReference { get; set; }
    public int? CostCenterId { get; set; }
    public string? Notes { get; set; }

    public int? ApprovedByContactId { get; set; }
    public string? ApprovedByName { get; set; }
    public string? ApprovedByTitle { get; set; }
    public string? ApprovedByPhone { get; set; }
    public string? ApprovedByEmail { get; set; }

    /// <summary>
    /// Both flags are stored values, not computed from the Details quantities.
    /// </summary>
    public bool IsFullyShipped { get; set; }
    public bool IsFullyInvoiced { get; set; }

    public List<SalesOrderDetailDto> Details { get; set; } = new();

    private bool _isSelectedForDelivery;
    /// <summary>İrsaliye ekranında siparişin seçili olup olmadığı.</summary>
    public bool IsSelectedForDelivery
    {
        get => _isSelectedForDelivery;
        // The equality check skips the event when the same value is assigned again, so repeated
        // assignments cause no extra change notifications.
        set { if (_isSelectedForDelivery != value) { _isSelectedForDelivery = value; OnPropertyChanged(); } }
    }
}

/// <summary>Satış siparişi kalemi.</summary>
public class SalesOrderDetailDto
{
    public int Id { get; set; }
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal OrderedQuantity { get; set; }
    /// <summary>
    /// CaseQuantity and UnitsPerCase are nullable and not used here to compute OrderedQuantity.
    /// </summary>
    public decimal? CaseQuantity { get; set; }
    public int? UnitsPerCase { get; set; }
    public int? PackageDefinitionId { get; set; }
    public int UnitId { get; set; }
    public string? UnitCode { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercentage { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>
    /// LineTotal is stored, not computed from price, quantity, discount and tax.
    /// </summary>
    public decimal LineTotal { get; set; }
    public int? WarehouseId { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }
    /// <summary>
    /// ShippedQuantity, InvoicedQuantity and IsFullyInvoiced are independent; IsFullyInvoiced is
    /// not compared with the quantities here.
    /// </summary>
    public decimal ShippedQuantity { get; set; }
    public decimal InvoicedQuantity { get; set; }
    public bool IsFullyInvoiced { get; set; }
}

/// <summary>
/// Satış siparişi güncelleme; Details verilen kalemler siparişin kalemleri olur.
/// </summary>
public class UpdateSalesOrderDto
{
    /// <summary>
    /// There is no OrderNumber, Status or computed total here; the only amount the caller sends at
    /// header level is DiscountAmount.
    /// </summary>
    public int Id { get; set; }
    public DateTime OrderDate { get; set; }
    public string? SalesChannel { get; set; }
    public int CustomerId { get; set; }
    public int? CustomerBranchId { get; set; }
    public int? ShippingAddressId { get; set; }
    public string? SalespersonCode { get; set; }
    public string? SalespersonName { get; set; }
    public DateTime RequestedDeliveryDate { get; set; }
    public DateTime? ConfirmedDeliveryDate { get; set; }
    public int? PaymentTermId { get; set; }
    public int CurrencyId { get; set; }
    /// <summary>
    /// Defaults to 1.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1.0m;
    public decimal DiscountAmount { get; set; }
    /// <summary>True ise gönderilen birim fiyatlar korunur.</summary>
    public bool PricesAreAuthoritative { get; set; }
    public string? CustomerPOReference { get; set; }
    public int? CostCenterId { get; set; }
    public string? Notes { get; set; }
    public int? ApprovedByContactId { get; set; }
    public string? ApprovedByName { get; set; }
    public string? ApprovedByTitle { get; set; }
    public string? ApprovedByPhone { get; set; }
    public string? ApprovedByEmail { get; set; }
    public List<UpdateSalesOrderDetailDto> Details { get; set; } = new();
}

/// <summary>Satış siparişi kalemi güncelleme.</summary>
public class UpdateSalesOrderDetailDto
{
    /// <summary>
    /// Lines carry no Id, only LineNumber.
    /// </summary>
    public int LineNumber { get; set; }
    public int ProductId { get; set; }
    public decimal OrderedQuantity { get; set; }
    public decimal? CaseQuantity { get; set; }
    public int? UnitsPerCase { get; set; }
    public int? PackageDefinitionId { get; set; }
    public int UnitId { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercentage { get; set; }
    public decimal TaxRate { get; set; }
    public int? WarehouseId { get; set; }
    public DateTime? RequestedDeliveryDate { get; set; }
}

/// <summary>Fiyat önizlemesi istenen sipariş satırı.</summary>
public class SatirFiyatOnizlemeIstegi
{
    /// <summary>
    /// Request items carry only product and quantity; the customer and date are not part of them.
    /// </summary>
    public int ProductId { get; set; }
    public decimal Quantity { get; set; }
}

/// <summary>Sipariş satırı için çözümlenen fiyat (KDV hariç) ve fiyatın kaynağı.</summary>
public class SatirFiyatOnizlemeSonucu
{
    public int ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxRate { get; set; }
    /// <summary>
    /// Free text naming where the price came from; it starts empty.
    /// </summary>
    public string PriceSource { get; set; } = string.Empty;
}
