/*
 * Drives an attendance page that loads active employees, attendance records, overtime entries,
 * date-range statistics and stored monthly summaries, and offers commands to create, edit, mark
 * deleted, approve and reject them. Every read goes through LoadDataAsync, which applies the
 * filter properties (date range, employee, status, search text) and refills the bound collections.
 * Each write command opens its own short-lived context, saves, then calls LoadDataAsync before
 * setting SuccessMessage. Edits are made on copies held in EditingRecord and EditingOvertime, and
 * IsNewRecord decides whether a save inserts or updates. Monthly summaries are computed for one
 * employee and the month of StartDate, then stored.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.HR;

/// <summary>
/// Puantaj (Attendance) ViewModel
/// Devam takibi, mesai yönetimi, aylık özet hesaplama
/// </summary>
public partial class AttendanceViewModel : PageViewModel
{
    /// <summary>
    /// Each operation creates its own context from this factory and disposes it with await using,
    /// so no context or tracked entity outlives a single command.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<AttendanceRecord> _attendanceRecords;

    [ObservableProperty]
    private AttendanceRecord? _selectedRecord;

    [ObservableProperty]
    private ObservableCollection<Overtime> _overtimes;

    [ObservableProperty]
    private Overtime? _selectedOvertime;

    [ObservableProperty]
    private ObservableCollection<MonthlyAttendanceSummary> _summaries;

    /// <summary>
    /// A copy that the edit form binds to, not the grid row itself. Changes reach the database only
    /// through SaveRecordAsync, and CancelEdit discards them by replacing the instance.
    /// </summary>
    [ObservableProperty]
    private AttendanceRecord _editingRecord;

    [ObservableProperty]
    private Overtime _editingOvertime;

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// One flag shared by record and overtime editing. Whichever of NewRecord, EditRecord,
    /// NewOvertime, EditOvertime or CreateOvertimeRequest ran last decides whether the next save
    /// inserts or updates.
    /// </summary>
    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private bool _isEditingOvertime;

    [ObservableProperty]
    private string _searchText;

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// Besides bounding the record and overtime lists, its year and month choose the month that the
    /// summaries load and CalculateMonthlySummaryAsync use.
    /// </summary>
    [ObservableProperty]
    private DateTime _startDate;

    [ObservableProperty]
    private DateTime _endDate;

    /// <summary>
    /// Null means all employees in the lists and summaries. CalculateMonthlySummaryAsync needs a
    /// value here.
    /// </summary>
    [ObservableProperty]
    private int? _selectedEmployeeId;

    [ObservableProperty]
    private AttendanceStatus? _selectedStatus;

    // Istatistikler
    [ObservableProperty]
    private int _totalRecords;

    [ObservableProperty]
    private int _presentCount;

    [ObservableProperty]
    private int _absentCount;

    [ObservableProperty]
    private int _lateCount;

    /// <summary>
    /// Summed over every record in the date range. The employee, status and search filters do not
    /// narrow it.
    /// </summary>
    [ObservableProperty]
    private decimal _totalWorkHours;

    /// <summary>
    /// Only overtime entries with Approved status inside the date range add to this.
    /// </summary>
    [ObservableProperty]
    private decimal _totalOvertimeHours;

    /// <summary>
    /// Counted over all pending overtime entries, with no date or employee limit.
    /// </summary>
    [ObservableProperty]
    private int _pendingOvertimes;

    [ObservableProperty]
    private ObservableCollection<Employee> _employees;

    /// <summary>
    /// Gerekli izin kodu (Sidebar visibility icin)
    /// </summary>
    public override string? RequiredPermissionCode => "HR.ATTENDANCE.VIEW";

    /// <summary>
    /// A new sequence is built each time the getter runs. The nullable item type lets the "Tümü"
    /// entry stand for no filter, matching the nullable SelectedStatus.
    /// </summary>
    public IEnumerable<EnumDisplayItem<AttendanceStatus?>> StatusOptions =>
        EnumExtensions.GetDisplayItemsWithAll<AttendanceStatus>("Tümü");

    public IEnumerable<EnumDisplayItem<OvertimeType?>> OvertimeTypeOptions =>
        EnumExtensions.GetDisplayItemsWithAll<OvertimeType>("Tümü");

    public IEnumerable<EnumDisplayItem<OvertimeStatus?>> OvertimeStatusOptions =>
        EnumExtensions.GetDisplayItemsWithAll<OvertimeStatus>("Tümü");

    public AttendanceViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Puantaj", "Personel devam takibi ve mesai yonetimi", "ClockCheck")
    {
        _attendanceRecords = [];
        _overtimes = [];
        _summaries = [];
        _editingRecord = new AttendanceRecord();
        _editingOvertime = new Overtime();
        _searchText = string.Empty;
        // Subtracting today's day number less one gives the first of the month. Example: on the
        // 17th, AddDays(-16) lands on the 1st. ClearFiltersAsync uses the same expression.
        _startDate = DateTime.Today.AddDays(-DateTime.Today.Day + 1); // Ayin basi
        _endDate = DateTime.Today;
        _employees = [];
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            // ClearError and the reset of SuccessMessage below also run when a save command calls
            // this method. That is why those commands set their success text only after this call
            // returns.
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // One context serves all the loads below, so they run one after another on it.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Load employees
            var employees = await context.Employees
                .Where(e => e.IsActive)
                .OrderBy(e => e.FirstName)
                .ThenBy(e => e.LastName)
                .AsNoTracking()
                .ToListAsync();
            // The fresh list of employees goes to AcilirListe.Tazele along with the current
            // collection, a key selector and a setter that can replace Employees.
            AcilirListe.Tazele(Employees, employees, x => x.Id, k => Employees = k);

            // The loads run in sequence because they share one context, and EF Core does not allow
            // concurrent operations on the same context.
            await LoadAttendanceRecordsAsync(context);
            await LoadOvertimesAsync(context);
            await LoadStatisticsAsync(context);
            // The monthly summaries of StartDate's month, the month CalculateMonthlySummary uses.
            Summaries = new ObservableCollection<MonthlyAttendanceSummary>(await context.MonthlyAttendanceSummaries.AsNoTracking()
                .Where(s => s.Year == StartDate.Year && s.Month == StartDate.Month && (SelectedEmployeeId == null || s.EmployeeId == SelectedEmployeeId))
                .ToListAsync());
        }
        catch (Exception ex)
        {
            // Any failure in the loads ends up here as an error message and is not rethrown, so a
            // calling command carries on after this method returns.
            SetError($"Puantaj verileri yuklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadAttendanceRecordsAsync(CyriviaDbContext context)
    {
        // Same inclusive date range and employee filter as the overtimes, plus the status filter
        // and the name/code search.
        var query = context.AttendanceRecords
            .Include(ar => ar.Employee)
            .Include(ar => ar.ShiftDefinition)
            .AsNoTracking()
            .Where(ar => ar.Date >= StartDate && ar.Date <= EndDate);

        // Each filter is added only when set, so null or blank values leave the query unfiltered
        // on that field.
        if (SelectedEmployeeId.HasValue)
            query = query.Where(ar => ar.EmployeeId == SelectedEmployeeId.Value);
        if (SelectedStatus.HasValue)
            query = query.Where(ar => ar.Status == SelectedStatus.Value);
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // The term is lowered once here, and each column is lowered inside the query, so the
            // match ignores case. An employee counts when any of first name, last name or code
            // contains the text.
            var search = SearchText.ToLowerInvariant();
            query = query.Where(ar => ar.Employee != null && (ar.Employee.FirstName.ToLower().Contains(search)
                || ar.Employee.LastName.ToLower().Contains(search) || ar.Employee.EmployeeCode.ToLower().Contains(search)));
        }

        // Newest dates come first, and within a date records sort by first name.
        var records = await query
            .OrderByDescending(ar => ar.Date)
            .ThenBy(ar => ar.Employee!.FirstName)
            .ToListAsync();

        // The same collection instance is cleared and refilled, so controls bound to it stay
        // attached. The explicit property change notice below is raised as well.
        AttendanceRecords.Clear();
        foreach (var r in records)
        {
            AttendanceRecords.Add(r);
        }
        OnPropertyChanged(nameof(AttendanceRecords));
    }

    private async Task LoadOvertimesAsync(CyriviaDbContext context)
    {
        // Only the date range and employee filter apply here. Status and search text do not affect
        // overtimes.
        var query = context.Overtimes
            .Include(o => o.Employee)
            .AsNoTracking()
            .Where(o => o.Date >= StartDate && o.Date <= EndDate);

        if (SelectedEmployeeId.HasValue)
        {
            query = query.Where(o => o.EmployeeId == SelectedEmployeeId.Value);
        }

        var overtimes = await query
            .OrderByDescending(o => o.Date)
            .ThenBy(o => o.Employee.FirstName)
            .ToListAsync();

        Overtimes.Clear();
        foreach (var ot in overtimes)
        {
            Overtimes.Add(ot);
        }
        OnPropertyChanged(nameof(Overtimes));
    }

    private async Task LoadStatisticsAsync(CyriviaDbContext context)
    {
        // This query has no Include and no tracking needs; it serves only as a base for the
        // server-side counts and sum below. Each CountAsync or SumAsync is a separate database
        // round trip.
        var recordsInRange = context.AttendanceRecords
            .Where(ar => ar.Date >= StartDate && ar.Date <= EndDate);

        TotalRecords = await recordsInRange.CountAsync();
        PresentCount = await recordsInRange.CountAsync(ar => ar.Status == AttendanceStatus.Present);
        AbsentCount = await recordsInRange.CountAsync(ar => ar.Status == AttendanceStatus.Absent);
        LateCount = await recordsInRange.CountAsync(ar => ar.Status == AttendanceStatus.Late);
        TotalWorkHours = await recordsInRange.SumAsync(ar => ar.WorkHours);

        // Only the Hours of approved entries are summed, so pending and rejected requests do not
        // raise this total.
        TotalOvertimeHours = await context.Overtimes
            .Where(o => o.Date >= StartDate && o.Date <= EndDate && o.Status == OvertimeStatus.Approved)
            .SumAsync(o => o.Hours);

        // No date condition, so the number covers every pending request in the database.
        PendingOvertimes = await context.Overtimes
            .CountAsync(o => o.Status == OvertimeStatus.Pending);
    }

    [RelayCommand]
    public async Task ApplyFiltersAsync()
    {
        // Filtering is done in the database queries, so applying filters is just a full reload
        // with the current property values.
        await LoadDataAsync();
    }

    [RelayCommand]
    public async Task ClearFiltersAsync()
    {
        // These restore the constructor's defaults: first of the current month to today, no
        // employee, no status and no search text.
        StartDate = DateTime.Today.AddDays(-DateTime.Today.Day + 1);
        EndDate = DateTime.Today;
        SelectedEmployeeId = null;
        SelectedStatus = null;
        SearchText = string.Empty;
        await LoadDataAsync();
    }

    [RelayCommand]
    public void NewRecord()
    {
        // The defaults describe an 08:00 to 17:00 day. Save recomputes WorkHours from the times
        // and BreakMinutes, so the 8 here is only shown until then.
        EditingRecord = new AttendanceRecord
        {
            Date = DateTime.Today,
            Status = AttendanceStatus.Present,
            CheckInTime = new TimeSpan(8, 0, 0),
            CheckOutTime = new TimeSpan(17, 0, 0),
            WorkHours = 8,
            IsActive = true,
            Source = "Manual"
        };
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    public void EditRecord()
    {
        if (SelectedRecord == null) return;
        // Field-by-field copy so that edits in the form do not change the row in the grid. The
        // Employee and ShiftDefinition navigation objects are not copied, only their ids.
        EditingRecord = new AttendanceRecord
        {
            Id = SelectedRecord.Id,
            EmployeeId = SelectedRecord.EmployeeId,
            Date = SelectedRecord.Date,
            ShiftDefinitionId = SelectedRecord.ShiftDefinitionId,
            CheckInTime = SelectedRecord.CheckInTime,
            CheckOutTime = SelectedRecord.CheckOutTime,
            BreakMinutes = SelectedRecord.BreakMinutes,
            WorkHours = SelectedRecord.WorkHours,
            OvertimeHours = SelectedRecord.OvertimeHours,
            LateMinutes = SelectedRecord.LateMinutes,
            EarlyLeaveMinutes = SelectedRecord.EarlyLeaveMinutes,
            Status = SelectedRecord.Status,
            StatusReason = SelectedRecord.StatusReason,
            Notes = SelectedRecord.Notes,
            IsActive = SelectedRecord.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    public async Task SaveRecordAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // WorkHours is derived only when both times are present; otherwise the value typed in
            // the form is kept. Example: 08:00 to 17:00 with BreakMinutes 60 gives 9 - 1 = 8
            // hours.
            if (EditingRecord.CheckInTime.HasValue && EditingRecord.CheckOutTime.HasValue)
            {
                var workTime = EditingRecord.CheckOutTime.Value - EditingRecord.CheckInTime.Value;
                EditingRecord.WorkHours = (decimal)workTime.TotalHours - (EditingRecord.BreakMinutes / 60m);
            }

            if (IsNewRecord)
            {
                EditingRecord.CreatedDate = DateTime.Now;
                // The edited instance itself is added to the new context and becomes the inserted
                // row.
                context.AttendanceRecords.Add(EditingRecord);
            }
            else
            {
                // Updates load the row and copy each field onto it, so only the listed fields are
                // written. If no row has that Id, nothing is changed.
                var record = await context.AttendanceRecords.FindAsync(EditingRecord.Id);
                if (record != null)
                {
                    record.EmployeeId = EditingRecord.EmployeeId;
                    record.Date = EditingRecord.Date;
                    record.ShiftDefinitionId = EditingRecord.ShiftDefinitionId;
                    record.CheckInTime = EditingRecord.CheckInTime;
                    record.CheckOutTime = EditingRecord.CheckOutTime;
                    record.BreakMinutes = EditingRecord.BreakMinutes;
                    record.WorkHours = EditingRecord.WorkHours;
                    record.OvertimeHours = EditingRecord.OvertimeHours;
                    record.LateMinutes = EditingRecord.LateMinutes;
                    record.EarlyLeaveMinutes = EditingRecord.EarlyLeaveMinutes;
                    record.Status = EditingRecord.Status;
                    record.StatusReason = EditingRecord.StatusReason;
                    record.Notes = EditingRecord.Notes;
                    record.IsActive = EditingRecord.IsActive;
                    record.ModifiedDate = DateTime.Now;
                }
            }

            await context.SaveChangesAsync();
            // Closing the form before the reload lets the refreshed grid show at once. IsNewRecord
            // is still unchanged at the message line below, since LoadDataAsync does not touch it.
            IsEditing = false;
            await LoadDataAsync();
            // Set after LoadDataAsync, because that method clears SuccessMessage at its start.
            SuccessMessage = IsNewRecord ? "Kayit olusturuldu" : "Kayit guncellendi";
        }
        catch (Exception ex)
        {
            SetError($"Kayit yapilirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void CancelEdit()
    {
        IsEditing = false;
        IsEditingOvertime = false;
        // Fresh instances keep values from the cancelled edit out of the next form. Both editors
        // are reset whichever one was open.
        EditingRecord = new AttendanceRecord();
        EditingOvertime = new Overtime();
    }

    [RelayCommand]
    public async Task DeleteRecordAsync()
    {
        if (SelectedRecord == null) return;

        // The user must confirm with Yes before any database work starts; any other answer returns
        // without change.
        var result = MessageBox.Show(
            $"{SelectedRecord.Date:dd.MM.yyyy} tarihli devam kaydini silmek istediginize emin misiniz?",
            "Silme Onay",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The row is found again by Id in a new context, since SelectedRecord comes from a
            // no-tracking query.
            var record = await context.AttendanceRecords.FindAsync(SelectedRecord.Id);
            if (record != null)
            {
                // The row is flagged with IsDeleted and kept, rather than removed from the table.
                record.IsDeleted = true;
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
            SuccessMessage = "Kayit silindi";
        }
        catch (Exception ex)
        {
            SetError($"Silme islemi basarisiz: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public void NewOvertime()
    {
        // Defaults to a weekday request from 17:00 to 19:00 with a 1.5 multiplier and Pending
        // status. RequestedAt is stamped when the form opens, not when it is saved.
        EditingOvertime = new Overtime
        {
            Date = DateTime.Today,
            Type = OvertimeType.Weekday,
            Status = OvertimeStatus.Pending,
            Multiplier = 1.5m,
            StartTime = new TimeSpan(17, 0, 0),
            EndTime = new TimeSpan(19, 0, 0),
            Hours = 2,
            IsActive = true,
            RequestedAt = DateTime.Now
        };
        IsEditingOvertime = true;
        // Shares the flag with attendance editing, so SaveOvertimeAsync inserts this entry.
        IsNewRecord = true;
    }

    [RelayCommand]
    public void EditOvertime()
    {
        if (SelectedOvertime == null) return;
        EditingOvertime = new Overtime
        {
            Id = SelectedOvertime.Id,
            EmployeeId = SelectedOvertime.EmployeeId,
            Date = SelectedOvertime.Date,
            StartTime = SelectedOvertime.StartTime,
            EndTime = SelectedOvertime.EndTime,
            Hours = SelectedOvertime.Hours,
            Type = SelectedOvertime.Type,
            Status = SelectedOvertime.Status,
            Multiplier = SelectedOvertime.Multiplier,
            Reason = SelectedOvertime.Reason,
            Notes = SelectedOvertime.Notes,
            IsActive = SelectedOvertime.IsActive
        };
        IsNewRecord = false;
        IsEditingOvertime = true;
    }

    [RelayCommand]
    public async Task SaveOvertimeAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Hours are always recomputed from the times, overwriting any typed value. Example:
            // 17:00 to 19:00 gives 2.0 and 17:30 to 20:00 gives 2.5.
            var hours = (decimal)(EditingOvertime.EndTime - EditingOvertime.StartTime).TotalHours;
            EditingOvertime.Hours = hours;

            if (IsNewRecord)
            {
                EditingOvertime.CreatedDate = DateTime.Now;
                context.Overtimes.Add(EditingOvertime);
            }
            else
            {
                var ot = await context.Overtimes.FindAsync(EditingOvertime.Id);
                if (ot != null)
                {
                    ot.EmployeeId = EditingOvertime.EmployeeId;
                    ot.Date = EditingOvertime.Date;
                    ot.StartTime = EditingOvertime.StartTime;
                    ot.EndTime = EditingOvertime.EndTime;
                    ot.Hours = EditingOvertime.Hours;
                    ot.Type = EditingOvertime.Type;
                    ot.Status = EditingOvertime.Status;
                    ot.Multiplier = EditingOvertime.Multiplier;
                    ot.Reason = EditingOvertime.Reason;
                    ot.Notes = EditingOvertime.Notes;
                    ot.IsActive = EditingOvertime.IsActive;
                    ot.ModifiedDate = DateTime.Now;
                }
            }

            await context.SaveChangesAsync();
            IsEditingOvertime = false;
            await LoadDataAsync();
            // As in SaveRecordAsync, the message comes after the reload, which would otherwise
            // clear it.
            SuccessMessage = IsNewRecord ? "Mesai talebi olusturuldu" : "Mesai talebi guncellendi";
        }
        catch (Exception ex)
        {
            SetError($"Mesai kaydedilirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task ApproveOvertimeAsync()
    {
        if (SelectedOvertime == null) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            var ot = await context.Overtimes.FindAsync(SelectedOvertime.Id);
            if (ot != null)
            {
                // Approval stamps ApprovedAt. From now on this entry's Hours count toward
                // TotalOvertimeHours when its date is in range.
                ot.Status = OvertimeStatus.Approved;
                ot.ApprovedAt = DateTime.Now;
                ot.ModifiedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
            SuccessMessage = "Mesai talebi onaylandi";
        }
        catch (Exception ex)
        {
            SetError($"Onaylama basarisiz: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task RejectOvertimeAsync()
    {
        if (SelectedOvertime == null) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            var ot = await context.Overtimes.FindAsync(SelectedOvertime.Id);
            if (ot != null)
            {
                // Rejection only changes the status and ModifiedDate; no approval time is written.
                ot.Status = OvertimeStatus.Rejected;
                ot.ModifiedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
            SuccessMessage = "Mesai talebi reddedildi";
        }
        catch (Exception ex)
        {
            SetError($"Reddetme basarisiz: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task CalculateMonthlySummaryAsync()
    {
        // A summary belongs to one employee, so the command stops with an error when none is
        // chosen.
        if (!SelectedEmployeeId.HasValue)
        {
            SetError("Lutfen bir personel secin");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Only the month of StartDate is summarised, whatever EndDate is.
            var year = StartDate.Year;
            var month = StartDate.Month;
            var firstDay = new DateTime(year, month, 1);
            // One month past the first day, less one day, gives the month's last day. Example:
            // February 2024 gives firstDay 2024-02-01 and lastDay 2024-02-29.
            var lastDay = firstDay.AddMonths(1).AddDays(-1);

            var records = await context.AttendanceRecords
                .Where(ar => ar.EmployeeId == SelectedEmployeeId.Value
                    && ar.Date >= firstDay
                    && ar.Date <= lastDay)
                .ToListAsync();

            // At most one summary is kept per employee, year and month. An existing one is loaded
            // tracked and updated in place, so SaveChangesAsync writes the new totals.
            var existing = await context.MonthlyAttendanceSummaries
                .FirstOrDefaultAsync(mas => mas.EmployeeId == SelectedEmployeeId.Value
                    && mas.Year == year
                    && mas.Month == month);

            var summary = existing ?? new MonthlyAttendanceSummary
            {
                EmployeeId = SelectedEmployeeId.Value,
                Year = year,
                Month = month,
                IsActive = true,
                CreatedDate = DateTime.Now
            };

            // The counts and sums run in memory over the month's records. With no records, every
            // total is 0.
            summary.PresentDays = records.Count(r => r.Status == AttendanceStatus.Present);
            summary.AbsentDays = records.Count(r => r.Status == AttendanceStatus.Absent);
            summary.LateDays = records.Count(r => r.Status == AttendanceStatus.Late);
            summary.EarlyLeaveDays = records.Count(r => r.Status == AttendanceStatus.EarlyLeave);
            summary.HalfDays = records.Count(r => r.Status == AttendanceStatus.HalfDay);
            summary.LeaveDays = records.Count(r => r.Status == AttendanceStatus.OnLeave);
            summary.HolidayDays = records.Count(r => r.Status == AttendanceStatus.Holiday);
            summary.WeekendDays = records.Count(r => r.Status == AttendanceStatus.Weekend);
            summary.TotalWorkHours = records.Sum(r => r.WorkHours);
            summary.TotalOvertimeHours = records.Sum(r => r.OvertimeHours);
            summary.TotalLateMinutes = records.Sum(r => r.LateMinutes);
            summary.TotalEarlyLeaveMinutes = records.Sum(r => r.EarlyLeaveMinutes);
            // Weekdays of the month less the entered public holidays. Example: December 2026 has
            // 23 weekdays; with 2 holidays on weekdays it gives 21.
            var holidays = await context.PublicHolidays.AsNoTracking()
                .Where(h => h.IsActive && (h.Date >= firstDay && h.Date <= lastDay || h.IsRecurring && h.Date.Month == month))
                .Select(h => h.Date.Day).ToListAsync();
            // Range(0, lastDay.Day) yields offsets 0 to the last day minus one, one for each
            // calendar day of the month.
            summary.WorkingDays = Enumerable.Range(0, lastDay.Day).Select(d => firstDay.AddDays(d))
                .Count(d => !d.IsWeekend() && !holidays.Contains(d.Day));
            // The decimal cast comes before the division, so this is not integer division.
            // Example: 18 Present of 21 working days gives 85.71. Only Present counts, so Late and
            // HalfDay days lower the rate. The zero guard keeps a month with no working day from
            // dividing by zero.
            summary.AttendanceRate = summary.WorkingDays > 0
                ? (decimal)summary.PresentDays / summary.WorkingDays * 100
                : 0;
            summary.CalculatedAt = DateTime.Now;

            // New summaries are added to the context. An existing one is already tracked, so only
            // its ModifiedDate needs setting.
            if (existing == null)
            {
                context.MonthlyAttendanceSummaries.Add(summary);
            }
            else
            {
                summary.ModifiedDate = DateTime.Now;
            }

            await context.SaveChangesAsync();
            // The reload refreshes Summaries for the same month and employee, so the stored result
            // shows at once.
            await LoadDataAsync();
            SuccessMessage = $"{year}/{month} donemi ozeti hesaplandi";
        }
        catch (Exception ex)
        {
            SetError($"Ozet hesaplanirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void AddLateReason(AttendanceRecord? record)
    {
        // A row passed as command parameter takes precedence over the grid selection. The method
        // returns when neither is set.
        if (record == null && SelectedRecord == null) return;
        var target = record ?? SelectedRecord;
        if (target == null) return;

        // This only shows a message with the record's details; nothing is saved.
        MessageBox.Show(
            $"'{target.Employee?.FullName}' icin gec kalma sebebi eklenecek...\n" +
            $"Tarih: {target.Date:dd.MM.yyyy}\n" +
            $"Gec Kalma: {target.LateMinutes} dakika",
            "Gec Kalma Sebebi",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void CreateOvertimeRequest(AttendanceRecord? record)
    {
        if (record == null && SelectedRecord == null) return;
        var target = record ?? SelectedRecord;
        if (target == null) return;

        // Pre-fills the overtime form for the target record's employee and date, with the same
        // defaults as NewOvertime.
        EditingOvertime = new Overtime
        {
            EmployeeId = target.EmployeeId,
            Date = target.Date,
            Type = OvertimeType.Weekday,
            Status = OvertimeStatus.Pending,
            Multiplier = 1.5m,
            StartTime = new TimeSpan(17, 0, 0),
            EndTime = new TimeSpan(19, 0, 0),
            Hours = 2,
            IsActive = true,
            RequestedAt = DateTime.Now
        };
        IsEditingOvertime = true;
        IsNewRecord = true;
    }

    [RelayCommand]
    private void AddAbsenceExcuse(AttendanceRecord? record)
    {
        if (record == null && SelectedRecord == null) return;
        var target = record ?? SelectedRecord;
        if (target == null) return;

        MessageBox.Show(
            $"'{target.Employee?.FullName}' icin mazeret eklenecek...\n" +
            $"Tarih: {target.Date:dd.MM.yyyy}",
            "Mazeret Ekle",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    [RelayCommand]
    private void Delete()
    {
        if (SelectedRecord == null) return;
        // DeleteRecordCommand is the command generated from DeleteRecordAsync. Execute starts it
        // without awaiting, so the confirmation and deletion run from there.
        DeleteRecordCommand.Execute(null);
    }

    /// <summary>Excel aktarım olayı - View handle eder</summary>
    public event Action? ExportToExcelRequested;

    [RelayCommand]
    private void ExportExcel()
    {
        // An empty grid is reported to the user and the event is not raised.
        if (AttendanceRecords.Count == 0)
        {
            MessageBox.Show("Dışa aktarılacak kayıt yok.", "Excel", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Trigger event - View will handle Excel export and save
        ExportToExcelRequested?.Invoke();
    }
}
