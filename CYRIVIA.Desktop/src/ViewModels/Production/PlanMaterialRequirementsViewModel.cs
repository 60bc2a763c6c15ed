/*
 * Works out the multi-level material need of production plan items and compares it with available
 * stock. LoadDataAsync refreshes the list of open plans and takes the items of the selected plan,
 * or of every open plan when none is selected. It explodes each item's BOM through IMRPService,
 * adds up the gross requirement per material, and matches the result against available lot
 * quantities, in total and in main warehouses. The full result is kept in _allRows, and
 * ApplyFilter copies it, or only its shortages, into the bound Rows, so toggling OnlyShortages
 * refilters without querying again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Plan malzeme ihtiyacı: seçili planın (plan seçilmezse açık planların) kalemleri reçeteleriyle
/// çok seviyeli açılır (MRP servisi), malzeme başına toplanır ve toplam / ana depo stoğuyla
/// karşılaştırılır.
/// </summary>
public partial class PlanMaterialRequirementsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IMRPService _mrpService;

    public override string RequiredPermissionCode => "PROD.PLANS.VIEW";

    [ObservableProperty] private ObservableCollection<ProductionPlan> _plans = new();
    [ObservableProperty] private int? _selectedPlanId;
    [ObservableProperty] private ObservableCollection<PlanIhtiyacRow> _rows = new();
    [ObservableProperty] private bool _onlyShortages;
    [ObservableProperty] private int _shortageCount;
    [ObservableProperty] private string? _statusMessage;

    /// <summary>
    /// Unfiltered result of the last load, and the only source ApplyFilter reads.
    /// </summary>
    private List<PlanIhtiyacRow> _allRows = new();

    public PlanMaterialRequirementsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IMRPService mrpService)
        : base("Plan Malzeme İhtiyacı", "Plan kalemlerinin çok seviyeli malzeme ihtiyacı ve stok yeterliliği", "ClipboardList")
    {
        _contextFactory = contextFactory;
        _mrpService = mrpService;
    }

    public async Task InitializeForPlanAsync(int planId)
    {
        // Setting the id before loading restricts the calculation to this plan.
        SelectedPlanId = planId;
        await LoadDataAsync();
    }

    partial void OnOnlyShortagesChanged(bool value) => ApplyFilter();

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Kept in a local and restored after Plans is replaced, so the query and the selection
            // shown afterwards use the value from before the reload, whatever the plan list
            // binding does in between.
            var planId = SelectedPlanId;
            Plans = new ObservableCollection<ProductionPlan>(await ctx.ProductionPlans.AsNoTracking()
                .Where(p => !p.IsDeleted && p.Status != ProductionPlanStatus.Completed && p.Status != ProductionPlanStatus.Cancelled)
                .OrderByDescending(p => p.PlanStartDate).ToListAsync());
            SelectedPlanId = planId;
            var planIds = Plans.Select(p => p.Id).ToList();

            // With no plan selected, items of all non-completed, non-cancelled plans are used; a
            // selected id is used even for a completed plan, since this filter does not check plan
            // status.
            var details = await ctx.ProductionPlanDetails.AsNoTracking()
                .Where(d => !d.IsDeleted && d.IsActive && (planId == null ? planIds.Contains(d.ProductionPlanId) : d.ProductionPlanId == planId))
                .Select(d => new { d.ProductId, d.BOMId, d.PlannedQuantity })
                .ToListAsync();

            var needs = new Dictionary<int, MaterialRequirement>();
            // Items with no positive quantity are skipped. An item's own BOM wins over the
            // product's active BOM, and items with neither, or with a failed MRP result, are
            // skipped without a message.
            foreach (var d in details.Where(d => d.PlannedQuantity > 0))
            {
                var bomId = d.BOMId ?? (await _mrpService.GetActiveBOMIdAsync(d.ProductId)).Data;
                if (bomId == null) continue;
                var result = await _mrpService.CalculateMaterialRequirementsAsync(bomId.Value, d.PlannedQuantity);
                if (!result.IsSuccess || result.Data == null) continue;
                foreach (var m in result.Data)
                {
                    // The first requirement object for a material is kept and later ones add into
                    // its GrossRequirement without unit conversion, so the first one's name and
                    // unit stand for the total. For example, 10 and then 4 give 14.
                    if (needs.TryGetValue(m.MaterialId, out var sum)) sum.GrossRequirement += m.GrossRequirement;
                    else needs[m.MaterialId] = m;
                }
            }

            var ids = needs.Keys.ToList();
            // Only lots with positive available quantity for the required materials are read. Per
            // product they give the total, the main-warehouse part and the number of distinct
            // units.
            var stocks = (await ctx.InventoryLots.AsNoTracking()
                .Where(l => ids.Contains(l.ProductId) && !l.IsDeleted && l.AvailableQuantity > 0)
                .Select(l => new { l.ProductId, l.UnitId, l.AvailableQuantity, l.Warehouse.IsMainWarehouse })
                .ToListAsync())
                .GroupBy(l => l.ProductId)
                .ToDictionary(g => g.Key, g => new { Total = g.Sum(l => l.AvailableQuantity), Main = g.Where(l => l.IsMainWarehouse).Sum(l => l.AvailableQuantity), Units = g.Select(l => l.UnitId).Distinct().Count() });

            _allRows = needs.Values.OrderBy(m => m.MaterialCode).Select(m =>
            {
                stocks.TryGetValue(m.MaterialId, out var s);
                var total = s?.Total ?? 0m;
                // The shortage is the requirement minus total stock, floored at zero, and
                // main-warehouse stock does not enter it. For example, a need of 14 with 9 in
                // stock leaves 5 missing; with 20 in stock it is 0 and the row is marked
                // sufficient.
                var eksik = Math.Max(0m, m.GrossRequirement - total);
                return new PlanIhtiyacRow(m.MaterialCode, m.MaterialName, m.MaterialType, m.IsPurchased, m.GrossRequirement,
                    m.UnitCode, total, s?.Main ?? 0m, eksik, eksik == 0m, (s?.Units ?? 1) > 1);
            }).ToList();
            // Counted over all rows, so the number stays the same while the shortage filter is
            // toggled.
            ShortageCount = _allRows.Count(r => !r.Yeterli);
            ApplyFilter();
            StatusMessage = $"{details.Count} plan kalemi, {_allRows.Count} malzeme, {ShortageCount} eksik.";
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Malzeme ihtiyacı hesaplanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Always builds a new collection from _allRows and never edits the list itself.
    /// </summary>
    private void ApplyFilter()
        => Rows = new ObservableCollection<PlanIhtiyacRow>(OnlyShortages ? _allRows.Where(r => !r.Yeterli) : _allRows);
}
