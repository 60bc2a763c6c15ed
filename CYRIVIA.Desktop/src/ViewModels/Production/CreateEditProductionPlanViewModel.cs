/*
 * Backs the page that creates or edits a production plan together with its detail lines.
 * InitializeAsync loads the lookups, then either reads an untracked plan with its active,
 * undeleted details or builds a fresh weekly draft. The user edits EditingPlan and the in-memory
 * Details collection, using AddDetail and RemoveDetail. SaveAsync copies both onto tracked
 * entities in one transaction: it upserts the header, soft-deletes removed lines, inserts or
 * updates the rest, then recomputes the plan totals. Lines already linked to a production or
 * packaging order are never changed or deleted at any step.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Üretim planı oluştur/düzenle: başlık (ad, tip, tarih aralığı, not) ve kalemler (ürün, reçete,
/// miktar, tarih, hat, öncelik). Emir üretilmiş kalem değiştirilmez ve silinmez.
/// </summary>
public partial class CreateEditProductionPlanViewModel : PageViewModel
{
    /// <summary>
    /// Each initialization or save opens its own context, so the entities shown in the form are
    /// detached copies.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider? _serviceProvider;

    public override string RequiredPermissionCode => "PROD.PLANS.MANAGE";

    [ObservableProperty] private bool _isEditMode;
    /// <summary>
    /// Detached working copy bound to the header fields; SaveAsync copies its values onto a tracked
    /// plan and does not attach it.
    /// </summary>
    [ObservableProperty] private ProductionPlan _editingPlan = new() { PlanNumber = string.Empty };
    /// <summary>
    /// In-memory lines. Removing a line here takes effect only when SaveAsync soft-deletes the
    /// matching stored row.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ProductionPlanDetail> _details = new();
    /// <summary>
    /// The line that RemoveDetail acts on; AddDetail selects each new line.
    /// </summary>
    [ObservableProperty] private ProductionPlanDetail? _selectedDetail;
    [ObservableProperty] private ObservableCollection<Product> _products = new();
    [ObservableProperty] private ObservableCollection<BillOfMaterials> _boms = new();
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private ObservableCollection<ProductionLine> _productionLines = new();

    /// <summary>
    /// Display items for ProductionPlanType from EnumHelper, used by the plan type picker.
    /// </summary>
    public List<EnumDisplayItem<ProductionPlanType>> TypeOptions => EnumHelper.GetDisplayItems<ProductionPlanType>();

    public CreateEditProductionPlanViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider? serviceProvider = null)
        : base("Yeni Üretim Planı", "Üretim planı ve kalemleri", "CalendarEdit")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// An id of zero or less starts a new plan; a positive id loads an existing plan for editing.
    /// </summary>
    public async Task InitializeAsync(int id = 0)
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            Products = new ObservableCollection<Product>(await ctx.Products.AsNoTracking().Where(p => p.IsActive).OrderBy(p => p.ProductName).ToListAsync());
            Boms = new ObservableCollection<BillOfMaterials>(await ctx.BillOfMaterials.AsNoTracking().Where(b => b.IsActive && !b.IsDeleted).OrderBy(b => b.BOMCode).ToListAsync());
            Units = new ObservableCollection<Unit>(await ctx.Units.AsNoTracking().Where(u => u.IsActive).OrderBy(u => u.UnitCode).ToListAsync());
            ProductionLines = new ObservableCollection<ProductionLine>(await ctx.ProductionLines.AsNoTracking().Where(l => l.IsActive && l.DeletedAt == null).OrderBy(l => l.LineCode).ToListAsync());
            if (id > 0)
            {
                // Details are included so the lines come from the same query as the header.
                var plan = await ctx.ProductionPlans.AsNoTracking().Include(p => p.Details).FirstOrDefaultAsync(p => p.Id == id);
                if (plan == null) { SetError($"Plan bulunamadı (Id {id})."); return; }
                EditingPlan = plan;
                // Only active, undeleted lines are shown, ordered by LineNumber.
                Details = new ObservableCollection<ProductionPlanDetail>(plan.Details.Where(d => !d.IsDeleted && d.IsActive).OrderBy(d => d.LineNumber));
                IsEditMode = true;
                PageTitle = $"Plan {plan.PlanNumber}";
            }
            else
            {
                var now = DateTime.Now;
                // A new plan gets a time-stamped number, for example the suffix 140509 for a
                // creation at 14:05:09. It also gets a weekly type, draft status, and a seven-day
                // span from today to today plus six days.
                EditingPlan = new ProductionPlan
                {
                    PlanNumber = $"PLN-{now:yyyyMMdd}-{now:HHmmss}",
                    Type = ProductionPlanType.Weekly,
                    Status = ProductionPlanStatus.Draft,
                    PlanStartDate = DateTime.Today,
                    PlanEndDate = DateTime.Today.AddDays(6)
                };
                Details = new();
                IsEditMode = false;
                PageTitle = "Yeni Üretim Planı";
            }
        }
        catch (Exception ex)
        {
            SetError($"Sayfa hazırlanırken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddDetail()
    {
        var d = new ProductionPlanDetail
        {
            LineNumber = Details.Count == 0 ? 1 : Details.Max(x => x.LineNumber) + 1,
            PlannedStartDate = EditingPlan.PlanStartDate,
            PlannedEndDate = EditingPlan.PlanStartDate,
            IsActive = true
        };
        Details.Add(d);
        SelectedDetail = d;
    }

    [RelayCommand]
    private void RemoveDetail()
    {
        if (SelectedDetail == null) return;
        // Lines linked to a production or packaging order are refused here, and SaveAsync protects
        // them again.
        if (SelectedDetail.ProductionOrderId != null || SelectedDetail.PackagingOrderId != null) { SetError("Emri üretilmiş kalem silinemez."); return; }
        // Only the in-memory list changes; the stored row stays until the next save soft-deletes
        // it.
        Details.Remove(SelectedDetail);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var p = EditingPlan;
        if (string.IsNullOrWhiteSpace(p.PlanNumber)) { SetError("Plan numarası zorunludur."); return; }
        if (p.PlanEndDate < p.PlanStartDate) { SetError("Bitiş tarihi başlangıçtan önce olamaz."); return; }
        // The first line missing a product, a unit or a positive quantity is reported by its line
        // number, and nothing is saved.
        var bad = Details.FirstOrDefault(d => d.ProductId <= 0 || d.UnitId <= 0 || d.PlannedQuantity <= 0);
        if (bad != null) { SetError($"Kalem {bad.LineNumber}: ürün, birim ve pozitif miktar zorunludur."); return; }
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Every write below shares this transaction. An exception skips the commit, and
            // disposing the uncommitted transaction rolls the changes back.
            await using var tx = await ctx.Database.BeginTransactionAsync();
            ProductionPlan plan;
            // Id 0 means the plan was never saved, so a new entity is created; otherwise the
            // tracked row is loaded, and FirstAsync throws if it has disappeared.
            if (p.Id == 0)
            {
                plan = new ProductionPlan { PlanNumber = p.PlanNumber, Status = ProductionPlanStatus.Draft, PlannedAt = DateTime.Now };
                ctx.ProductionPlans.Add(plan);
            }
            else
            {
                plan = await ctx.ProductionPlans.FirstAsync(x => x.Id == p.Id);
                plan.ModifiedDate = DateTime.Now;
            }
            plan.Name = p.Name;
            plan.Description = p.Description;
            plan.Type = p.Type;
            plan.PlanStartDate = p.PlanStartDate;
            plan.PlanEndDate = p.PlanEndDate;
            // Year and Month come from the start date, so a plan that crosses a month boundary is
            // filed under the month it starts in.
            plan.Year = p.PlanStartDate.Year;
            plan.Month = p.PlanStartDate.Month;
            plan.Notes = p.Notes;
            // This first save assigns plan.Id for a new plan, and the detail rows below need that
            // Id as their ProductionPlanId.
            await ctx.SaveChangesAsync();

            // Stored undeleted lines, loaded with tracking so the changes below are persisted.
            var dbDetails = await ctx.ProductionPlanDetails.Where(d => d.ProductionPlanId == plan.Id && !d.IsDeleted).ToListAsync();
            // A stored line absent from Details is soft-deleted only if no production or packaging
            // order is linked to it.
            foreach (var gone in dbDetails.Where(d => Details.All(x => x.Id != d.Id) && d.ProductionOrderId == null && d.PackagingOrderId == null))
                gone.IsDeleted = true;
            foreach (var row in Details)
            {
                // A line with Id 0, or one whose Id is not among the stored rows, is inserted as a
                // new row.
                var d = row.Id == 0 ? null : dbDetails.FirstOrDefault(x => x.Id == row.Id);
                // A stored line linked to an order is left exactly as it is, even if the form
                // changed it.
                if (d != null && (d.ProductionOrderId != null || d.PackagingOrderId != null)) continue;
                if (d == null) { d = new ProductionPlanDetail { ProductionPlanId = plan.Id, IsActive = true }; ctx.ProductionPlanDetails.Add(d); }
                d.LineNumber = row.LineNumber;
                d.ProductId = row.ProductId;
                d.BOMId = row.BOMId;
                d.DemandQuantity = row.DemandQuantity;
                d.PlannedQuantity = row.PlannedQuantity;
                d.UnitId = row.UnitId;
                d.PlannedStartDate = row.PlannedStartDate;
                // An end date earlier than the start is raised to the start; for example, start
                // the 10th and end the 8th saves the end as the 10th.
                d.PlannedEndDate = row.PlannedEndDate < row.PlannedStartDate ? row.PlannedStartDate : row.PlannedEndDate;
                d.ProductionLineId = row.ProductionLineId;
                d.Priority = row.Priority;
                d.LineKind = row.LineKind;
                d.Notes = row.Notes;
            }
            // Inserts and soft-deletes are saved first, so the totals below count the final set of
            // lines.
            await ctx.SaveChangesAsync();
            // Totals are read back from the database, so they include protected lines that the
            // loop skipped.
            plan.TotalItems = await ctx.ProductionPlanDetails.CountAsync(d => d.ProductionPlanId == plan.Id && !d.IsDeleted);
            plan.TotalPlannedQuantity = await ctx.ProductionPlanDetails.Where(d => d.ProductionPlanId == plan.Id && !d.IsDeleted).SumAsync(d => d.PlannedQuantity);
            await ctx.SaveChangesAsync();
            // The header, the lines and the totals become visible together only at this commit.
            await tx.CommitAsync();
            SetSuccess(p.Id == 0 ? "Plan oluşturuldu." : "Plan güncellendi.");
            NavigateBack();
        }
        catch (Exception ex)
        {
            // Any failure, including a plan that no longer exists, ends here without a commit, so
            // nothing from this save is kept.
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel() => NavigateBack();

    private void NavigateBack()
        => (_serviceProvider?.GetService(typeof(MainViewModel)) as MainViewModel)?.GoBackToOrNavigate(typeof(ProductionPlanViewModel));
}
