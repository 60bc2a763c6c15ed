namespace CYRIVIA.Desktop.ViewModels.Shared;

/// <summary>Which partners the customer picker lists: customers, suppliers, or all partners.</summary>
public enum PartnerFilter
{
    Customer,
    Supplier,
    Both
}
