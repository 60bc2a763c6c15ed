namespace CYRIVIA.Domain.Entities.Sales;

/// <summary>
/// Toplu sipariş içe aktarma partisi: aynı dosyanın (içerik hash'i) tekrar aktarılmasını
/// fark etmek için tutulur; OrderCount partiden oluşan sipariş sayısıdır.
/// </summary>
public class BulkOrderImportBatch : BaseEntity
{
    public int CustomerId { get; set; }
    public string? FileName { get; set; }
    public string? FileHash { get; set; }
    public DateTime ImportedAt { get; set; }
    public int OrderCount { get; set; }
    /// <summary>Partiden oluşan siparişlerin Id listesi (JSON).</summary>
    public string? CreatedOrderIdsJson { get; set; }
    /// <summary>Mağaza bazında aktarım sonuçları (JSON).</summary>
    public string? StoreResultsJson { get; set; }
}
