/*
 * Reads, in one read-only query, the units-per-case and package definition id of the sales order
 * lines that dispatch items reference, keyed by line id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Sevk Notu (Delivery Note) Oluşturma Sayfası ViewModel'i
/// </summary>
public partial class CreateDeliveryNoteViewModel : PageViewModel, INavigationGuard, IKalemIzgarasiSahibi
{
    private static async Task<System.Collections.Generic.Dictionary<int, (int? BirimKoliIci, int? KoliTanimId)>> KoliTanimSozluguAsync(
            CyriviaDbContext context, IEnumerable<DispatchListItem> kalemler)
        {
            // Ids of zero or below are dropped and repeats are merged, so ids 5, 5, 0 and 7 give 5
            // and 7.
            var satirIdler = kalemler.Where(i => i.SalesOrderDetailId > 0).Select(i => i.SalesOrderDetailId).Distinct().ToList();
            // With no usable ids, the query is skipped and an empty dictionary is returned.
            if (satirIdler.Count == 0) return new();
            // AsNoTracking keeps the rows out of the context's change tracker.
            var liste = await context.Set<SalesOrderDetail>().AsNoTracking()
                .Where(d => satirIdler.Contains(d.Id))
                .Select(d => new { d.Id, d.UnitsPerCase, d.PackageDefinitionId })
                .ToListAsync();
            // An id with no matching order line has no entry, and either tuple value may be null.
            return liste.ToDictionary(x => x.Id, x => (x.UnitsPerCase, x.PackageDefinitionId));
        }
}
