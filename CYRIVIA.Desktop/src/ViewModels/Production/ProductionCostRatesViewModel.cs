/*
 * Edits the hourly cost, setup cost and efficiency rate of work centers in a grid and saves them
 * in one batch. LoadDataAsync loads non-deleted work centers untracked, filtered by code or name,
 * into Rates, and the grid edits those detached objects. SaveAsync validates every row, loads
 * tracked copies in a new context, copies the three values only where they differ, and saves once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// Üretim maliyet katsayıları: iş merkezlerinin saatlik maliyeti, kurulum maliyeti ve verimlilik
/// oranı; grid'de düzenlenir, değişen satırlar birlikte kaydedilir.
/// </summary>
public partial class ProductionCostRatesViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "PROD.PLANS.VIEW";

    [ObservableProperty] private ObservableCollection<WorkCenter> _rates = new();
    [ObservableProperty] private WorkCenter? _selectedRate;
    [ObservableProperty] private string _searchText = string.Empty;

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    public ProductionCostRatesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Maliyet Katsayıları", "Üretim maliyet katsayıları ve oranları", "Calculator")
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
            var query = context.WorkCenters.AsNoTracking().Where(w => !w.IsDeleted);
            var search = SearchText.Trim();
            // The null checks stop Contains from being applied to a missing code or name.
            if (search.Length > 0) query = query.Where(w => (w.Code != null && w.Code.Contains(search)) || (w.Name != null && w.Name.Contains(search)));
            Rates = new ObservableCollection<WorkCenter>(await query.OrderBy(w => w.Code).ToListAsync());
        }
        catch (Exception ex)
        {
            SetError($"Katsayılar yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Grid'deki saatlik maliyet, kurulum maliyeti ve verimlilik değerlerini yazar.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // One invalid row blocks the whole save. Costs may be zero, but the efficiency rate must
        // be above zero.
        if (Rates.Any(r => r.HourlyCost < 0 || r.SetupCost < 0 || r.EfficiencyRate <= 0))
        {
            SetError("Maliyetler negatif, verimlilik sıfır olamaz.");
            return;
        }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            var ids = Rates.Select(r => r.Id).ToList();
            // Work centers deleted from the database since the load are not found and are skipped.
            var tracked = await context.WorkCenters.Where(w => ids.Contains(w.Id)).ToListAsync();
            var changed = 0;
            foreach (var w in tracked)
            {
                var row = Rates.First(r => r.Id == w.Id);
                // Unchanged rows are skipped, so only real edits get a new ModifiedDate and count.
                // For example, 10 rows with 2 edited report 2.
                if (w.HourlyCost == row.HourlyCost && w.SetupCost == row.SetupCost && w.EfficiencyRate == row.EfficiencyRate) continue;
                w.HourlyCost = row.HourlyCost;
                w.SetupCost = row.SetupCost;
                w.EfficiencyRate = row.EfficiencyRate;
                w.ModifiedDate = DateTime.Now;
                changed++;
            }
            // No reload follows, so Rates keeps the edited grid objects as they are.
            await context.SaveChangesAsync();
            SetSuccess($"{changed} iş merkezinin katsayıları kaydedildi.");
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
    private void ExportToExcel()
    {
        if (Rates.Count == 0) { SetError("Dışa aktarılacak kayıt yok."); return; }
        ExportToExcelRequested?.Invoke();
    }
}
