/*
 * Read-only, paged view of audit log entries, filtered by date range, module, action and free
 * text. LoadDataAsync fills the module and action lists once, builds the filtered query and counts
 * it for paging. It then loads one page of at most PageSize rows, newest first. The search and
 * paging commands only move CurrentPage and call LoadDataAsync again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>İşlem günlüğü: kim, ne zaman, hangi kayıtta ne yaptı (salt okunur).</summary>
public partial class AuditLogsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty] private ObservableCollection<AuditLog> _logs = new();
    [ObservableProperty] private AuditLog? _selectedLog;
    [ObservableProperty] private bool _showDetails;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _selectedModule;
    [ObservableProperty] private string? _selectedAction;
    /// <summary>
    /// The default range covers the last seven days up to the end of today.
    /// </summary>
    [ObservableProperty] private DateTime? _startDate = DateTime.Today.AddDays(-7);
    [ObservableProperty] private DateTime? _endDate = DateTime.Today;
    [ObservableProperty] private ObservableCollection<string> _modules = new();
    [ObservableProperty] private ObservableCollection<string> _actions = new();
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _currentPage = 1;
    public int PageSize { get; } = 100;

    public override string RequiredPermissionCode => "SYS.AUDIT.VIEW";

    public AuditLogsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("İşlem Günlüğü", "Kullanıcı işlemlerinin kaydı", "History")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var db = await _contextFactory.CreateDbContextAsync();
            // The lookups load only while Modules is empty; if no entry has a module, this runs
            // again on every load.
            if (Modules.Count == 0)
            {
                Modules = new(await db.AuditLogs.Where(a => a.Module != null).Select(a => a.Module!).Distinct().OrderBy(m => m).ToListAsync());
                Actions = new(await db.AuditLogs.Select(a => a.Action).Distinct().OrderBy(a => a).ToListAsync());
            }
            var q = db.AuditLogs.AsNoTracking().AsQueryable();
            // The start date counts from midnight, inclusive. The end date runs up to, but not
            // including, the next midnight, so an EndDate of today includes every entry from
            // today.
            if (StartDate.HasValue) q = q.Where(a => a.ActionDate >= StartDate.Value.Date);
            if (EndDate.HasValue) q = q.Where(a => a.ActionDate < EndDate.Value.Date.AddDays(1));
            if (!string.IsNullOrWhiteSpace(SelectedModule)) q = q.Where(a => a.Module == SelectedModule);
            if (!string.IsNullOrWhiteSpace(SelectedAction)) q = q.Where(a => a.Action == SelectedAction);
            // The text is matched unchanged against user name, entity name, summary and document
            // number.
            if (!string.IsNullOrWhiteSpace(SearchText))
                q = q.Where(a => (a.Username != null && a.Username.Contains(SearchText)) || (a.EntityName != null && a.EntityName.Contains(SearchText))
                    || (a.Summary != null && a.Summary.Contains(SearchText)) || (a.DocumentNo != null && a.DocumentNo.Contains(SearchText)));
            // Counted on the filtered query before paging, so TotalCount is the size of the whole
            // result.
            TotalCount = await q.CountAsync();
            // Page 3 with PageSize 100 skips 200 rows and takes the next 100.
            Logs = new(await q.OrderByDescending(a => a.ActionDate).Skip((CurrentPage - 1) * PageSize).Take(PageSize).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Günlük yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // A new search always starts from the first page.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // Stops once this page reaches the total. With 250 entries, page 2 ends at 200 and may
        // move on, while page 3 ends at 300 and stops.
        if (CurrentPage * PageSize >= TotalCount) return;
        CurrentPage++;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage <= 1) return;
        CurrentPage--;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void ViewDetails(AuditLog? log)
    {
        // A null argument keeps the current selection, so the command works both from a row and
        // from the already selected log.
        SelectedLog = log ?? SelectedLog;
        ShowDetails = SelectedLog != null;
    }

    [RelayCommand]
    private void CloseDetails() => ShowDetails = false;
}
