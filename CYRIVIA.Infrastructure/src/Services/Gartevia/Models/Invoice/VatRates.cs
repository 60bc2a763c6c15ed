/*
 * VAT rates held as decimal constants written as whole numbers, so 18m means eighteen, not 0.18.
 */
namespace CYRIVIA.Infrastructure.Services.Gartevia.Models.Invoice;

public static class VatRates
{
    public const decimal Rate0 = 0m;
    public const decimal Rate1 = 1m;
    public const decimal Rate8 = 8m;
    public const decimal Rate10 = 10m;
    public const decimal Rate18 = 18m;
    public const decimal Rate20 = 20m;
}
