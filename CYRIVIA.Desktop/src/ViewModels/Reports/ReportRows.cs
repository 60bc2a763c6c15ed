/*
 * Plain row and lookup classes that the report screens bind to. Their only logic is read-only
 * display and derived values. These values are computed on every read from the current properties,
 * and changing a source property raises no change notification.
 */
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Reports;

/// <summary>
/// Id and name pairs for the warehouse and category filter pickers.
/// </summary>
public class WarehouseLookup { public int Id { get; set; } public string Name { get; set; } = string.Empty; }
public class CategoryLookup { public int Id { get; set; } public string Name { get; set; } = string.Empty; }
public class AccountLookup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? AccountNumber { get; set; }
    /// <summary>
    /// Shows the name alone when the account number is blank, otherwise the name followed by the
    /// number in parentheses.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(AccountNumber) ? Name : $"{Name} ({AccountNumber})";
}
public class ProductionLineLookup
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Always joins code and name, even when one of them is empty.
    /// </summary>
    public string Display => $"{Code} — {Name}";
}
public class ProductLookupProd
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Falls back to the code alone when the name is blank.
    /// </summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Code : $"{Code} — {Name}";
}

/// <summary>SKT filtresi seçeneği (Deger: null tümü, &gt;0 gün penceresi, -1 geçmiş, -2 SKT'siz).</summary>
public class SktFiltreSecenegi { public int? Deger { get; set; } public string Ad { get; set; } = string.Empty; }

/// <summary>Stok raporu satırı: bir lot.</summary>
public class InventoryReportItem
{
    public int LotId { get; set; }
    public string WarehouseName { get; set; } = string.Empty;
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string? CategoryName { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }
    public decimal Quantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal UnitCost { get; set; }
    /// <summary>
    /// Value at cost of the whole lot quantity, not just the available part: 40 units at 2.5 give
    /// 100.
    /// </summary>
    public decimal StockValue => Quantity * UnitCost;
    /// <summary>
    /// Whole days from today to the expiry date, ignoring time of day. Expiry on the 15th, seen on
    /// the 10th, gives 5; an expired lot gives a negative number; no expiry gives null.
    /// </summary>
    public int? RemainingDays => ExpiryDate.HasValue ? (int)(ExpiryDate.Value.Date - DateTime.Today).TotalDays : null;
}

/// <summary>Üretim raporu satırı: bir üretim emri.</summary>
public class ProductionReportItem
{
    public int Id { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string? ProductCode { get; set; }
    public string? ProductName { get; set; }
    public string LineCode { get; set; } = string.Empty;
    public decimal PlannedQuantity { get; set; }
    public decimal ProducedQuantity { get; set; }
    public decimal RejectedQuantity { get; set; }
    public ProductionStatus Status { get; set; }
    public DateTime PlannedStartDate { get; set; }
    public DateTime? ActualStartDate { get; set; }
    public DateTime? ActualEndDate { get; set; }
    /// <summary>
    /// Produced as a percentage of planned: 150 of 200 gives 75; a plan of zero gives 0 instead of
    /// dividing by zero.
    /// </summary>
    public decimal EfficiencyRate => PlannedQuantity > 0 ? ProducedQuantity / PlannedQuantity * 100 : 0;
}

/// <summary>Finans raporu satırı: bir nakit akış hareketi.</summary>
public class FinanceReportItem
{
    public int Id { get; set; }
    public DateTime TransactionDate { get; set; }
    public CashFlowType FlowType { get; set; }
    public CashFlowCategory Category { get; set; }
    public CashFlowStatus Status { get; set; }
    public decimal Amount { get; set; }
    public string? Description { get; set; }
    public string? ReferenceType { get; set; }
}

public class SalesReportItem
{
    public string OrderNumber { get; set; } = string.Empty;
    public DateTime OrderDate { get; set; }
    public string CustomerCode { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    /// <summary>
    /// The parent fields feed the partner display text below and may be null.
    /// </summary>
    public string? ParentName { get; set; }
    public string? ParentCode { get; set; }
    /// <summary>
    /// The display text is built by a throwaway BusinessPartner so the report uses the same
    /// CariGosterimi rule as the partner entity.
    /// </summary>
    public string CariGosterimi =>
        new Domain.Entities.MDM.BusinessPartner
        {
            CompanyName = CustomerName,
            PartnerCode = CustomerCode ?? string.Empty,
            SearchParentName = ParentName,
            SearchParentCode = ParentCode
        }.CariGosterimi;
    public decimal TotalAmount { get; set; }
    public int ItemCount { get; set; }
    public string Status { get; set; } = string.Empty;
}

public class CustomerLookup
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class ProductLookup
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>Görünümde gösterilecek metin — kod ve varsa isim.</summary>
    public string Display =>
        string.IsNullOrWhiteSpace(Name) ? Code : $"{Code} — {Name}";
}
