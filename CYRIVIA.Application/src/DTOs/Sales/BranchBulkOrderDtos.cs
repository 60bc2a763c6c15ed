using System.ComponentModel.DataAnnotations.Schema;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Application.DTOs.Sales;

/// <summary>
/// Toplu sipariş toplayıcısındaki bir (şube, ürün) için geçmiş sipariş
/// referansı.
/// </summary>
public class BranchBulkOrderReferenceDto
{
    /// <summary>
    /// Together with ProductId this forms the key; expect at most one reference per (branch,
    /// product) pair.
    /// </summary>
    public int BranchId { get; set; }
    public int ProductId { get; set; }
    /// <summary>Geçmişte sipariş edilen toplam miktar (ürün birimi cinsinden).</summary>
    public decimal HistOrderQty { get; set; }
    /// <summary>Geçmişte fiilen teslim edilen toplam miktar.</summary>
    public decimal HistSales { get; set; }
    /// <summary>
    /// HistSales and HistReturns share the product unit, so net delivered is HistSales minus
    /// HistReturns.
    /// </summary>
    public decimal HistReturns { get; set; }
}

/// <summary>Toplayıcıdaki bir satır.</summary>
public class BranchBulkOrderLineInput
{
    public int ProductId { get; set; }
    /// <summary>
    /// OrderedQuantity is expressed in this unit, not in cases.
    /// </summary>
    public int UnitId { get; set; }
    public decimal OrderedQuantity { get; set; }
    /// <summary>
    /// CaseQuantity times UnitsPerCase gives units, e.g. 3 cases of 12 is 36; both are null for
    /// loose lines.
    /// </summary>
    public decimal? CaseQuantity { get; set; }
    public int? UnitsPerCase { get; set; }

    /// <summary>
    /// Ürünün satış KDV oranı (ör. %10 için 0.10).
    /// </summary>
    public decimal TaxRate { get; set; }
}

/// <summary>Commit edilecek bir şube — ürün listesiyle.</summary>
public class BranchBulkOrderBranchInput
{
    /// <summary>
    /// One order is created per branch entry, and its result is reported back under this id.
    /// </summary>
    public int BranchId { get; set; }
    /// <summary>Şubenin teslimat adresi.</summary>
    public int? ShippingAddressId { get; set; }
    public string BranchName { get; set; } = "";
    /// <summary>
    /// A branch with an empty Lines list has nothing to order.
    /// </summary>
    public List<BranchBulkOrderLineInput> Lines { get; set; } = new();
}

/// <summary>Commit çağrısı için opsiyonlar.</summary>
public class BranchBulkOrderCommitOptions
{
    public int CustomerId { get; set; }
    /// <summary>
    /// Defaults are evaluated when the object is built, so a long-lived instance keeps a stale
    /// time.
    /// </summary>
    public DateTime OrderDate { get; set; } = DateTime.Now;
    /// <summary>
    /// Defaults to the day after the object was created, at midnight.
    /// </summary>
    public DateTime RequestedDeliveryDate { get; set; } = DateTime.Today.AddDays(1);
    public int? WarehouseId { get; set; }
    public int? CreatedBy { get; set; }
    public string? CustomerReference { get; set; }
    /// <summary>
    /// Each entry here yields one BranchOrderResult in the outcome.
    /// </summary>
    public List<BranchBulkOrderBranchInput> Branches { get; set; } = new();
    /// <summary>
    /// Tekrarlanan çağrıların aynı siparişe eşlenmesi için kullanılan operation-key öneki.
    /// </summary>
    public string? ClientOperationKeyPrefix { get; set; }
}

/// <summary>Şube bazlı toplu sipariş sonucu.</summary>
public class BranchBulkOrderResult
{
    /// <summary>
    /// A branch counts as a success only when an order exists and was also confirmed.
    /// </summary>
    public int SuccessCount => BranchResults.Count(r => r.OrderId.HasValue && r.IsConfirmed);
    /// <summary>
    /// Failure means no order was created at all; created but unconfirmed orders are counted
    /// separately.
    /// </summary>
    public int FailedCount => BranchResults.Count(r => !r.OrderId.HasValue);
    /// <summary>
    /// Success, failed and unconfirmed together cover every branch exactly once.
    /// </summary>
    public int UnconfirmedCount => BranchResults.Count(r => r.OrderId.HasValue && !r.IsConfirmed);
    /// <summary>
    /// Includes unconfirmed orders, since they were still created; failed branches add nothing.
    /// </summary>
    public decimal RealizedTotal => BranchResults.Where(r => r.OrderId.HasValue).Sum(r => r.OrderTotal);
    public List<BranchOrderResult> BranchResults { get; set; } = new();

    /// <summary>
    /// Null değilse toptan engelleme nedeni.
    /// </summary>
    public string? BlockedReason { get; set; }
    /// <summary>
    /// An empty string is treated the same as null, so it does not block.
    /// </summary>
    public bool IsBlocked => !string.IsNullOrEmpty(BlockedReason);
}

/// <summary>Tek şubenin sonucu.</summary>
public class BranchOrderResult
{
    public int BranchId { get; set; }
    public string BranchName { get; set; } = "";
    /// <summary>
    /// Null means this branch's order was never created; the counters above depend on this.
    /// </summary>
    public int? OrderId { get; set; }
    public string? OrderNumber { get; set; }
    public decimal OrderTotal { get; set; }
    public bool IsConfirmed { get; set; }
    public string? Message { get; set; }
}

/// <summary>Commit per-şube progress raporu.</summary>
public class BranchBulkOrderCommitProgress
{
    /// <summary>
    /// Processed runs from 0 up to Total as branches finish.
    /// </summary>
    public int Processed { get; set; }
    public int Total { get; set; }
    public string Current { get; set; } = "";
}
