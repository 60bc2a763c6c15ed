/*
 * Manages quality plan templates on one page: a searchable list of plans, and an inline form
 * switched on by IsEditing where a plan's header and parameter rows are edited together.
 * LoadDataAsync fills the product and category lookups once and builds the display rows. NewPlan
 * and EditPlanAsync fill the Editing* fields and Parameters, with EditingId 0 meaning a new plan.
 * SavePlanAsync checks that the code is unique, rewrites the plan and all its parameters in one
 * SaveChanges, closes the form and reloads the list. Deletion is a soft delete after confirmation.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>
/// Kalite planları: ürün ya da kategori bazlı muayene parametre şablonları (hammadde analiz
/// limitleri). Plan başlığı ve parametre satırları birlikte düzenlenir ve kaydedilir.
/// </summary>
public partial class InspectionPlansViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "QC.PLANS.VIEW";

    [ObservableProperty] private ObservableCollection<InspectionPlanRow> _plans = new();
    [ObservableProperty] private InspectionPlanRow? _selectedPlan;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private ObservableCollection<LookupOption> _products = new();
    [ObservableProperty] private ObservableCollection<LookupOption> _categories = new();

    // Düzenleme formu
    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// 0 while creating a plan; otherwise the id of the plan being edited. SavePlanAsync uses it
    /// both to choose insert or update and to exclude the plan itself from the code uniqueness
    /// check.
    /// </summary>
    [ObservableProperty] private int _editingId;
    [ObservableProperty] private string _editingPlanCode = string.Empty;
    [ObservableProperty] private string _editingName = string.Empty;
    [ObservableProperty] private InspectionOrderType _editingInspectionType = InspectionOrderType.Incoming;
    [ObservableProperty] private int? _editingProductId;
    [ObservableProperty] private int? _editingCategoryId;
    [ObservableProperty] private bool _editingIsActive = true;
    [ObservableProperty] private ObservableCollection<PlanParameterRow> _parameters = new();
    [ObservableProperty] private PlanParameterRow? _selectedParameter;

    public List<EnumDisplayItem<InspectionOrderType>> TypeOptions => EnumHelper.GetDisplayItems<InspectionOrderType>();

    public InspectionPlansViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Kalite Planları", "Ürün/kategori bazlı muayene parametre şablonları", "ClipboardText")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Lookups load only while Products is empty; the category list is needed below to name
            // category-based plans.
            if (Products.Count == 0)
            {
                Products = new ObservableCollection<LookupOption>(await context.Products.AsNoTracking().Where(p => p.IsActive)
                    .OrderBy(p => p.ProductName).Select(p => new LookupOption(p.Id, p.ProductCode + " - " + p.ProductName)).ToListAsync());
                Categories = new ObservableCollection<LookupOption>(await context.ProductCategories.AsNoTracking().Where(c => c.IsActive)
                    .OrderBy(c => c.CategoryName).Select(c => new LookupOption(c.Id, c.CategoryName ?? "")).ToListAsync());
            }
            var search = SearchText.Trim();
            var query = context.InspectionPlans.AsNoTracking().Where(p => !p.IsDeleted);
            // A blank search lists every non-deleted plan; otherwise the trimmed text matches
            // within the plan code or name.
            if (search.Length > 0) query = query.Where(p => p.PlanCode.Contains(search) || p.Name.Contains(search));
            // The projection runs in the query. A product target takes precedence over a category,
            // the counts ignore soft-deleted parameters, and TargetName carries only the product
            // name at this point.
            var rows = await query.OrderBy(p => p.PlanCode).Select(p => new InspectionPlanRow
            {
                Id = p.Id, PlanCode = p.PlanCode, Name = p.Name, IsActive = p.IsActive, InspectionType = p.InspectionType,
                ProductId = p.ProductId, CategoryId = p.CategoryId,
                TargetKind = p.ProductId != null ? "Ürün" : p.CategoryId != null ? "Kategori" : "—",
                TargetName = p.Product != null ? p.Product.ProductName ?? "—" : "—",
                ParameterCount = p.Parameters.Count(x => !x.IsDeleted),
                RequiredCount = p.Parameters.Count(x => !x.IsDeleted && x.IsRequired)
            }).ToListAsync();
            // Category names are filled in memory from the Categories lookup; a plan whose
            // category is inactive or missing shows "—".
            foreach (var r in rows.Where(r => r.CategoryId.HasValue))
                r.TargetName = Categories.FirstOrDefault(c => c.Id == r.CategoryId)?.Display ?? "—";
            Plans = new ObservableCollection<InspectionPlanRow>(rows);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Kalite planları yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewPlan()
    {
        EditingId = 0;
        EditingPlanCode = $"QP-{DateTime.Now:yyyyMMddHHmmss}";
        EditingName = string.Empty;
        EditingInspectionType = InspectionOrderType.Incoming;
        EditingProductId = null;
        EditingCategoryId = null;
        EditingIsActive = true;
        // A new form starts with one blank row; blank rows are dropped on save, so an untouched
        // row saves no parameter.
        Parameters = new ObservableCollection<PlanParameterRow> { new() { Sequence = 1 } };
        IsEditing = true;
    }

    [RelayCommand]
    private async Task EditPlanAsync()
    {
        if (SelectedPlan == null) return;
        await using var context = await _contextFactory.CreateDbContextAsync();
        // The plan is read again from the database rather than taken from the list row, because
        // the row holds no parameters.
        var plan = await context.InspectionPlans.AsNoTracking().Include(p => p.Parameters)
            .FirstOrDefaultAsync(p => p.Id == SelectedPlan.Id);
        if (plan == null) { SetError("Plan bulunamadı."); return; }
        EditingId = plan.Id;
        EditingPlanCode = plan.PlanCode;
        EditingName = plan.Name;
        EditingInspectionType = plan.InspectionType;
        EditingProductId = plan.ProductId;
        EditingCategoryId = plan.CategoryId;
        EditingIsActive = plan.IsActive;
        // Only parameters that are not soft-deleted are brought into the form, in Sequence order.
        Parameters = new ObservableCollection<PlanParameterRow>(plan.Parameters.Where(p => !p.IsDeleted).OrderBy(p => p.Sequence)
            .Select(p => new PlanParameterRow
            {
                Id = p.Id, Sequence = p.Sequence, ParameterCode = p.ParameterCode, ParameterName = p.ParameterName,
                IsRequired = p.IsRequired, TestMethod = p.TestMethod, UnitOfMeasure = p.UnitOfMeasure,
                MinValue = p.MinValue, MaxValue = p.MaxValue, TargetValue = p.TargetValue, IsCritical = p.IsCritical
            }));
        IsEditing = true;
    }

    [RelayCommand]
    private void AddParameter() => Parameters.Add(new PlanParameterRow { Sequence = Parameters.Count + 1 });

    [RelayCommand]
    private void RemoveParameter()
    {
        if (SelectedParameter != null) Parameters.Remove(SelectedParameter);
    }

    /// <summary>Plan başlığını kaydeder; parametre satırları boş olmayanlarla yeniden yazılır.</summary>
    [RelayCommand]
    private async Task SavePlanAsync()
    {
        if (string.IsNullOrWhiteSpace(EditingPlanCode) || string.IsNullOrWhiteSpace(EditingName))
        {
            SetError("Plan kodu ve adı zorunludur.");
            return;
        }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The uniqueness check ignores soft-deleted plans and the plan being edited, so a code
            // freed by deletion can be reused.
            if (await context.InspectionPlans.AnyAsync(p => p.PlanCode == EditingPlanCode && p.Id != EditingId && !p.IsDeleted))
            {
                SetError("Bu plan kodu zaten kullanılıyor.");
                return;
            }
            InspectionPlan plan;
            if (EditingId == 0)
            {
                plan = new InspectionPlan { PlanCode = EditingPlanCode, Name = EditingName, CreatedDate = DateTime.UtcNow };
                context.InspectionPlans.Add(plan);
            }
            else
            {
                // Tracked load with parameters: RemoveRange deletes every existing parameter row,
                // and the rows added below are inserted instead, all in the single
                // SaveChangesAsync.
                plan = await context.InspectionPlans.Include(p => p.Parameters).FirstAsync(p => p.Id == EditingId);
                context.RemoveRange(plan.Parameters);
                plan.ModifiedDate = DateTime.UtcNow;
            }
            plan.PlanCode = EditingPlanCode.Trim();
            plan.Name = EditingName.Trim();
            plan.InspectionType = EditingInspectionType;
            plan.ProductId = EditingProductId;
            // A product target wins: choosing a product clears any category, matching how the list
            // labels the target.
            plan.CategoryId = EditingProductId.HasValue ? null : EditingCategoryId;
            plan.IsActive = EditingIsActive;
            var seq = 1;
            // Blank rows are skipped and the rest are renumbered from 1 in list order: rows
            // numbered 1, 3 and 4 are saved as 1, 2 and 3.
            foreach (var row in Parameters.Where(r => !r.IsEmpty))
                plan.Parameters.Add(row.ToEntity(seq++));
            await context.SaveChangesAsync();
            IsEditing = false;
            SetSuccess("Kalite planı kaydedildi.");
            // The reload happens only after a successful save; on a duplicate code or a missing
            // field the form stays open.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelEdit() => IsEditing = false;

    [RelayCommand]
    private async Task DeletePlanAsync()
    {
        if (SelectedPlan == null) return;
        // Any answer other than Yes leaves the plan untouched.
        if (System.Windows.MessageBox.Show($"'{SelectedPlan.Name}' planı silinsin mi?", "Silme Onayı",
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Soft delete: the plan is hidden from lists and deactivated, and its parameter rows
            // are left as they are. A plan already gone is skipped without error, and the list
            // reloads either way.
            var plan = await context.InspectionPlans.FindAsync(SelectedPlan.Id);
            if (plan != null)
            {
                plan.IsDeleted = true;
                plan.IsActive = false;
                await context.SaveChangesAsync();
            }
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
    }
}
