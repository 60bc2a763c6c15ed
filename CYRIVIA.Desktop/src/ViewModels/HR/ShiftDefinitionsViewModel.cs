/*
 * Backs a paged, searchable shift-definition screen with create, edit, duplicate and delete
 * through short-lived database contexts from a factory. LoadDataAsync fills the page and the
 * summary figures, and SearchAsync, ClearFiltersAsync, the page commands, SaveAsync and
 * DeleteAsync all end by calling it. NewRecord, EditRecord and DuplicateAsync load a detached copy
 * into EditingEntity, set the time text fields and take a snapshot. HasUnsavedChanges and
 * GetChangeDetails compare against that snapshot until SaveAsync or CancelEdit clears it. Start
 * and end times are edited as text and parsed back into TimeSpan values by CalculateWorkingHours
 * and SaveAsync.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.HR;

public partial class ShiftDefinitionsViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty] private ObservableCollection<ShiftDefinition> _items = [];
    [ObservableProperty] private ShiftDefinition? _selectedItem;
    [ObservableProperty] private ShiftDefinition _editingEntity = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _currentPage = 1;
    [ObservableProperty] private int _pageSize = 50;
    [ObservableProperty] private string? _successMessage;
    
    /// <summary>
    /// The form edits these strings rather than EditingEntity's TimeSpan values directly; they
    /// reach the entity only when CalculateWorkingHours or SaveAsync parses them.
    /// </summary>
    [ObservableProperty] private string _startTimeText = "08:00";
    [ObservableProperty] private string _endTimeText = "17:00";
    
    [ObservableProperty] private int _totalShifts;
    [ObservableProperty] private decimal _averageWorkingHours;
    [ObservableProperty] private decimal _minWorkingHours;
    [ObservableProperty] private int _totalAssignedEmployees;

    public override string RequiredPermissionCode => "HR.SHIFTS.SCHEDULE";

    public ShiftDefinitionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory) 
        : base("Vardiya Tanimlari", "Calisma vardiyalari ve mesai saatleri", "ShiftDefinition")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// An empty dictionary means no edit session is open, and both comparison methods then report
    /// no changes. It is filled by CaptureSnapshot and cleared after a save or cancel.
    /// </summary>
    private Dictionary<string, object?> _snapshot = new();

    /// <summary>
    /// Null code and name are stored as "", so a field going from null to "" is not counted as a
    /// change. The time fields come from the text boxes, not the entity.
    /// </summary>
    private void CaptureSnapshot()
    {
        _snapshot = new Dictionary<string, object?>
        {
            ["ShiftCode"] = EditingEntity.ShiftCode ?? "",
            ["ShiftName"] = EditingEntity.ShiftName ?? "",
            ["StartTime"] = StartTimeText,
            ["EndTime"] = EndTimeText,
            ["WorkingHours"] = EditingEntity.WorkingHours,
            ["IsActive"] = EditingEntity.IsActive,
        };
    }

    /// <summary>
    /// Checks field by field against the snapshot and returns on the first difference. The casts
    /// rely on CaptureSnapshot having stored a decimal and a bool under these keys.
    /// </summary>
    public bool HasUnsavedChanges()
    {
        if (_snapshot.Count == 0) return false;
        if ((EditingEntity.ShiftCode ?? "") != (_snapshot["ShiftCode"]?.ToString() ?? "")) return true;
        if ((EditingEntity.ShiftName ?? "") != (_snapshot["ShiftName"]?.ToString() ?? "")) return true;
        if (StartTimeText != (_snapshot["StartTime"]?.ToString() ?? "")) return true;
        if (EndTimeText != (_snapshot["EndTime"]?.ToString() ?? "")) return true;
        if (EditingEntity.WorkingHours != (decimal)(_snapshot["WorkingHours"] ?? 0m)) return true;
        if (EditingEntity.IsActive != (bool)(_snapshot["IsActive"] ?? true)) return true;
        return false;
    }

    /// <summary>
    /// Builds the same comparison as HasUnsavedChanges as a list of field label, old value and new
    /// value. An empty old text value is shown as "(bos)".
    /// </summary>
    public List<CYRIVIA.Desktop.ViewModels.Base.ChangeDetail> GetChangeDetails()
    {
        var changes = new List<CYRIVIA.Desktop.ViewModels.Base.ChangeDetail>();
        if (_snapshot.Count == 0) return changes;

        void Check(string field, string? oldVal, string? newVal)
        {
            var o = oldVal ?? ""; var n = newVal ?? "";
            if (o != n) changes.Add(new(field, string.IsNullOrEmpty(o) ? "(bos)" : o, n));
        }

        Check("Vardiya Kodu", _snapshot["ShiftCode"]?.ToString(), EditingEntity.ShiftCode);
        Check("Vardiya Adi", _snapshot["ShiftName"]?.ToString(), EditingEntity.ShiftName);
        Check("Baslangic Saati", _snapshot["StartTime"]?.ToString(), StartTimeText);
        Check("Bitis Saati", _snapshot["EndTime"]?.ToString(), EndTimeText);

        // Hours are formatted with N1, so 7.5 appears as "7.5" in the invariant culture, or with
        // the current culture's separator.
        var oldHours = (decimal)(_snapshot["WorkingHours"] ?? 0m);
        if (EditingEntity.WorkingHours != oldHours)
            changes.Add(new("Calisma Saati", oldHours.ToString("N1"), EditingEntity.WorkingHours.ToString("N1")));

        var oldActive = (bool)(_snapshot["IsActive"] ?? true);
        if (EditingEntity.IsActive != oldActive)
            changes.Add(new("Durum", oldActive ? "Aktif" : "Pasif", EditingEntity.IsActive ? "Aktif" : "Pasif"));

        return changes;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // Each load uses its own context, so no tracked entities carry over between loads or
            // into SaveAsync.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Query to get all shifts
            var query = context.ShiftDefinitions.AsQueryable();

            // Search
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // The search term is lowered here and the columns are lowered in the query, so
                // matching ignores case. For example, "gec" matches a name stored as "GECE".
                var search = SearchText.ToLowerInvariant();
                query = query.Where(s => 
                    (s.ShiftCode ?? "").ToLower().Contains(search) ||
                    (s.ShiftName ?? "").ToLower().Contains(search));
            }

            // Get total count before pagination
            TotalCount = await query.CountAsync();
            // TotalCount and TotalShifts follow the search filter, while the average and minimum
            // below are computed over every row in the table.
            TotalShifts = TotalCount;

            // Calculate statistics
            var allShifts = await context.ShiftDefinitions.ToListAsync();
            
            // Average and Min throw on an empty sequence, so an empty table sets both to 0
            // instead.
            if (allShifts.Count > 0)
            {
                AverageWorkingHours = allShifts.Average(s => s.WorkingHours);
                MinWorkingHours = allShifts.Min(s => s.WorkingHours);
            }
            else
            {
                AverageWorkingHours = 0;
                MinWorkingHours = 0;
            }

            TotalAssignedEmployees = 0;

            // Pagination
            var items = await query
                .OrderBy(s => s.StartTime)
                .ThenBy(s => s.ShiftName)
                .Skip((CurrentPage - 1) * PageSize)
                .Take(PageSize)
                .ToListAsync();

            // A new collection is assigned rather than the old one refilled, so Items raises a
            // single property change.
            Items = new ObservableCollection<ShiftDefinition>(items);
        }
        catch (Exception ex)
        {
            SetError($"Veriler yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Returns to page 1 so the Skip offset cannot point past the end of a smaller filtered
        // result.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewRecord()
    {
        // The defaults match the text fields set below: 08:00 to 17:00 is 9 hours, less the 1-hour
        // break in CalculateWorkingHours, which gives 8.
        EditingEntity = new ShiftDefinition
        {
            ShiftCode = string.Empty,
            ShiftName = string.Empty,
            StartTime = new TimeSpan(8, 0, 0),
            EndTime = new TimeSpan(17, 0, 0),
            WorkingHours = 8,
            IsActive = true
        };
        StartTimeText = "08:00";
        EndTimeText = "17:00";
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    private void EditRecord()
    {
        if (SelectedItem == null) return;

        // Edits a field-by-field copy, so cancelling leaves the row in Items untouched. SaveAsync
        // later attaches this copy by its Id.
        EditingEntity = new ShiftDefinition
        {
            Id = SelectedItem.Id,
            ShiftCode = SelectedItem.ShiftCode,
            ShiftName = SelectedItem.ShiftName,
            StartTime = SelectedItem.StartTime,
            EndTime = SelectedItem.EndTime,
            WorkingHours = SelectedItem.WorkingHours,
            BreakDurationMinutes = SelectedItem.BreakDurationMinutes,
            ShiftLetter = SelectedItem.ShiftLetter,
            SortOrder = SelectedItem.SortOrder,
            Description = SelectedItem.Description,
            IsActive = SelectedItem.IsActive
        };
        
        // The hh\:mm format drops seconds and days, so these strings round-trip through
        // TimeSpan.TryParse in CalculateWorkingHours and SaveAsync.
        StartTimeText = SelectedItem.StartTime.ToString(@"hh\:mm");
        EndTimeText = SelectedItem.EndTime.ToString(@"hh\:mm");
        
        IsNewRecord = false;
        IsEditing = true;
        CaptureSnapshot();
    }

    [RelayCommand]
    public void CalculateWorkingHours()
    {
        // Parse start time
        if (TimeSpan.TryParse(StartTimeText, out var startTime) && 
            TimeSpan.TryParse(EndTimeText, out var endTime))
        {
            EditingEntity.StartTime = startTime;
            EditingEntity.EndTime = endTime;
            
            // Calculate working hours
            var duration = endTime - startTime;
            if (duration.TotalHours < 0)
            {
                duration = duration.Add(TimeSpan.FromHours(24)); // Next day
            }
            
            // Subtract break time (1 hour for shifts > 6 hours)
            if (duration.TotalHours > 6)
            {
                duration = duration.Subtract(TimeSpan.FromHours(1));
            }
            
            EditingEntity.WorkingHours = (decimal)duration.TotalHours;
        }
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        // Validation runs before IsLoading is set. The early returns inside the try still pass
        // through the finally block.
        try
        {
            // Validate
            if (string.IsNullOrWhiteSpace(EditingEntity.ShiftCode))
            {
                SetError("Vardiya kodu bos olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingEntity.ShiftName))
            {
                SetError("Vardiya adi bos olamaz!");
                return;
            }

            // Parse times
            if (!TimeSpan.TryParse(StartTimeText, out var startTime))
            {
                SetError("Gecersiz baslangic saati formati! (or: 08:00)");
                return;
            }
            
            if (!TimeSpan.TryParse(EndTimeText, out var endTime))
            {
                SetError("Gecersiz bitis saati formati! (or: 17:00)");
                return;
            }

            // Times are written to the entity before the hours check, so a failed save still
            // leaves the parsed times on EditingEntity.
            EditingEntity.StartTime = startTime;
            EditingEntity.EndTime = endTime;

            if (EditingEntity.WorkingHours <= 0)
            {
                SetError("Calisma saati 0'dan buyuk olmalidir!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Duplicate codes are found by exact equality. Whether case matters depends on the
            // database collation.
            if (IsNewRecord)
            {
                // Check for duplicate shift code
                var exists = await context.ShiftDefinitions
                    .AnyAsync(s => s.ShiftCode == EditingEntity.ShiftCode);
                
                if (exists)
                {
                    SetError("Bu vardiya kodu zaten kullanilmaktadir!");
                    return;
                }

                // A new shift without a lot-number letter takes the next one in turn (A, B, C, D...).
                if (EditingEntity.ShiftLetter == default)
                    EditingEntity.ShiftLetter = (char)('A' + await context.ShiftDefinitions.CountAsync());
                context.ShiftDefinitions.Add(EditingEntity);
                SuccessMessage = "Vardiya basariyla olusturuldu.";
            }
            else
            {
                // Check for duplicate excluding current record
                if (await context.ShiftDefinitions
                    .AnyAsync(s => s.ShiftCode == EditingEntity.ShiftCode && s.Id != EditingEntity.Id))
                {
                    SetError("Bu vardiya kodu baska bir kayit tarafindan kullanilmaktadir!");
                    return;
                }

                // Update attaches the detached EditingEntity by its key and marks its properties
                // as modified.
                context.ShiftDefinitions.Update(EditingEntity);
                SuccessMessage = "Vardiya basariyla guncellendi.";
            }

            await context.SaveChangesAsync();
            IsEditing = false;
            // Clearing the snapshot makes HasUnsavedChanges return false once the form closes.
            _snapshot.Clear();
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
        // A blank entity replaces the edited copy, and the cleared snapshot ends change tracking
        // for this session.
        EditingEntity = new ShiftDefinition();
        _snapshot.Clear();
        ClearError();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedItem == null) return;

        // The confirmation runs before the try block, so declining changes no state.
        var result = MessageBox.Show(
            $"'{SelectedItem.ShiftName}' vardiyasini silmek istediginizden emin misiniz?",
            "Silme Onayi",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning
        );

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is looked up again in a fresh context by Id. If it is already gone, nothing
            // is removed, but the list is still reloaded.
            var entity = await context.ShiftDefinitions.FindAsync(SelectedItem.Id);
            
            if (entity != null)
            {
                context.ShiftDefinitions.Remove(entity);
                await context.SaveChangesAsync();
                SuccessMessage = "Vardiya basariyla silindi.";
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
        // Advances only while rows remain past the current page. With PageSize 50 and TotalCount
        // 120, page 2 (100 < 120) can advance, but page 3 (150) cannot.
        if (CurrentPage * PageSize < TotalCount)
        {
            CurrentPage++;
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private async Task PreviousPageAsync()
    {
        if (CurrentPage > 1)
        {
            CurrentPage--;
            await LoadDataAsync();
        }
    }

    public static string FormatTimeSpan(TimeSpan time)
    {
        return time.ToString(@"hh\:mm");
    }

    /// <summary>
    /// The order of the tests matters. A start at 08:30 with 9 or more hours is "Ofis", but the
    /// same start with 8 hours falls to the next test and is "Gündüz". Starts at 03–06, 10–13 and
    /// 18–21 match no range and also return "Gündüz".
    /// </summary>
    public static string GetShiftType(ShiftDefinition shift)
    {
        // Determine shift type based on start time
        if (shift.StartTime.Hours >= 8 && shift.StartTime.Hours < 10 && shift.WorkingHours >= 9)
            return "Ofis";
        if (shift.StartTime.Hours >= 7 && shift.StartTime.Hours < 10)
            return "Gündüz";
        if (shift.StartTime.Hours >= 14 && shift.StartTime.Hours < 18)
            return "Akşam";
        if (shift.StartTime.Hours >= 22 || shift.StartTime.Hours < 3)
            return "Gece";
        
        return "Gündüz";
    }

    /// <summary>
    /// Any type without its own entry gets the same color as "Gündüz".
    /// </summary>
    public static string GetShiftTypeColor(ShiftDefinition shift)
    {
        var type = GetShiftType(shift);
        return type switch
        {
            "Gündüz" => "#FFC107",  // Amber
            "Akşam" => "#FF9800",   // Orange
            "Gece" => "#7B1FA2",    // Dark Purple
            "Ofis" => "#1976D2",    // Blue
            _ => "#FFC107"
        };
    }

    [RelayCommand]
    private void ViewDetails(ShiftDefinition? shift)
    {
        // The row passed in as the command parameter wins; without one, the current selection is
        // used.
        if (shift == null && SelectedItem == null) return;
        var item = shift ?? SelectedItem!;
        
        MessageBox.Show(
            $"Vardiya: {item.ShiftName}\n" +
            $"Kod: {item.ShiftCode}\n" +
            $"Baslangic: {item.StartTime:hh\\:mm}\n" +
            $"Bitis: {item.EndTime:hh\\:mm}\n" +
            $"Calisma Saati: {item.WorkingHours:N1} saat\n" +
            $"Durum: {(item.IsActive ? "Aktif" : "Pasif")}",
            "Vardiya Detaylari",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private async Task DuplicateAsync(ShiftDefinition? shift)
    {
        if (shift == null && SelectedItem == null) return;
        var item = shift ?? SelectedItem!;
        
        // The suffixes keep the code and name distinct from the source. SaveAsync still rejects
        // the copy if that suffixed code already exists.
        EditingEntity = new ShiftDefinition
        {
            ShiftCode = item.ShiftCode + "_KOPYA",
            ShiftName = item.ShiftName + " (Kopya)",
            StartTime = item.StartTime,
            EndTime = item.EndTime,
            WorkingHours = item.WorkingHours,
            BreakDurationMinutes = item.BreakDurationMinutes,
            IsActive = item.IsActive
        };
        StartTimeText = item.StartTime.ToString(@"hh\:mm");
        EndTimeText = item.EndTime.ToString(@"hh\:mm");
        
        // The copy is saved as a new row, so SaveAsync runs the insert path and its duplicate-code
        // check.
        IsNewRecord = true;
        IsEditing = true;
        CaptureSnapshot();
        await Task.CompletedTask;
    }

    [RelayCommand]
    private void AssignEmployees(ShiftDefinition? shift)
    {
        if (shift == null && SelectedItem == null) return;
        var item = shift ?? SelectedItem!;
        
        // Shows only an informational message naming the shift; no data is read or changed.
        MessageBox.Show(
            $"'{item.ShiftName}' vardiyasina personel atama sayfasi acilacak...",
            "Personel Ata",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void ViewWeeklySchedule(ShiftDefinition? shift)
    {
        if (shift == null && SelectedItem == null) return;
        var item = shift ?? SelectedItem!;
        
        // Like AssignEmployees, this only shows a message for the chosen shift.
        MessageBox.Show(
            $"'{item.ShiftName}' vardiyasi icin haftalik takvim goruntulenecek...",
            "Haftalik Takvim",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }
}
