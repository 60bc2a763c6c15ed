/*
 * Prepares the completion dialog for the selected production order. It checks that the order is in
 * progress, re-reads it through a fresh DbContext, and fills the three warehouse lists:
 * intermediate targets, raw-material sources and finished-goods handoff. It also reads the
 * auto-handoff setting, the locations and the order's unit, and builds one component row per BOM
 * detail scaled to the completion quantity. Defaults are then chosen, stock figures are refreshed,
 * and only then is the dialog opened. Any early return or exception leaves the dialog closed.
 */
using System.Linq.Expressions;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.MDM;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Production;

using Warehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;

public partial class ProductionOrdersViewModel : PageViewModel
{
    public async Task OpenCompletionDialogAsync()
    {
        // With no selection the method returns silently, without setting an error.
        if (SelectedItem == null)
            return;

        if (SelectedItem.Status != ProductionStatus.InProgress)
        {
            SetError("Sadece devam eden emirler tamamlanabilir!");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            // A new context per call is disposed when the method exits, including on every early
            // return.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // The order is read from the database by id instead of trusting SelectedItem's fields;
            // Product is included only for the dialog title.
            var order = await context.ProductionOrders
                .AsNoTracking()
                .Include(o => o.Product)
                .FirstOrDefaultAsync(o => o.Id == SelectedItem!.Id);

            if (order == null)
            {
                SetError("Üretim emri bulunamadı.");
                return;
            }

            var intermediateWarehouses = await context.Warehouses
                .Where(WarehouseFilters.ActiveProductionIntermediate())
                .OrderByDescending(w => w.IsVirtual)
                .ThenBy(w => w.WarehouseCode)
                .ToListAsync();

            // This guard is what lets the later default selection index intermediateWarehouses[0]
            // without checking.
            if (intermediateWarehouses.Count == 0)
            {
                SetError("Tanımlı üretim ara deposu yok. Önce Depolar'dan sanal/üretim ara deposu (örn. URT-ARA) oluşturun.");
                return;
            }

            // Main warehouses sort first, which the source-warehouse fallback further down relies
            // on.
            var warehouses = await context.Warehouses
                .Where(w => w.IsActive)
                .OrderByDescending(w => w.IsMainWarehouse)
                .ThenBy(w => w.WarehouseCode)
                .ToListAsync();

            CompletionWarehouses = new ObservableCollection<Warehouse>(intermediateWarehouses);
            CompletionSourceWarehouses = new ObservableCollection<Warehouse>(warehouses);
            CompletionHandoffWarehouses = new ObservableCollection<Warehouse>(
                warehouses.Where(w => WarehouseFilters.IsFinishedGoods(w)));
            // The handoff default is a main finished-goods warehouse if one exists, otherwise the
            // first one, and null when the list is empty.
            SelectedCompletionHandoffWarehouseId = CompletionHandoffWarehouses
                .OrderByDescending(w => w.IsMainWarehouse)
                .FirstOrDefault()?.Id;

            var autoHandoffSetting = await context.SystemSettings
                .AsNoTracking()
                .Where(s => s.SettingKey == "Production.AutoHandoffOnCompletion")
                .Select(s => s.SettingValue)
                .FirstOrDefaultAsync();

            // A missing setting gives null and so false; only "true", in any letter case, turns
            // handoff on.
            CompletionCreateHandoff = string.Equals(
                autoHandoffSetting, "true", StringComparison.OrdinalIgnoreCase);

            var ambarLocations = await context.WarehouseLocations
                .AsNoTracking()
                .Where(l => l.IsActive)
                .OrderBy(l => l.LocationCode)
                .ToListAsync();
            CompletionLocationsAll = new ObservableCollection<WarehouseLocation>(ambarLocations);

            var unit = await context.Units.AsNoTracking()
                .FirstOrDefaultAsync(u => u.Id == order.UnitId);
            CompletionUnitText = unit?.UnitCode ?? string.Empty;

            // A recorded actual quantity takes precedence over the planned quantity as the
            // starting value.
            CompletionQuantity = order.ActualQuantity ?? order.PlannedQuantity;
            CompletionScrapQuantity = 0;
            _completionOrderId = order.Id;
            CompletionTitle = $"{order.Product?.ProductName} · {CompletionQuantity:N0} {CompletionUnitText}";
            CompletionInfo =
                "Reçetedeki hammaddeler 'Hammadde Kaynak Deposu'ndan (FEFO, onaylı stok) DÜŞÜLÜR. " +
                "Üretilen ürün seçtiğiniz üretim ara deposuna girer (Mamul deposuna yazılmaz). " +
                "Kalite onayı sonrası paketlemeye hazır olur.";

            // Immediate approval is reset on every opening so a previous dialog's choice does not
            // carry over.
            CompletionApproveNow = false;

            var components = new ObservableCollection<CompletionComponentRow>();

            // Orders without a BOM (id 0 or less) get no component rows.
            if (order.BOMId > 0)
            {
                var bom = await context.BillOfMaterials
                    .AsNoTracking()
                    .Include(b => b.Details)
                        .ThenInclude(d => d.Alternatives)
                    .FirstOrDefaultAsync(b => b.Id == order.BOMId);

                if (bom?.Details != null && bom.Details.Any())
                {
                    // Example: BatchSize 50 and quantity 200 give scale 4; a BatchSize of 0 or
                    // less uses scale 1, so detail quantities apply unscaled.
                    var scale = bom.BatchSize > 0 ? CompletionQuantity / bom.BatchSize : 1m;
                    var ordered = bom.Details.OrderBy(d => d.ItemSequence).ToList();
                    // All units are loaded once so each row's unit code is looked up in memory.
                    var unitNames = await context.Units.AsNoTracking().ToListAsync();
                    var candidateMap = await AlternativeGroupResolver.AdaylarAsync(
                        context, ordered, scale);

                    foreach (var d in ordered)
                    {
                        // Example: Quantity 2.5, scale 4, ScrapPercentage 10 gives 2.5 × 4 × 1.1 =
                        // 11; rows needing zero or less are skipped.
                        var required = d.Quantity * scale * (1 + d.ScrapPercentage / 100m);
                        if (required <= 0) continue;

                        var unitCode = unitNames.FirstOrDefault(u => u.Id == d.UnitId)?.UnitCode
                                      ?? d.UnitId.ToString();

                        // Details missing from the candidate map get an empty list; non-primary
                        // candidates carry a suffix in their label.
                        var candidates = candidateMap.TryGetValue(d.Id, out var aday)
                            ? aday.Select(a => new ComponentCandidate(
                                a.ProductId,
                                $"{a.ProductCode} - {a.ProductName}{(a.IsPrimary ? string.Empty : "  (yerine)")}",
                                a.IsPrimary,
                                a.OverrideQuantity)).ToList()
                            : new List<ComponentCandidate>();

                        // OriginalRequired and RequiredQuantity start equal.
                        var row = new CompletionComponentRow(this)
                        {
                            BOMDetailId = d.Id,
                            PrimaryProductId = d.ComponentProductId,
                            UnitId = d.UnitId,
                            UnitCode = unitCode,
                            OriginalRequired = required,
                            RequiredQuantity = required,
                            Candidates = new ObservableCollection<ComponentCandidate>(candidates),
                        };

                        // The primary candidate is preselected, else the first one, or null when
                        // there are no candidates.
                        row.SetSelectedSilent(candidates.FirstOrDefault(c => c.IsPrimary)
                                              ?? candidates.FirstOrDefault());
                        components.Add(row);
                    }
                }
            }

            CompletionComponents = components;
            HasCompletionComponents = components.Count > 0;

            // Falls back to the first active warehouse when none is main; null if none is active.
            SelectedCompletionSourceWarehouseId = warehouses.FirstOrDefault(w => w.IsMainWarehouse)?.Id
                                          ?? warehouses.FirstOrDefault()?.Id;

            SelectedCompletionWarehouseId = (intermediateWarehouses.FirstOrDefault(w => w.IsVirtual)
                                               ?? intermediateWarehouses[0]).Id;

            // Runs after the warehouse ids are set, since it works from the current selections.
            await RefreshCompletionStocksAsync();

            // The dialog opens only after every step above has succeeded.
            IsCompletionDialogOpen = true;
        }
        catch (Exception ex)
        {
            SetError($"Tamamlama hazırlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
