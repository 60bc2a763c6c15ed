/*
 * Holds one cross-page filter at a time. Setting a customer or supplier filter first wipes every
 * field, so a new filter never carries over the other party's filter or an earlier source page.
 */
using System;

namespace CYRIVIA.Desktop.Services;

/// <summary>Cross-page filter context for navigation between desktop pages.</summary>
public class NavigationContext : INavigationContext
{
    public int? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public int? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public Type? SourcePageType { get; set; }
    public string? SourcePageTitle { get; set; }

    public void Clear()
    {
        CustomerId = null;
        CustomerName = null;
        SupplierId = null;
        SupplierName = null;
        SourcePageType = null;
        SourcePageTitle = null;
    }

    public void SetCustomerFilter(int customerId, string customerName)
    {
        // Clearing first also drops SourcePageType and SourcePageTitle, so a caller that needs
        // them must set them after this call.
        Clear();
        CustomerId = customerId;
        CustomerName = customerName;
    }

    public void SetSupplierFilter(int supplierId, string supplierName)
    {
        Clear();
        SupplierId = supplierId;
        SupplierName = supplierName;
    }
}
