namespace CYRIVIA.Domain.Entities.Warehouse;

/// <summary>
/// Sayım satırı altındaki atomik sayım kaydı; her sayım ayrı bir kayıt olarak saklanır.
/// </summary>
public class StockCountEntry
{
    public int Id { get; set; }
    public int StockCountId { get; set; }
    public int StockCountDetailId { get; set; }
    public int ProductId { get; set; }
    public string? LotNumber { get; set; }
    /// <summary>
    /// A delta, not a total. The counted amount for the line is the sum of every entry recorded
    /// against it.
    /// </summary>
    public decimal QuantityDelta { get; set; }
    public string? EntryLabel { get; set; }
    public string? CountedBy { get; set; }
    /// <summary>
    /// Entries are only ever added, so CreatedAt keeps the order in which they were counted.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    public int? LocationId { get; set; }
}
