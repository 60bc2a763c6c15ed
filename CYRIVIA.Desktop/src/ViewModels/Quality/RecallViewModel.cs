/*
 * Traces one lot number in both directions. Backward, it finds the component lots consumed by the
 * production orders or batches that made the lot. Forward, it finds the delivery note lines that
 * shipped it, with totals for customers and quantity. TraceAsync runs all queries in one context
 * and then replaces the bound collections and summary values.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>
/// Geri çağırma / izlenebilirlik: bir lot numarası için geriye (o lotu üreten emirlerin tükettiği
/// hammadde lotları) ve ileriye (lotun sevk edildiği irsaliyeler ve müşteriler) izleme.
/// </summary>
public partial class RecallViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "QC.RECALL.VIEW";

    [ObservableProperty] private string _lotNumber = string.Empty;
    [ObservableProperty] private ObservableCollection<RecallSourceItem> _sources = new();
    [ObservableProperty] private ObservableCollection<TraceShipmentItem> _shipments = new();
    [ObservableProperty] private int _affectedCustomerCount;
    [ObservableProperty] private decimal _shippedQuantity;
    [ObservableProperty] private string? _statusMessage;

    public RecallViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Geri Çağırma / İzlenebilirlik", "Lot/parti çift yönlü izleme ve etkilenen müşteriler", "Undo")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    private async Task TraceAsync()
    {
        // Surrounding spaces are removed; the matching below is exact, so the lot must otherwise
        // equal the stored value.
        var lot = LotNumber.Trim();
        if (lot.Length == 0) { SetError("Lot numarası girin."); return; }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();

            var orderIds = await context.ProductionOrders.AsNoTracking()
                .Where(o => o.LotNumber == lot).Select(o => o.Id).ToListAsync();
            // A consumption qualifies if it belongs to one of those orders or to a batch whose
            // batch number is the lot itself; an empty order list leaves only the batch match.
            var sources = await context.ProductionConsumptions.AsNoTracking()
                .Where(c => orderIds.Contains(c.ProductionOrderId) || (c.ProductionBatch != null && c.ProductionBatch.BatchNumber == lot))
                .Select(c => new
                {
                    Code = c.ComponentProduct != null ? c.ComponentProduct.ProductCode : null,
                    Name = c.ComponentProduct != null ? c.ComponentProduct.ProductName : null,
                    c.ConsumedLotNumber, c.ConsumedQuantity, c.UnitId, c.ConsumedDate
                }).ToListAsync();
            // All units are read into an id-to-code map so each source row can show its unit code;
            // an id missing from the map gives an empty string.
            var units = await context.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.UnitCode ?? "");
            Sources = new ObservableCollection<RecallSourceItem>(sources.Select(s => new RecallSourceItem(
                s.Code ?? "", s.Name ?? "", s.ConsumedLotNumber ?? "", s.ConsumedQuantity,
                units.TryGetValue(s.UnitId, out var u) ? u : "", s.ConsumedDate)));

            // Deleted delivery lines are skipped; a missing note, customer or product yields null
            // in those columns.
            var shipments = await context.DeliveryNoteDetails.AsNoTracking()
                .Where(d => d.LotNumber == lot && !d.IsDeleted)
                .Select(d => new TraceShipmentItem(
                    d.DeliveryNote != null ? d.DeliveryNote.DeliveryNoteNumber : null,
                    d.DeliveryNote != null ? d.DeliveryNote.DeliveryDate : null,
                    d.DeliveryNote != null && d.DeliveryNote.Customer != null ? d.DeliveryNote.Customer.CompanyName : null,
                    d.Product != null ? d.Product.ProductName : null,
                    d.LotNumber, d.QuantityShipped))
                .ToListAsync();
            // Sorted in memory by delivery date; rows without a date come first.
            Shipments = new ObservableCollection<TraceShipmentItem>(shipments.OrderBy(s => s.DeliveryDate));
            // Customers are counted by distinct name, so two customers with the same name count
            // once, and rows without a customer add one more value.
            AffectedCustomerCount = shipments.Select(s => s.CustomerName).Distinct().Count();
            ShippedQuantity = shipments.Sum(s => s.Quantity);
            // Example: 3 source rows and 5 shipment lines to 2 customers give "3 kaynak lot, 5
            // sevk satırı, 2 müşteri".
            StatusMessage = $"{Sources.Count} kaynak lot, {Shipments.Count} sevk satırı, {AffectedCustomerCount} müşteri.";
        }
        catch (Exception ex)
        {
            SetError($"İzleme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
