/*
 * Shows open customer receivables or supplier payables by how far past due they are, as computed
 * by AlacakYaslandirmaHesabi.HesaplaAsync, and sums the current, overdue and overall amounts
 * across all rows. Switching between customers and suppliers reloads the report, but only after a
 * first load has succeeded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services.Accounting;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Accounting;

/// <summary>
/// Cari yaşlandırma: müşteri alacakları ya da tedarikçi borçları, vade gecikmesine göre
/// 0 / 1-30 / 31-60 / 61-90 / 90+ gün dilimlerinde.
/// </summary>
public partial class AgingReportViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public override string RequiredPermissionCode => "ACC.AGING.VIEW";

    /// <summary>The view exports its grid when this is raised.</summary>
    public event Action? ExportToExcelRequested;

    /// <summary>
    /// Replaced as a whole on every load, never edited in place.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AgingRow> _rows = new();
    /// <summary>true: tedarikçi borçları; false: müşteri alacakları.</summary>
    [ObservableProperty] private bool _isSupplier;
    [ObservableProperty] private decimal _totalCurrent;
    [ObservableProperty] private decimal _totalOverdue;
    [ObservableProperty] private decimal _grandTotal;

    public AgingReportViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Cari Yaşlandırma", "Vade gecikmesine göre açık cari bakiyeler", "CalendarClock")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Before the first successful load the flag only chooses which side the first load will use.
    /// </summary>
    partial void OnIsSupplierChanged(bool value)
    {
        if (IsDataInitialized) LoadDataCommand.Execute(null);
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // The flag decides whether supplier payables or customer receivables are computed.
            var rows = await AlacakYaslandirmaHesabi.HesaplaAsync(ctx, IsSupplier);
            Rows = new ObservableCollection<AgingRow>(rows);
            // Totals are summed over all returned rows.
            TotalCurrent = rows.Sum(r => r.Current);
            TotalOverdue = rows.Sum(r => r.Overdue);
            GrandTotal = rows.Sum(r => r.Total);
            // Set only after success, so a failed first load also keeps the toggle from reloading.
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Yaşlandırma hesaplanamadı: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ExportToExcel() => ExportToExcelRequested?.Invoke();
}
