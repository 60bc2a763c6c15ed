/*
 * Plain mutable record pairing a tax rate with its base and tax amount.
 */
namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public class TaxBreakdownItem
    {
        public decimal TaxRate { get; set; }
        public decimal TaxBase { get; set; }
        public decimal TaxAmount { get; set; }
    }
}
