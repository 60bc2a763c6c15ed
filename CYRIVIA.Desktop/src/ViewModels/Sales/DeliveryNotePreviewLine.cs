namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>One line of a delivery note preview: the product, its prepared quantity, lot and order.</summary>
public class DeliveryNotePreviewLine
{
    public string ProductCode { get; set; } = "";
    public string ProductName { get; set; } = "";
    public decimal Quantity { get; set; }
    public string LotNumber { get; set; } = "";
    public string OrderNumber { get; set; } = "";
}
