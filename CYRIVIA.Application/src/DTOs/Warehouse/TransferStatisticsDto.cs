/*
 * Holds transfer statistics: a total count, one count per transfer status, the total quantity
 * moved, and distinct product and warehouse counts.
 */
namespace CYRIVIA.Application.DTOs.Warehouse
{
    // ==================== İSTATİSTİK DTOs ====================

    /// <summary>
    /// Transfer istatistikleri
    /// </summary>
    public class TransferStatisticsDto
    {
        public int TotalTransfers { get; set; }
        public int DraftCount { get; set; }
        public int PendingCount { get; set; }
        public int InTransitCount { get; set; }
        public int ReceivedCount { get; set; }
        public int CancelledCount { get; set; }
        public int RequestedCount { get; set; }
        public int PreparingCount { get; set; }
        public int PreparedCount { get; set; }
        /// <summary>
        /// A decimal quantity sum, unlike the integer counts around it.
        /// </summary>
        public decimal TotalQuantityTransferred { get; set; }
        public int UniqueProductCount { get; set; }
        public int UniqueWarehouseCount { get; set; }
    }
}
