/*
 * Plain mutable row pairing a unit code string with three decimal quantity values.
 */
namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    public class BirimMiktarSatiri
    {
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string BirimKodu { get; set; } = string.Empty;
        public decimal Giris { get; set; }
        public decimal Cikis { get; set; }
        public decimal Diger { get; set; }
    }
}
