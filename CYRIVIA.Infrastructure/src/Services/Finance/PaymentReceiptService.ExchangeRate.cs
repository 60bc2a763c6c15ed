using System.Text.Json;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Application.Common;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>Tahsilat Makbuzu Servisi — Tahsilat makbüzü oluşturma, onaylama, iptal ve cari hesaba işleme.</summary>
public partial class PaymentReceiptService : IPaymentReceiptService
{
    // ══════════════════════════════════════════════════════════════════════════════════
    // DÖVİZ KURU
    // ══════════════════════════════════════════════════════════════════════════════════
    // Kullanıcı geçerli bir kur belirtirse o kabul edilir; aksi halde makbuz tarihine kadar
    // ExchangeRates tablosunda kayıtlı en son geçerli kur kullanılır.
    private static async Task<(decimal effectiveRate, string? rateValidationError)> ResolveExchangeRateAsync(
        CyriviaDbContext context, int currencyId, DateTime receiptDate, decimal requested, CancellationToken ct)
    {
        // Reads only the code and default flag, untracked. A missing currency id is not an error
        // here; it falls through to a rate of one like the home currency.
        var currency = await context.Currencies.AsNoTracking()
            .Where(c => c.Id == currencyId)
            .Select(c => new { c.CurrencyCode, c.IsDefault })
            .FirstOrDefaultAsync(ct);

        // Para birimi bulunamazsa veya varsayılan (yerel) para birimiyse kur 1 kabul edilir.
        if (currency is null || currency.IsDefault)
            return (1m, null);

        // Kullanıcı geçerli bir kur belirttiyse önceliklendir.
        if (requested > 0 && requested != 1m)
            return (Math.Round(requested, 6), null);

        // Makbuz tarihine kadar kayıtlı en son geçerli kur.
        var fallback = await context.ExchangeRates.AsNoTracking()
            .Where(r => r.CurrencyId == currencyId && r.RateDate <= receiptDate.Date && r.Rate > 0 && r.Rate != 1m)
            .OrderByDescending(r => r.RateDate)
            .Select(r => (decimal?)r.Rate)
            .FirstOrDefaultAsync(ct);

        // The query already filters out zero, negative and 1 rates, so any value here is usable. A
        // null means no row on or before the receipt's calendar day, since the time part of
        // receiptDate is dropped. When several rows share the latest date, which one wins is not
        // fixed by the ordering. Rates are rounded to six decimals, e.g. 34.1234567 becomes
        // 34.123457.
        if (fallback is > 0)
            return (Math.Round(fallback.Value, 6), null);

        // No usable rate: return an explicit validation issue so the operator must
        // enter a rate or trigger an exchange-rate fetch.
        return (0m, $"{currency.CurrencyCode} makbuzunda döviz kuru zorunludur. Makbuz ekranından 'Kur Getir' ile TCMB kurunu çekin veya kuru elle girin.");
    }
}
