using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Customer;

/// <summary>A customer in the product assignment list, with the number of products assigned to it.</summary>
public partial class CustomerAssignmentGroup : ObservableObject
{
    public int CustomerId { get; set; }
    public string? CustomerCode { get; set; }
    public string? CustomerName { get; set; }

    [ObservableProperty] private bool _restrictToAssignedProducts;
    [ObservableProperty] private int _assignmentCount;
}

/// <summary>A product assigned to the selected customer.</summary>
public class AssignmentDisplayItem
{
    public int AssignmentId { get; set; }
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string CategoryName { get; set; } = string.Empty;
    public DateTime EffectiveDate { get; set; }
    public DateTime ExpiryDate { get; set; }
}

/// <summary>A product list that can be assigned to the customer as a whole.</summary>
public class AvailableListDisplayItem
{
    public int Id { get; set; }
    public string? Code { get; set; }
    public string? Name { get; set; }
    public int ItemCount { get; set; }
    public string DateRange { get; set; } = string.Empty;
}
