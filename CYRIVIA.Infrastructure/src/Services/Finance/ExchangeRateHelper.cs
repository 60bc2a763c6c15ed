using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Finance;

/// <summary>Bir para biriminin belirli tarihteki kuru.</summary>
public static class ExchangeRateHelper
{
    /// <summary>
    /// TCMB servisi varsa ve kur verirse onu, yoksa ExchangeRates tablosunda o tarihe kadar kayıtlı en
    /// son geçerli kuru döner; hiçbiri yoksa 0.
    /// </summary>
    public static async Task<decimal> GetRateOnDateAsync(CyriviaDbContext ctx, ITcmbExchangeRateService? exchange,
        int currencyId, string currencyCode, DateTime date, CancellationToken ct = default)
    {
        if (exchange != null)
        {
            try
            {
                var live = await exchange.GetRateAsync(currencyCode, date, TcmbRateType.Selling, ct);
                if (live.IsSuccess && live.Data is { Rate: > 0 }) return live.Data.Rate;
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // TCMB'ye ulaşılamazsa kayıtlı kura düşülür.
            }
        }
        return await ctx.ExchangeRates.AsNoTracking()
            .Where(r => r.CurrencyId == currencyId && r.RateDate <= date.Date && r.Rate > 0)
            .OrderByDescending(r => r.RateDate)
            .Select(r => r.Rate)
            .FirstOrDefaultAsync(ct);
    }
}
