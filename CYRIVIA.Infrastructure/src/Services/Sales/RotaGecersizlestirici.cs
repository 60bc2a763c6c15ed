using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Durak kumesi rota optimizasyon anahtari sevkiyat listesi bazindadir: ayni
/// listede ayni adres bir kez hesaplanir. Durak adresi degisince baska
/// listelerdeki ayni sirketin rotasi yanlis kalabilir — adres degisen listelerde
/// rota silinip yeniden optimizason-hazir durumuna alinir.
/// </summary>
public static class RotaGecersizlestirici
{
    /// <summary>Kalemin RouteOptimizer durak anahtari (null ShippingAddressId: SO adresi).</summary>
    public static int DurakAnahtari(DispatchListItem kalem)
    {
        // A stop with no address is keyed by the negative customer id, so it never collides with a
        // positive address id.
        var adres = kalem.ShippingAddressId ?? kalem.SalesOrder?.ShippingAddressId ?? 0;
        return adres > 0 ? adres : -kalem.CustomerId;
    }

    /// <summary>Listenin hesaplanmis rotasini siler (optimizasyon yeniden kosulmali).</summary>
    public static void Sifirla(DispatchList liste)
    {
        liste.RouteEncodedPolyline = null;
        liste.RouteDistanceKm = null;
        liste.RouteDurationMinutes = null;
        liste.RouteComputedAt = null;
        liste.RouteStopCount = null;
        liste.RouteSource = null;
    }

    /// <summary>
    /// Verilen adres(ler)den durak olusturan aktif kalemler iceren, hesaplanmis
    /// (hic olmazsa bir kez optimize edilmis) ve henuz yola cikmamis listelerin
    /// rotasini siler. Donus: gecersizlestirilen liste sayisi.
    /// </summary>
    public static async Task<int> AdresIcinGecersizKilAsync(
        CyriviaDbContext context,
        IReadOnlyCollection<int> adresIdler,
        CancellationToken ct = default)
    {
        if (adresIdler.Count == 0)
            return 0;

        // Non-positive ids are dropped, so customer-keyed stops are never matched here.
        var hedefler = adresIdler.Where(id => id > 0).Distinct().ToList();
        if (hedefler.Count == 0)
            return 0;

        // Only the ids of lists with a matching stop are read first, so that just those lists are
        // loaded with their items below.
        var adayListeIdler = await context.DispatchListItems
            .Where(i => !i.IsDeleted &&
                        (i.ShippingAddressId != null && hedefler.Contains(i.ShippingAddressId.Value) ||
                         i.ShippingAddressId == null &&
                         i.SalesOrder != null && hedefler.Contains(i.SalesOrder.ShippingAddressId)))
            .Select(i => i.DispatchListId)
            .Distinct()
            .ToListAsync(ct);

        if (adayListeIdler.Count == 0)
            return 0;

        // Lists never optimized, or already loaded, departed, completed or cancelled, keep their
        // route.
        var listeler = await context.DispatchLists
            .Include(d => d.Items).ThenInclude(i => i.SalesOrder)
            .Where(d => adayListeIdler.Contains(d.Id) && !d.IsDeleted &&
                        d.RouteComputedAt != null &&
                        d.Status != DispatchListStatus.Loading &&
                        d.Status != DispatchListStatus.Shipped &&
                        d.Status != DispatchListStatus.Delivered &&
                        d.Status != DispatchListStatus.Cancelled)
            .ToListAsync(ct);

        var sayac = 0;
        foreach (var liste in listeler)
        {
            // This rechecks in memory with the same key the optimizer uses, applying the item's
            // own address before the sales order's.
            var durakVar = liste.Items
                .Where(i => !i.IsDeleted)
                .Any(i => hedefler.Contains(DurakAnahtari(i)));
            if (!durakVar)
                continue;

            Sifirla(liste);
            // Changes are only tracked. The caller must call SaveChanges for them to persist.
            liste.ModifiedDate = DateTime.Now;
            sayac++;
        }

        return sayac;
    }
}
