using CYRIVIA.Domain.Entities.Sales;

namespace CYRIVIA.Domain.Helpers
{
    public static class SalesOrderShipmentMath
    {
        /// <summary>Tolerans — 0.0001 altı yuvarlama farkları kapanmış sayılır.</summary>
        public const decimal Tolerans = 0.0001m;

        /// <summary>
        /// Bir satırı/siparişi kapatan tek kural: sipariş &gt; 0 VE (sevk + kapatılan) ≥ sipariş − tolerans.
        /// </summary>
        public static bool SevkKapandiMi(decimal ordered, decimal shipped, decimal closed)
            => ordered > 0m && (shipped + closed) >= (ordered - Tolerans);

        /// <summary>Sipariş toplamlarından ShippedPercentage + IsFullyShipped türet.</summary>
        public static void UygulaSevkOzeti(SalesOrder order, decimal totalOrdered, decimal totalShipped, decimal totalClosed)
        {
            // The percentage counts only shipped quantity, not closed quantity. Ordered 10,
            // shipped 7, closed 3 gives 70% with IsFullyShipped true. Overshipment can push the
            // percentage above 100.
            order.ShippedPercentage = totalOrdered > 0m ? (totalShipped / totalOrdered) * 100m : 0m;
            order.IsFullyShipped = SevkKapandiMi(totalOrdered, totalShipped, totalClosed);
        }

        /// <summary>
        /// Koli kırılımı: miktar + koli-içi → (net koli = floor(miktar / koli-içi), koli-içi).
        /// Koli-içi yoksa ya da 1 veya altındaysa hesap yok → (null, null).
        /// </summary>
        public static (decimal? NetKoliMiktar, decimal? KoliIciMiktar) KoliKirilimi(decimal miktar, decimal? koliIci)
        {
            // A case size of 1 or less gives no breakdown. 25 units at 12 per case gives 2 cases,
            // and the remaining 1 unit is not returned.
            if (koliIci is > 1m)
                return (Math.Floor(miktar / koliIci.Value), koliIci);
            return (null, null);
        }
    }
}
