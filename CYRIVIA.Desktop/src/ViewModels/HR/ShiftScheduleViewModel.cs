/*
 * Backs a month-by-employee shift grid, loading day columns, employee rows and one cell per
 * employee and day from the database, then letting the user paint shift options onto cells and
 * save them. LoadDataAsync builds DayColumns and EmployeeRows for SelectedMonth, clears the
 * pending-change set and recomputes the per-day summaries. AssignShift and
 * AssignToSelectedEmployees edit cells in place and record each one in _changed. SaveAsync turns
 * those cells back into dates using SelectedMonth and each cell's Day, writes one-day assignments
 * and reloads. Cells are produced only by loading, so editing and saving assume a load has run for
 * the month shown.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;

namespace CYRIVIA.Desktop.ViewModels.HR;

// ─── HELPER MODELS ───────────────────────────────────────────────────────────

public class ShiftDayColumn
{
    /// <summary>
    /// One-based day of the month; SaveAsync and RefreshSummaries rely on it matching
    /// ShiftDayCell.Day for the same column.
    /// </summary>
    public int Day { get; set; }
    public DateOnly Date { get; set; }
    /// <summary>
    /// This text is built from Day and never reads Date.
    /// </summary>
    public string DayNumber => Day.ToString();
    public string DayName { get; set; } = "";
    public bool IsSunday { get; set; }
    public bool IsSaturday { get; set; }
    public bool IsHoliday { get; set; }
    public string? HolidayName { get; set; }
    public bool IsToday { get; set; }
}

public partial class ShiftEmployeeRow : ObservableObject
{
    /// <summary>
    /// Read by AssignToSelectedEmployees to choose which rows get the current shift option.
    /// </summary>
    [ObservableProperty] private bool _isSelected;

    public int EmployeeId { get; set; }
    public string Name { get; set; } = "";
    public string? Department { get; set; }
    /// <summary>
    /// Holds one cell per day column, in column order, built by LoadDataAsync.
    /// </summary>
    public List<ShiftDayCell> DayCells { get; set; } = new();
}

public partial class ShiftDayCell : ObservableObject
{
    /// <summary>
    /// Together with SelectedMonth this gives the cell's date in SaveAsync
    /// (SelectedMonth.AddDays(Day - 1)), and RefreshSummaries groups cells by it.
    /// </summary>
    public int Day { get; set; }
    public int EmployeeId { get; set; }

    [ObservableProperty] private string _shiftCode = "";
    [ObservableProperty] private string _shiftName = "";
    /// <summary>
    /// Null means the cell has no shift. SaveAsync then only removes that day's one-day
    /// assignments, and TotalCount leaves the cell out.
    /// </summary>
    [ObservableProperty] private int? _shiftDefinitionId;

    public bool IsSunday { get; set; }
    public bool IsSaturday { get; set; }
    public bool IsHoliday { get; set; }
    /// <summary>
    /// Only Sundays lock a cell; Saturdays and holidays stay editable. IsSunday raises no
    /// notification, so changing it after binding refreshes neither this nor the brushes.
    /// </summary>
    public bool IsEditable => !IsSunday;

    public System.Windows.Media.SolidColorBrush BackgroundBrush
    {
        get
        {
            // A matched shift code always takes precedence over the day type. Sunday, then
            // holiday, then Saturday tints apply only to empty or unknown codes, so a Sunday
            // holiday gets the Sunday tint. Matching is exact: "İ" does not match "I". Each read
            // creates a new brush.
            return ShiftCode switch
            {
                "G" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 249, 196)),  // Sarı
                "A" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 224, 178)),  // Turuncu
                "N" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 190, 231)),  // Mor
                "O" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(187, 222, 251)),  // Mavi
                "İ" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 230, 201)),  // Yeşil
                "T" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 245, 245)),  // Gri
                _ => IsSunday ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(243, 229, 245)) :
                     IsHoliday ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(227, 242, 253)) :
                     IsSaturday ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 250, 250)) :
                     System.Windows.Media.Brushes.Transparent
            };
        }
    }

    public System.Windows.Media.SolidColorBrush ForegroundBrush
    {
        get
        {
            // Codes without a colour of their own fall back to the same grey as "T". LoadDataAsync
            // also uses this brush as the colour of each shift option.
            return ShiftCode switch
            {
                "G" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 127, 23)),
                "A" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(230, 92, 0)),
                "N" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(106, 27, 154)),
                "O" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(21, 101, 192)),
                "İ" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(46, 125, 50)),
                "T" => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 158, 158)),
                _ => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(158, 158, 158))
            };
        }
    }

    /// <summary>
    /// Both brushes are computed from ShiftCode and have no backing field, so this raises their
    /// change notifications; without it a cell keeps its old colours after its code changes.
    /// </summary>
    partial void OnShiftCodeChanged(string value)
    {
        OnPropertyChanged(nameof(BackgroundBrush));
        OnPropertyChanged(nameof(ForegroundBrush));
    }
}

/// <summary>
/// One choice in the shift picker. The appended "Temizle" entry has an empty Code and a null
/// ShiftDefinitionId, so choosing it clears cells.
/// </summary>
public class ShiftOption
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string TimeRange { get; set; } = "";
    public int? ShiftDefinitionId { get; set; }
    public System.Windows.Media.SolidColorBrush ColorBrush { get; set; } = System.Windows.Media.Brushes.Gray;
}

public class ShiftDailySummary
{
    public int Day { get; set; }
    /// <summary>
    /// Each count is the number of cells on that day whose code is the matching letter (G, A or N).
    /// </summary>
    public int MorningCount { get; set; }
    public int EveningCount { get; set; }
    public int NightCount { get; set; }
    public int TotalCount { get; set; }

    /// <summary>
    /// The letters follow the shift codes used for the counts, and TotalCount is left out. Counts
    /// of 3, 2 and 1 give "G:3 A:2 N:1".
    /// </summary>
    public string SummaryText => $"G:{MorningCount} A:{EveningCount} N:{NightCount}";
}

/// <summary>
/// Vardiya planlama: a month grid of employees × days. A cell shows the shift that applies to the
/// employee that day (the newest active assignment whose work days hold that weekday); picking a
/// shift option and clicking cells changes them, and saving writes each changed cell as a one-day
/// ShiftAssignment (a cleared cell removes that day's one-day assignments).
/// </summary>
public partial class ShiftScheduleViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Holds the edited cell objects from the current EmployeeRows. A cell edited twice is stored
    /// once, and LoadDataAsync empties the set because a reload replaces every cell.
    /// </summary>
    private readonly HashSet<ShiftDayCell> _changed = new();

    /// <summary>
    /// Always the first day of a month at midnight. Month navigation uses AddMonths, which keeps
    /// day 1, and loading and saving both count days from this value.
    /// </summary>
    [ObservableProperty] private DateTime _selectedMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private ObservableCollection<ShiftDayColumn> _dayColumns = new();
    [ObservableProperty] private ObservableCollection<ShiftEmployeeRow> _employeeRows = new();
    [ObservableProperty] private ObservableCollection<ShiftOption> _shiftOptions = new();
    [ObservableProperty] private ShiftOption? _selectedShiftOption;
    [ObservableProperty] private ObservableCollection<ShiftDailySummary> _dailySummaries = new();
    [ObservableProperty] private ObservableCollection<Department> _departments = new();
    [ObservableProperty] private Department? _selectedDepartment;
    [ObservableProperty] private bool _hasChanges;

    /// <summary>
    /// Formats with Turkish month names. MonthTitle is computed rather than stored, so
    /// OnSelectedMonthChanged has to raise its notification.
    /// </summary>
    public string MonthTitle => SelectedMonth.ToString("MMMM yyyy", new CultureInfo("tr-TR"));

    public override string RequiredPermissionCode => "HR.SHIFTS.SCHEDULE";

    public ShiftScheduleViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Vardiya Planlama", "Aylık personel vardiya çizelgesi", "CalendarClock")
    {
        _contextFactory = contextFactory;
    }

    partial void OnSelectedMonthChanged(DateTime value) => OnPropertyChanged(nameof(MonthTitle));

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            var first = SelectedMonth;
            // The last day of the month, e.g. for a 30-day month the next month's first day minus
            // one day is day 30. Its Day sets the column count.
            var last = first.AddMonths(1).AddDays(-1);

            // Shift options and departments load only on the first successful call. Definitions
            // added later appear only in a new instance of this view model.
            if (ShiftOptions.Count == 0)
            {
                var defs = await context.ShiftDefinitions.AsNoTracking().Where(d => d.IsActive && !d.IsDeleted)
                    .OrderBy(d => d.SortOrder).ThenBy(d => d.ShiftCode).ToListAsync();
                // Definitions are ordered by SortOrder, then code, with "Temizle" last. The
                // default selection is the first definition, or "Temizle" if none exist.
                ShiftOptions = new ObservableCollection<ShiftOption>(defs.Select(d => new ShiftOption
                {
                    Code = d.ShiftCode, Name = d.ShiftName, ShiftDefinitionId = d.Id,
                    TimeRange = $"{d.StartTime:hh\\:mm}-{d.EndTime:hh\\:mm}",
                    ColorBrush = new ShiftDayCell { ShiftCode = d.ShiftCode }.ForegroundBrush
                }).Append(new ShiftOption { Code = "", Name = "Temizle" }));
                SelectedShiftOption = ShiftOptions.FirstOrDefault();
                Departments = new ObservableCollection<Department>(await context.Departments.AsNoTracking()
                    .Where(d => d.IsActive).OrderBy(d => d.DepartmentName).ToListAsync());
            }

            // Takes holidays dated inside the month, plus recurring ones from any year that fall
            // in the same month number.
            var holidays = await context.PublicHolidays.AsNoTracking()
                .Where(h => h.IsActive && (h.Date >= first && h.Date <= last || h.IsRecurring && h.Date.Month == first.Month))
                .ToListAsync();
            var columns = Enumerable.Range(1, last.Day).Select(d =>
            {
                var date = first.AddDays(d - 1);
                // Matches on day of month only, so a recurring holiday from another year lands on
                // its own day number. If two holidays share a day, the first in the list wins.
                var holiday = holidays.FirstOrDefault(h => h.Date.Day == d);
                return new ShiftDayColumn
                {
                    Day = d, Date = DateOnly.FromDateTime(date), DayName = date.ToString("ddd", new CultureInfo("tr-TR")),
                    IsSunday = date.DayOfWeek == DayOfWeek.Sunday, IsSaturday = date.DayOfWeek == DayOfWeek.Saturday,
                    IsHoliday = holiday != null, HolidayName = holiday?.Name, IsToday = date == DateTime.Today
                };
            }).ToList();

            // Keeps employees whose employment overlaps the month: hired on or before the last day
            // and not terminated before the first.
            var employees = context.Employees.AsNoTracking().Include(e => e.Department)
                .Where(e => e.IsActive && !e.IsDeleted && e.HireDate <= last && (e.TerminationDate == null || e.TerminationDate >= first));
            if (SelectedDepartment != null)
            {
                // Copies the id into a local so the query uses its value at this moment.
                var departmentId = SelectedDepartment.Id;
                employees = employees.Where(e => e.DepartmentId == departmentId);
            }
            var employeeList = await employees.OrderBy(e => e.FirstName).ThenBy(e => e.LastName).ToListAsync();
            var ids = employeeList.Select(e => e.Id).ToList();
            // Takes assignments overlapping the month, newest EffectiveDate first and higher Id on
            // ties. The FirstOrDefault below therefore picks the most recent assignment that
            // covers a day.
            var assignments = await context.ShiftAssignments.AsNoTracking().Include(a => a.ShiftDefinition)
                .Where(a => ids.Contains(a.EmployeeId) && a.IsActive && !a.IsDeleted && a.EffectiveDate <= last && (a.EndDate == null || a.EndDate >= first))
                .OrderByDescending(a => a.EffectiveDate).ThenByDescending(a => a.Id).ToListAsync();

            EmployeeRows = new ObservableCollection<ShiftEmployeeRow>(employeeList.Select(e => new ShiftEmployeeRow
            {
                EmployeeId = e.Id, Name = e.FullName, Department = e.Department?.DepartmentName,
                DayCells = columns.Select(c =>
                {
                    var date = c.Date.ToDateTime(TimeOnly.MinValue);
                    // A one-day assignment saved on the 10th beats a long assignment starting on
                    // the 1st, because its EffectiveDate is later. A long assignment whose
                    // WorkDays leave out that weekday is skipped altogether.
                    var a = assignments.FirstOrDefault(x => x.EmployeeId == e.Id && x.EffectiveDate.Date <= date
                        && (x.EndDate == null || x.EndDate.Value.Date >= date) && GunUyar(x.WorkDays, date));
                    // With no matching assignment the cell gets an empty code and a null id, so
                    // its background comes from the day type.
                    return new ShiftDayCell
                    {
                        Day = c.Day, EmployeeId = e.Id, IsSunday = c.IsSunday, IsSaturday = c.IsSaturday, IsHoliday = c.IsHoliday,
                        ShiftCode = a?.ShiftDefinition?.ShiftCode ?? "",
                        ShiftName = a?.ShiftDefinition?.ShiftName ?? "", ShiftDefinitionId = a?.ShiftDefinitionId
                    };
                }).ToList()
            }));
            DayColumns = new ObservableCollection<ShiftDayColumn>(columns);
            // Unsaved edits are dropped here, including when the month or department changes,
            // because the cells they pointed to have been replaced.
            _changed.Clear();
            HasChanges = false;
            RefreshSummaries();
            // Set only on a successful load. After an exception the previous grid stays on screen
            // with the error message.
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Vardiya planı yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>WorkDays is a JSON list of weekdays 1 (Mon) … 7 (Sun); empty or unreadable means every day.</summary>
    private static bool GunUyar(string? workDays, DateTime date)
    {
        if (string.IsNullOrWhiteSpace(workDays)) return true;
        // Maps to 1 (Mon) … 7 (Sun). DayOfWeek counts Sunday as 0, so Sunday is moved to 7 and
        // Wednesday stays 3.
        var gunNo = date.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)date.DayOfWeek;
        try
        {
            var gunler = System.Text.Json.JsonSerializer.Deserialize<List<int>>(workDays);
            // A "null" JSON value or an empty list also counts as every day.
            return gunler is null || gunler.Count == 0 || gunler.Contains(gunNo);
        }
        catch { return true; }
    }

    [RelayCommand]
    private async Task PreviousMonthAsync()
    {
        // Navigating reloads at once, so unsaved edits in _changed are discarded.
        SelectedMonth = SelectedMonth.AddMonths(-1);
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextMonthAsync()
    {
        SelectedMonth = SelectedMonth.AddMonths(1);
        await LoadDataAsync();
    }

    /// <summary>Puts the chosen shift option on the cell (Sunday cells are not editable).</summary>
    [RelayCommand]
    private void AssignShift(ShiftDayCell? cell)
    {
        // Does nothing for a null or Sunday cell, or when no option is chosen. Assigning the same
        // shift again still marks the cell as changed.
        if (cell == null || !cell.IsEditable || SelectedShiftOption == null) return;
        cell.ShiftCode = SelectedShiftOption.Code;
        // Only the "Temizle" option has a null id, so this blanks the name for cleared cells.
        cell.ShiftName = SelectedShiftOption.ShiftDefinitionId == null ? "" : SelectedShiftOption.Name;
        cell.ShiftDefinitionId = SelectedShiftOption.ShiftDefinitionId;
        _changed.Add(cell);
        HasChanges = true;
        // Recomputed after every cell, so a bulk assignment rebuilds the summaries once per cell.
        RefreshSummaries();
    }

    /// <summary>Puts the chosen shift on every editable day of the selected employees' rows.</summary>
    [RelayCommand]
    private void AssignToSelectedEmployees()
    {
        // Sunday cells in selected rows are skipped by AssignShift's IsEditable check.
        foreach (var cell in EmployeeRows.Where(r => r.IsSelected).SelectMany(r => r.DayCells))
            AssignShift(cell);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // With nothing pending, returns without opening a context or changing any message.
        if (_changed.Count == 0) return;
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            foreach (var cell in _changed)
            {
                // Uses the SelectedMonth at save time. That matches the cells only because every
                // month change reloads and empties _changed.
                var date = SelectedMonth.AddDays(cell.Day - 1);
                // Finds only assignments that start and end on this exact day, whatever their
                // IsActive state. Longer ranges covering the day are left alone. The query is
                // tracked so that the edits below are saved.
                var tekGun = await context.ShiftAssignments
                    .Where(a => a.EmployeeId == cell.EmployeeId && !a.IsDeleted && a.EffectiveDate == date && a.EndDate == date)
                    .ToListAsync();
                // Soft-deletes the existing one-day rows before adding the new one, so saving a
                // cell again replaces its assignment instead of stacking a second one.
                foreach (var a in tekGun) { a.IsDeleted = true; a.IsActive = false; a.ModifiedDate = DateTime.UtcNow; }
                // A cleared cell adds nothing. After the reload it can show a longer assignment
                // that still covers the day, rather than staying empty.
                if (cell.ShiftDefinitionId is int defId)
                    context.ShiftAssignments.Add(new ShiftAssignment { EmployeeId = cell.EmployeeId, ShiftDefinitionId = defId, EffectiveDate = date, EndDate = date, IsActive = true });
            }
            // Called once per save, before SaveChangesAsync, with the month title and the number
            // of changed cells, e.g. "…, 5 hücre".
            context.Denetle("IK", "Update", "ShiftAssignments", null, $"Vardiya planı kaydedildi: {MonthTitle}, {_changed.Count} hücre");
            // All cell changes go through one SaveChangesAsync. If it throws, _changed is kept,
            // because only LoadDataAsync clears it, so the same edits can be saved again.
            await context.SaveChangesAsync();
            SetSuccess("Vardiya planı kaydedildi.");
            // The reload rebuilds the grid from the stored assignments and empties _changed.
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

    private void RefreshSummaries()
    {
        DailySummaries = new ObservableCollection<ShiftDailySummary>(DayColumns.Select(c =>
        {
            // Looks up each row's cell for this column by Day. Rows without such a cell are
            // skipped rather than counted.
            var cells = EmployeeRows.Select(r => r.DayCells.FirstOrDefault(x => x.Day == c.Day)).Where(x => x != null).ToList();
            return new ShiftDailySummary
            {
                Day = c.Day,
                MorningCount = cells.Count(x => x!.ShiftCode == "G"),
                EveningCount = cells.Count(x => x!.ShiftCode == "A"),
                NightCount = cells.Count(x => x!.ShiftCode == "N"),
                TotalCount = cells.Count(x => x!.ShiftDefinitionId != null)
            };
        }));
    }
}
