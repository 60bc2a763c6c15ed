using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class EditSalesOrderViewModel : PageViewModel, IKalemIzgarasiSahibi
    {
        /// <summary>
        /// Bir sipariş satırının düzenleme öncesi değerleri (miktar, fiyat, iskonto, KDV ve tutarlar).
        /// </summary>
        public record OriginalLineValues(
            decimal? CaseQuantity,
            int? UnitsPerCase,
            decimal ExtraQuantity,
            decimal OrderedQuantity,
            decimal UnitPrice,
            decimal DiscountPercentage,
            decimal TaxRate,
            decimal LineTotal,
            decimal LineTotalWithTax);
    }
}
