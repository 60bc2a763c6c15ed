/*
 * Carries one opening row: a text field with an income and an expense amount.
 */
namespace CYRIVIA.Application.DTOs.Migration
{
    public class ValretorCashRegisterOpeningDto
    {
        public string KD_FIRMA_YAG { get; set; } = string.Empty;
        public decimal KD_GELIR { get; set; }
        public decimal KD_GIDER { get; set; }
    }
}
