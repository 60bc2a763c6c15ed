/*
 * Drives the cost center list page on top of the generic list base, supplying its base query,
 * search and type filters, default ordering, entity creation, cloning and validation. The
 * constructor sets up four statistic cards and starts the inherited initialization without
 * awaiting it. Lookups and statistics count only active centers. Save and delete each open a
 * short-lived context from the factory, check code uniqueness or dependent rows first, and
 * afterwards reload the parent lookup and then the list so both show the change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Masraf Merkezleri ViewModel
/// </summary>
public partial class CostCentersViewModel : ModernListPageViewModel<CostCenter>
{
    public override string RequiredPermissionCode => "FIN.COSTCENTER.VIEW";

    #region Properties
    
    [ObservableProperty]
    private string? _successMessage;
    
    /// <summary>
    /// Replaced as a whole by LoadLookupsAsync rather than edited in place, so the generated setter
    /// raises the change notification that refreshes any bound parent picker.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CostCenter> _parentCenters = new();

    /// <summary>
    /// Holds a CostCenterType member name as text. A change starts a search, and
    /// ApplyAdvancedFilters parses it back to the enum.
    /// </summary>
    [ObservableProperty]
    private string? _selectedCenterType;

    /// <summary>Merkez Tipleri (Enum ComboBox)</summary>
    public StatusDisplayItem[] CenterTypes => StatusDisplayItem.GetEnumDisplayItems<CostCenterType>();
    
    /// <summary>
    /// These three totals cover active centers only.
    /// </summary>
    [ObservableProperty]
    private int _totalCenters;
    
    [ObservableProperty]
    private decimal _totalBudget;
    
    [ObservableProperty]
    private decimal _usedBudget;

    #endregion

    public CostCentersViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Masraf Merkezleri", "Maliyet dağıtım merkezleri", "ChartPie")
    {
        // Four label, icon and colour triples, one per statistic card. Only the first two counts
        // are assigned in LoadStatisticsAsync.
        ConfigureStatistics("Toplam Merkez", "ChartPie", "#E6F0FA",
                          "Aktif Merkez", "CheckCircle", "#DCFCE7",
                          "Yıllık Bütçe", "CashMultiple", "#FEF3C7",
                          "Kullanılan", "ChartLine", "#F3E8FF");
        
        // Base InitializeAsync'ı çağır
        _ = InitializeAsync();
    }

    #region Advanced Filters & Overrides

    /// <summary>
    /// The search is started without awaiting, so it also runs when the value is reset to null,
    /// which then applies no type filter.
    /// </summary>
    partial void OnSelectedCenterTypeChanged(string? value) => _ = SearchAsync();

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            // Only active centers are offered as parents. Entities are untracked because they are
            // only displayed.
            var parentList = await context.CostCenters
                .AsNoTracking()
                .Where(cc => cc.IsActive)
                .OrderBy(cc => cc.Code)
                .ToListAsync();
                
            ParentCenters = new ObservableCollection<CostCenter>(parentList);
        }
        catch (Exception ex)
        {
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var allCenters = context.CostCenters
                .AsNoTracking()
                .Where(cc => cc.IsActive);

            // The same filtered query is run three times, once for the count and once for each
            // budget sum.
            TotalCenters = await allCenters.CountAsync();
            TotalBudget = await allCenters.SumAsync(cc => cc.AnnualBudget);
            UsedBudget = await allCenters.SumAsync(cc => cc.UsedBudget);
            
            Statistic1Count = TotalCenters;
            
            // This is a separate count of active centers, which makes it equal to TotalCenters.
            Statistic2Count = await context.CostCenters
                .AsNoTracking()
                .CountAsync(cc => cc.IsActive);
        }
        catch
        {
            // Statistics failed
        }
    }

    protected override IQueryable<CostCenter> ApplyAdvancedFilters(IQueryable<CostCenter> query)
    {
        if (!string.IsNullOrWhiteSpace(SelectedCenterType))
        {
            // Enum.Parse is case-sensitive and throws for a name that is not a member, so the
            // value must be an exact member name such as DEPARTMENT.
            var centerType = Enum.Parse<CostCenterType>(SelectedCenterType);
            query = query.Where(cc => cc.CenterType == centerType);
        }
        return query;
    }

    protected override async Task ClearFiltersAsync()
    {
        // Setting null fires OnSelectedCenterTypeChanged, which starts a search before the base
        // clearing runs.
        SelectedCenterType = null;
        await base.ClearFiltersAsync();
    }

    /// <summary>
    /// Keeps rows whose Code or Name contains the text.
    /// </summary>
    protected override IQueryable<CostCenter> ApplySearchFilter(IQueryable<CostCenter> query, string searchText)
        => query.Where(cc => cc.Code.Contains(searchText) || cc.Name.Contains(searchText));

    /// <summary>
    /// The parent center and manager are loaded eagerly for display. The rows are untracked, which
    /// is why SaveAsync attaches the edited object with Update in a fresh context.
    /// </summary>
    protected override IQueryable<CostCenter> GetBaseQuery(CyriviaDbContext context)
    {
        return context.CostCenters
            .Include(cc => cc.ParentCostCenter)
            .Include(cc => cc.Manager)
            .AsNoTracking();
    }

    protected override Expression<Func<CostCenter, object>> GetDefaultOrderExpression()
    {
        return cc => cc.Code;
    }

    #endregion

    #region CRUD Operations

    protected override CostCenter CreateNewEntity()
    {
        // A new center starts as an active top-level department. SaveAsync recomputes Level
        // anyway.
        return new CostCenter
        {
            Code = string.Empty,
            Name = string.Empty,
            CenterType = CostCenterType.DEPARTMENT,
            Level = 1,
            IsActive = true
        };
    }

    protected override CostCenter CloneEntity(CostCenter source)
    {
        // Copies Id and the scalar and foreign-key fields but not the ParentCostCenter or Manager
        // navigations, so edits to the copy leave the source object unchanged.
        return new CostCenter
        {
            Id = source.Id,
            Code = source.Code,
            Name = source.Name,
            ParentCostCenterId = source.ParentCostCenterId,
            Level = source.Level,
            CenterType = source.CenterType,
            ManagerId = source.ManagerId,
            AnnualBudget = source.AnnualBudget,
            UsedBudget = source.UsedBudget,
            AvailableBudget = source.AvailableBudget,
            Description = source.Description,
            IsActive = source.IsActive
        };
    }

    protected override bool ValidateEntity(CostCenter entity)
    {
        // Stops at the first failure, so when both fields are blank only the code error is shown.
        if (string.IsNullOrWhiteSpace(entity.Code))
        {
            SetError("Merkez kodu boş olamaz!");
            return false;
        }
        if (string.IsNullOrWhiteSpace(entity.Name))
        {
            SetError("Merkez adı boş olamaz!");
            return false;
        }
        return true;
    }

    protected override async Task SaveAsync()
    {
        try
        {
            if (!ValidateEntity(EditingItem)) return;

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Üst merkez seviyesini hesapla
            if (EditingItem.ParentCostCenterId.HasValue)
            {
                // Level is one below the parent. For example, a parent at Level 2 gives the child
                // Level 3. If the parent row is not found, Level keeps its current value.
                var parent = await context.CostCenters.FindAsync(EditingItem.ParentCostCenterId.Value);
                if (parent != null)
                {
                    EditingItem.Level = parent.Level + 1;
                }
            }
            else
            {
                EditingItem.Level = 1;
            }

            // For example, an AnnualBudget of 100000 and a UsedBudget of 35000 give an
            // AvailableBudget of 65000. Level and budget are written to EditingItem before the
            // code check, so they stay changed even when the save is rejected.
            EditingItem.AvailableBudget = EditingItem.AnnualBudget - EditingItem.UsedBudget;

            if (IsNewRecord)
            {
                // Any existing row blocks the code, inactive ones included.
                var exists = await context.CostCenters.AnyAsync(cc => cc.Code == EditingItem.Code);
                if (exists)
                {
                    SetError("Bu merkez kodu zaten kullanılmaktadır!");
                    return;
                }

                context.CostCenters.Add(EditingItem);
                SuccessMessage = "Masraf merkezi başarıyla oluşturuldu.";
            }
            else
            {
                // The record's own Id is excluded, so saving without changing the code passes.
                var exists = await context.CostCenters.AnyAsync(cc => cc.Code == EditingItem.Code && cc.Id != EditingItem.Id);
                if (exists)
                {
                    SetError("Bu merkez kodu başka bir kayıt tarafından kullanılmaktadır!");
                    return;
                }

                // Update attaches the untracked object and marks every property as modified.
                context.CostCenters.Update(EditingItem);
                SuccessMessage = "Masraf merkezi başarıyla güncellendi.";
            }

            await context.SaveChangesAsync();
            // Edit mode is left only after the database write succeeds. Validation or duplicate
            // failures keep the form open.
            IsEditing = false;

            await LoadLookupsAsync();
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

    protected override async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null) return;

        // This context stays open until the method returns. Both dependency checks run before the
        // user is asked to confirm.
        await using var checkContext = await _contextFactory.CreateDbContextAsync();
        
        // Any child row blocks deletion, whether or not it is active.
        var hasChildren = await checkContext.CostCenters
            .AnyAsync(cc => cc.ParentCostCenterId == SelectedItem.Id);

        if (hasChildren)
        {
            SetError("Alt merkezleri olan merkezler silinemez!");
            return;
        }

        // Centers referenced by journal entry detail lines cannot be deleted either.
        var hasDetails = await checkContext.JournalEntryDetails
            .AnyAsync(d => d.CostCenterId == SelectedItem.Id);

        if (hasDetails)
        {
            SetError("Muhasebe kaydı bulunan merkezler silinemez!");
            return;
        }

        var result = FinansOnay.Sor(
            $"'{SelectedItem.Name}' masraf merkezi kalıcı olarak silinecek. Onaylıyor musunuz?",
            "Silme Onayı", $"Merkez kodu: {SelectedItem.Code}", true);

        if (!result) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is fetched again so this context tracks it. If it is already gone, nothing
            // is removed and no success message is set, but the lists are still reloaded.
            var centerToDelete = await context.CostCenters.FindAsync(SelectedItem.Id);
            
            if (centerToDelete != null)
            {
                context.CostCenters.Remove(centerToDelete);
                await context.SaveChangesAsync();
                SuccessMessage = "Masraf merkezi başarıyla silindi.";
            }

            await LoadLookupsAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
    #endregion

    #region UI Helpers
    /// <summary>
    /// Gives the Turkish display text for each center type. A value outside the listed members
    /// falls back to its enum name.
    /// </summary>
    public static string GetCenterTypeText(CostCenterType type) => type switch
    {
        CostCenterType.DEPARTMENT => "Departman",
        CostCenterType.PROJECT => "Proje",
        CostCenterType.BRANCH => "Şube",
        CostCenterType.PRODUCT_LINE => "Ürün Hattı",
        CostCenterType.OTHER => "Diğer",
        _ => type.ToString()
    };
#endregion
}
