namespace CYRIVIA.Application.Interfaces.Warehouse
{
    /// <summary>
    /// Sayımın stoğa uygulanması (eşitleme) sonucu: düzeltilen satırlar ve fark toplamları.
    /// AlreadySynced, daha önce eşitlenmiş sayım için tekrar uygulama yapılmadığını bildirir.
    /// </summary>
    public class StockCountSyncResult
    {
        public bool AlreadySynced { get; set; }
        public int AdjustedLines { get; set; }
        public int PositiveLines { get; set; }
        public int NegativeLines { get; set; }
        public decimal TotalPositive { get; set; }
        public decimal TotalNegative { get; set; }
    }
}
