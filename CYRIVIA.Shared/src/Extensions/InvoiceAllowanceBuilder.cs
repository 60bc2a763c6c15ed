namespace CYRIVIA.Shared.Extensions;

/// <summary>
/// Fatura satırındaki indirim bilgisinden UBL AllowanceCharge (iskonto)
/// verisi üretir.
/// </summary>
public readonly record struct InvoiceLineAllowance(
    decimal Ratio,
    decimal BaseAmount,
    decimal Amount,
    string Reason);

public static class InvoiceAllowanceBuilder
{
    public const string DefaultReason = "İskonto";
    public const decimal Tolerance = 0.005m;

    /// <summary>İskonto tutarı toleransın altındaysa ya da matrah sıfır/negatifse null döner.
    /// Oran, iskonto yüzdesi verilmişse o yüzdeden; yoksa tutar/(miktar x fiyat)
    /// olarak hesaplanır.</summary>
    public static InvoiceLineAllowance? ForLine(decimal quantity, decimal unitPrice, decimal discountPercent, decimal discountAmount, string reason = DefaultReason)
    {
        // Any amount under 0.005 would round to 0.00 at two decimals, so no allowance is produced
        // for it.
        if (Math.Abs(discountAmount) < Tolerance) return null;
        var baseAmount = Math.Round(quantity * unitPrice, 2, MidpointRounding.AwayFromZero);
        if (baseAmount <= 0) return null;
        var amount = Math.Round(discountAmount, 2, MidpointRounding.AwayFromZero);
        // A given percent wins over the derived ratio. For example, 10 x 12.50 gives a base of
        // 125.00, and a discount of 12.50 with no percent gives a ratio of 0.1.
        var ratio = discountPercent > 0
            ? discountPercent / 100m
            : amount / baseAmount;
        return new InvoiceLineAllowance(Math.Round(ratio, 6, MidpointRounding.AwayFromZero), baseAmount, amount, reason);
    }
}
