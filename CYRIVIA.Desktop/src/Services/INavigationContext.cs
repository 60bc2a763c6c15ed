namespace CYRIVIA.Desktop.Services;

/// <summary>Filter handed from one page to the next (a customer or a supplier) and the page it came from.</summary>
public interface INavigationContext
{
    int? CustomerId { get; set; }
    string? CustomerName { get; set; }
    int? SupplierId { get; set; }
    string? SupplierName { get; set; }
    Type? SourcePageType { get; set; }
    string? SourcePageTitle { get; set; }

    void Clear();
    void SetCustomerFilter(int customerId, string customerName);
    void SetSupplierFilter(int supplierId, string supplierName);
}
