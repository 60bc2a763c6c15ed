using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// A purchase order a goods receipt is tied to, with its lines; OrderId 0 with IsUnlinked holds the
/// receipt lines that point at no order line.
/// </summary>
public class LinkedOrderGroup
{
    public int OrderId { get; init; }
    public string OrderNumber { get; init; } = "";
    public DateTime? OrderDate { get; init; }
    public string OrderStatusText { get; init; } = "";
    public bool IsHeaderLinked { get; init; }
    public bool IsHeaderOnly { get; init; }
    public bool IsUnlinked { get; init; }
    public string ReceivedSummary { get; init; } = "";
    public ObservableCollection<LinkedOrderLine> Lines { get; init; } = new();
}
