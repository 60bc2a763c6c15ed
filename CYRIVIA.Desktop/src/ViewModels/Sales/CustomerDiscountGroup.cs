namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// One customer in the discount screen's left list: the customer and how many discounts it has,
/// by type.
/// </summary>
public class CustomerDiscountGroup
{
    public int CustomerId { get; set; }
    public string? CustomerCode { get; set; }
    public string? CustomerName { get; set; }
    public int TotalCount { get; set; }
    public int GeneralCount { get; set; }
    public int ProductCount { get; set; }
    public bool HasGeneralDiscount { get; set; }
}
