using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.Helpers;

/// <summary>
/// Carinin gecerli odeme sartini <see cref="PaymentTermResolution"/> ile cozer ve
/// pencerenin odeme sarti listesindeki ayni Id'li kaydi dondurur.
/// Cozum basarisiz olursa (null, false) doner.
/// </summary>
public static class PaymentTermAutoFill
{
    /// <summary>
    /// Resolvable is false only when resolution threw; a customer with no term gives (null, true).
    /// </summary>
    public static async Task<(PaymentTerm? Resolved, bool Resolvable)> ResolveAsync(
        IDbContextFactory<CyriviaDbContext> factory, int customerId,
        IEnumerable<PaymentTerm> lookup)
    {
        try
        {
            await using var context = await factory.CreateDbContextAsync();
            var resolved = await PaymentTermResolution.ResolveAsync(context, customerId, null);
            // The lookup's own instance is returned so a bound selection matches by reference; a
            // term absent from the lookup also yields null.
            return (resolved is null ? null
                : lookup.FirstOrDefault(p => p.Id == resolved.Id), true);
        }
        catch
        {
            return (null, false); // hata pencerenin acilisini engellemez
        }
    }
}
