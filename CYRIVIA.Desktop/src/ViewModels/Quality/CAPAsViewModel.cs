/*
 * Drives a paged, filterable list of CAPA records stored through Entity Framework, together with
 * an inline editor for creating and changing them. Each command opens its own short-lived context
 * from the factory, does its work and then calls LoadDataAsync, which rebuilds the nonconformance
 * dropdown, the page of items, the filtered count and the whole-table statistics. EditingEntity
 * holds a separate working object that SaveAsync adds or updates according to IsNewRecord, so
 * NewRecord or EditRecord must prepare it first. Filters, SearchText and CurrentPage are read only
 * when LoadDataAsync runs, so changing them does nothing until a command reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>
/// CAPA (Düzeltici ve Önleyici Faaliyetler) ViewModel
/// </summary>
public partial class CAPAsViewModel : PageViewModel
{
    /// <summary>
    /// A factory rather than one context: every operation creates and disposes its own context, so
    /// no tracked entities carry over from one command to the next.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Overrides the base page's required permission code with the CAPA view code.
    /// </summary>
    public override string? RequiredPermissionCode => "QC.CAPA.VIEW";

    [ObservableProperty]
    private ObservableCollection<CAPA> _items = new();

    [ObservableProperty]
    private CAPA? _selectedItem;

    /// <summary>
    /// Working object bound to the editor; in edit mode it is a fresh CAPA with values copied from
    /// the selection, so the listed item is not changed until a save and reload.
    /// </summary>
    [ObservableProperty]
    private CAPA _editingEntity = new();

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private int _totalCount;

    /// <summary>
    /// One-based page number; with PageSize 50, page 3 skips (3 - 1) * 50 = 100 rows.
    /// </summary>
    [ObservableProperty]
    private int _currentPage = 1;

    [ObservableProperty]
    private int _pageSize = 50;

    [ObservableProperty]
    private string? _successMessage;

    // Uygunsuzluklar (dropdown için)
    [ObservableProperty]
    private ObservableCollection<NonConformance> _nonConformances = new();

    // Filtreler
    [ObservableProperty]
    private string? _selectedType;

    [ObservableProperty]
    private string? _selectedStatus;

    [ObservableProperty]
    private string? _selectedPriority;

    // İstatistikler
    [ObservableProperty]
    private int _totalCAPAs;

    [ObservableProperty]
    private int _openCount;

    [ObservableProperty]
    private int _inProgressCount;

    [ObservableProperty]
    private int _overdueCount;

    public CAPAsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("CAPA", "Duzeltici ve Onleyici Faaliyetler", "CAPA")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// These codes must match the literals that LoadDataAsync, the filters and the static helpers
    /// compare against; each get builds a new array.
    /// </summary>
    public string[] CAPATypes => new[] { "CORRECTIVE", "PREVENTIVE" };
    public string[] StatusOptions => new[] { "OPEN", "IN_PROGRESS", "VERIFICATION", "CLOSED", "CANCELLED" };
    public string[] PriorityOptions => new[] { "LOW", "MEDIUM", "HIGH", "CRITICAL" };

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // The dropdown gets the 100 most recently created nonconformances, whatever filters
            // are set.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Uygunsuzlukları yükle (dropdown için)
            NonConformances = new ObservableCollection<NonConformance>(
                await context.NonConformances
                    .OrderByDescending(n => n.CreatedDate)
                    .Take(100)
                    .ToListAsync());

            // Each filter that is set narrows the query further, so all active filters must match
            // together.
            var query = context.CAPAs.AsQueryable();

            // Filtreler
            if (!string.IsNullOrWhiteSpace(SelectedType))
                query = query.Where(c => c.CAPAType == SelectedType);

            if (!string.IsNullOrWhiteSpace(SelectedStatus))
                query = query.Where(c => c.Status == SelectedStatus);

            if (!string.IsNullOrWhiteSpace(SelectedPriority))
                query = query.Where(c => c.Priority == SelectedPriority);

            // A substring match over the number, the description and three optional text fields;
            // the null checks keep missing fields from failing the match.
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(c =>
                    c.CAPANumber.Contains(SearchText) ||
                    c.ProblemDescription.Contains(SearchText) ||
                    (c.RootCause != null && c.RootCause.Contains(SearchText)) ||
                    (c.ImmediateAction != null && c.ImmediateAction.Contains(SearchText)) ||
                    (c.PermanentAction != null && c.PermanentAction.Contains(SearchText)));

            // Counted after filtering but before paging, so NextPageAsync can tell whether another
            // page exists.
            TotalCount = await query.CountAsync();

            // İstatistikler
            var allCAPAs = await context.CAPAs.ToListAsync();
            // The statistics load every CAPA into memory and ignore the filters, so the counters
            // always describe the whole table.
            TotalCAPAs = allCAPAs.Count;
            OpenCount = allCAPAs.Count(c => c.Status == "OPEN");
            InProgressCount = allCAPAs.Count(c => c.Status == "IN_PROGRESS");
            // Same rule as IsOverdue: a CAPA with a target date of yesterday that is still
            // IN_PROGRESS or VERIFICATION counts, while a CLOSED or CANCELLED one never does.
            OverdueCount = allCAPAs.Count(c => c.TargetCloseDate < DateTime.Today && c.Status != "CLOSED" && c.Status != "CANCELLED");

            // Sıralama: Önce öncelik, sonra tarih
            var items = await query
                .OrderByDescending(c => c.Priority == "CRITICAL")
                .ThenByDescending(c => c.Priority == "HIGH")
                .ThenBy(c => c.TargetCloseDate)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            // The page is ordered with CRITICAL rows first, then HIGH, then the rest; within each
            // group the earliest target date comes first. Replacing the whole collection refreshes
            // the bound list in one step.
            Items = new ObservableCollection<CAPA>(items);
        }
        catch (Exception ex)
        {
            // The error is shown in place of the data; the finally block still clears IsLoading.
            SetError($"Veri yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Returns to page 1 because a narrower result may have fewer pages than the current page
        // number.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedType = null;
        SelectedStatus = null;
        SelectedPriority = null;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewRecord()
    {
        // The number is built from the current time to the second, so two records started in the
        // same second get the same number, and SaveAsync rejects the second one.
        var numara = $"CAPA{DateTime.Now:yyyyMMddHHmmss}";
        // Defaults are a corrective, open, medium-priority CAPA opened today with a target 30 days
        // out; ResponsibleId is fixed at 1.
        EditingEntity = new CAPA
        {
            CAPANumber = numara,
            CAPAType = "CORRECTIVE",
            Status = "OPEN",
            Priority = "MEDIUM",
            OpenDate = DateTime.Today,
            TargetCloseDate = DateTime.Today.AddDays(30),
            ProblemDescription = string.Empty,
            ResponsibleId = 1
        };
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditRecord()
    {
        // Nothing to edit without a selection.
        if (SelectedItem == null) return;

        // Only the listed fields are copied; any other CAPA property keeps the default of a new
        // object.
        EditingEntity = new CAPA
        {
            Id = SelectedItem.Id,
            CAPANumber = SelectedItem.CAPANumber,
            CAPAType = SelectedItem.CAPAType,
            Status = SelectedItem.Status,
            NonConformanceId = SelectedItem.NonConformanceId,
            OpenDate = SelectedItem.OpenDate,
            TargetCloseDate = SelectedItem.TargetCloseDate,
            ActualCloseDate = SelectedItem.ActualCloseDate,
            Priority = SelectedItem.Priority,
            ProblemDescription = SelectedItem.ProblemDescription,
            RootCause = SelectedItem.RootCause,
            RootCauseMethod = SelectedItem.RootCauseMethod,
            ImmediateAction = SelectedItem.ImmediateAction,
            ImmediateActionDate = SelectedItem.ImmediateActionDate,
            PermanentAction = SelectedItem.PermanentAction,
            PermanentActionTargetDate = SelectedItem.PermanentActionTargetDate,
            PreventiveAction = SelectedItem.PreventiveAction,
            ResponsibleId = SelectedItem.ResponsibleId,
            ResponsibleDepartment = SelectedItem.ResponsibleDepartment,
            Notes = SelectedItem.Notes
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // Validation runs before a context is opened, and a failure leaves the editor open.
            if (string.IsNullOrWhiteSpace(EditingEntity.CAPANumber))
            {
                SetError("CAPA numarasi bos olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingEntity.ProblemDescription))
            {
                SetError("Problem tanimi bos olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                // A new record may not reuse any existing number.
                var exists = await context.CAPAs.AnyAsync(c => c.CAPANumber == EditingEntity.CAPANumber);
                if (exists)
                {
                    SetError("Bu CAPA numarasi zaten kullanilmaktadir!");
                    // Returning inside the try still reaches the finally block, so IsLoading is
                    // cleared and the editor stays open.
                    return;
                }
                context.CAPAs.Add(EditingEntity);
                // Records an entry through context.Denetle with the number, the type and priority
                // labels and the description; null is passed where SetStatusAsync passes the
                // entity id.
                context.Denetle("Uretim", "Create", "CAPAs", null, $"CAPA açıldı: {EditingEntity.CAPANumber} ({GetTypeText(EditingEntity.CAPAType)}, {GetPriorityText(EditingEntity.Priority)}) — {EditingEntity.ProblemDescription}", EditingEntity.CAPANumber, "INFO");
                SuccessMessage = "CAPA basariyla olusturuldu.";
            }
            else
            {
                // Excluding the record's own Id lets an unchanged number pass, while a number
                // taken by another row fails.
                var exists = await context.CAPAs.AnyAsync(c => c.CAPANumber == EditingEntity.CAPANumber && c.Id != EditingEntity.Id);
                if (exists)
                {
                    SetError("Bu CAPA numarasi baska bir kayit tarafindan kullanilmaktadir!");
                    return;
                }
                // Update attaches the working object and marks all of its properties as modified,
                // so every field it holds is written.
                context.CAPAs.Update(EditingEntity);
                SuccessMessage = "CAPA basariyla guncellendi.";
            }

            // Only after a successful save is the editor closed and the list reloaded; an
            // exception leaves the editor open with the error.
            await context.SaveChangesAsync();
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        // Replaces the working object with a blank one so the next edit does not start from
        // leftover values.
        EditingEntity = new CAPA();
        ClearError();
    }

    /// <summary>
    /// The status code comes in as the command parameter. The row is read again by id in a fresh
    /// context, so only Status, and on closing the close date, change.
    /// </summary>
    [RelayCommand]
    private async Task SetStatusAsync(string newStatus)
    {
        if (SelectedItem == null) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.CAPAs.FindAsync(SelectedItem.Id);
            // If the row no longer exists, nothing is saved and no message is set, but the list is
            // still reloaded.
            if (entity != null)
            {
                entity.Status = newStatus;

                // Closing stamps ActualCloseDate with the current date and time and writes an
                // entry through context.Denetle; other statuses write no entry.
                if (newStatus == "CLOSED")
                {
                    entity.ActualCloseDate = DateTime.Now;
                    context.Denetle("Uretim", "Complete", "CAPAs", entity.Id, $"CAPA kapatıldı: {entity.CAPANumber} ({GetTypeText(entity.CAPAType)})", entity.CAPANumber, "INFO");
                }

                await context.SaveChangesAsync();
                SuccessMessage = $"Durum '{GetStatusText(newStatus)}' olarak guncellendi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Durum guncellenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedItem == null) return;

        // The user must confirm before any database work; any answer other than Yes ends the
        // command.
        var result = System.Windows.MessageBox.Show(
            $"'{SelectedItem.CAPANumber}' CAPA'yi silmek istediginizden emin misiniz?",
            "Silme Onayi",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            var entity = await context.CAPAs.FindAsync(SelectedItem.Id);
            if (entity != null)
            {
                context.CAPAs.Remove(entity);
                await context.SaveChangesAsync();
                SuccessMessage = "CAPA basariyla silindi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextPageAsync()
    {
        // With TotalCount 120: on page 2, 2 * 50 = 100 < 120, so page 3 shows rows 101 to 120; on
        // page 3, 150 is not below 120, so the page stays.
        if (CurrentPage * PageSize < TotalCount)
        {
            CurrentPage++;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        // Page 1 is the lower bound.
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadDataAsync();
        }
    }

    /// <summary>
    /// Codes without a label are returned as they are, as in the other text helpers.
    /// </summary>
    public static string GetTypeText(string type) => type switch
    {
        "CORRECTIVE" => "Duzeltici",
        "PREVENTIVE" => "Onleyici",
        _ => type
    };

    public static string GetStatusText(string status) => status switch
    {
        "OPEN" => "Acik",
        "IN_PROGRESS" => "Devam Ediyor",
        "VERIFICATION" => "Dogrulama",
        "CLOSED" => "Kapali",
        "CANCELLED" => "Iptal",
        _ => status
    };

    public static string GetPriorityText(string priority) => priority switch
    {
        "LOW" => "Dusuk",
        "MEDIUM" => "Orta",
        "HIGH" => "Yuksek",
        "CRITICAL" => "Kritik",
        _ => priority
    };

    /// <summary>
    /// Returns a hex colour string for the view; unknown priorities get grey.
    /// </summary>
    public static string GetPriorityColor(string priority) => priority switch
    {
        "LOW" => "#4CAF50",
        "MEDIUM" => "#2196F3",
        "HIGH" => "#FF9800",
        "CRITICAL" => "#F44336",
        _ => "#9E9E9E"
    };

    public static string GetStatusColor(string status) => status switch
    {
        "OPEN" => "#2196F3",
        "IN_PROGRESS" => "#FF9800",
        "VERIFICATION" => "#9C27B0",
        "CLOSED" => "#4CAF50",
        "CANCELLED" => "#9E9E9E",
        _ => "#9E9E9E"
    };

    /// <summary>
    /// Compares against the start of today, so a CAPA whose target is today is not yet overdue.
    /// </summary>
    public static bool IsOverdue(CAPA capa)
    {
        return capa.TargetCloseDate < DateTime.Today &&
               capa.Status != "CLOSED" &&
               capa.Status != "CANCELLED";
    }
}
