/*
 * Carries per-product stock totals, lot counts and expiry figures for warehouse views, and formats
 * the age of the oldest lot as text.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

public class ProductStockSummary
{
    public int ProductId { get; set; }
    public string ProductCode { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal TotalQuantity { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal PendingQuantity { get; set; }
    public decimal BlockedQuantity { get; set; }
    public int LotCount { get; set; }
    public DateTime? EarliestExpiry { get; set; }
    public int ExpiringSoonLotCount { get; set; }
    public int ExpiredLotCount { get; set; }
    public DateTime? OldestLotDate { get; set; }
    public bool YasAsimi { get; set; }
    public string YasText
    {
        get
        {
            if (!OldestLotDate.HasValue) return "—";
            var toplamSaat = (DateTime.Now - OldestLotDate.Value).TotalHours;
            // A lot date later than the current clock would give negative hours, so the age is
            // clamped to zero.
            if (toplamSaat < 0) toplamSaat = 0;
            // Under 48 hours the age shows in hours, otherwise in days: 30 hours gives "30.0 sa",
            // 60 hours gives "2.5 gün".
            return toplamSaat >= 48 ? $"{toplamSaat / 24.0:N1} gün" : $"{toplamSaat:N1} sa";
        }
    }
}
