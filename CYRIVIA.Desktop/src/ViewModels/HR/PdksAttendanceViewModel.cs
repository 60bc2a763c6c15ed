/*
 * Drives an attendance grid page. `LoadDataAsync` fetches a month or a week of per-employee punch
 * data from `PdksDataService` and turns it into day columns and employee rows. Each row holds one
 * cell per day, and the header totals are summed as the rows are built. The navigation, view-mode
 * and filter commands change `Year`, `Month`, `ViewMode`, `WeekStart` or the filters and then call
 * `LoadDataAsync` again, which also refreshes the sync line and the SGK violation count. Every
 * service is optional and each command checks the one it needs. The Excel export writes the grid
 * already loaded in memory, while the sync and APHB commands hand their work to their services.
 */
using System.Collections.ObjectModel;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Win32;
using CYRIVIA.Infrastructure.Pdks.Services;
using CYRIVIA.Infrastructure.Pdks.Entities;

namespace CYRIVIA.Desktop.ViewModels.HR;

public partial class PdksAttendanceViewModel : PageViewModel
{
    /// <summary>
    /// Each service may be null. A command whose service is missing returns early or reports an
    /// error instead of failing.
    /// </summary>
    private readonly PdksDataService? _dataService;
    private readonly PdksSyncService? _syncService;
    private readonly SgkComplianceService? _sgkService;
    private readonly AphbReportService? _aphbService;
    /// <summary>
    /// Set once from the data service at construction. `LoadDataAsync` checks this flag together
    /// with `_dataService` itself.
    /// </summary>
    private readonly bool _isServiceAvailable;

    /// <summary>
    /// `Year` and `Month` give the period to load. The month-stepping branches keep `Month` within
    /// 1..12 by wrapping into the neighbouring year.
    /// </summary>
    [ObservableProperty] private int _year;
    [ObservableProperty] private int _month;
    /// <summary>
    /// The code compares `ViewMode` only against "weekly" and "monthly". `WeekStart` is a
    /// yyyy-MM-dd string for the week's Monday and is null after switching to monthly.
    /// </summary>
    [ObservableProperty] private string _viewMode = "monthly";
    [ObservableProperty] private string? _weekStart;
    [ObservableProperty] private string _periodTitle = "";
    /// <summary>
    /// Both filters are passed to `LoadGridAsync` as they stand. `ClearFiltersAsync` resets both to
    /// null.
    /// </summary>
    [ObservableProperty] private PdksEmployeeType? _selectedEmployeeType;
    [ObservableProperty] private string? _selectedDepartment;
    [ObservableProperty] private ObservableCollection<string> _departments = [];
    [ObservableProperty] private ObservableCollection<PdksDayColumn> _dayColumns = [];
    [ObservableProperty] private ObservableCollection<PdksEmployeeRow> _employees = [];
    [ObservableProperty] private int _totalEmployees;
    [ObservableProperty] private int _totalWorkDays;
    [ObservableProperty] private string _totalHoursText = "0:00";
    /// <summary>
    /// Filled with the sum of every employee's `LateDays`, so it is a late-day count rather than a
    /// separate anomaly tally.
    /// </summary>
    [ObservableProperty] private int _totalAnomalies;
    [ObservableProperty] private bool _isDayDetailOpen;
    [ObservableProperty] private PdksDayDetail? _dayDetail;
    [ObservableProperty] private bool _isConnected;
    [ObservableProperty] private string? _connectionError;
    [ObservableProperty] private string? _lastSyncInfo;
    [ObservableProperty] private bool _isSyncing;
    [ObservableProperty] private int _sgkViolationCount;
    [ObservableProperty] private ObservableCollection<SgkViolationDisplayItem> _sgkViolations = [];
    [ObservableProperty] private bool _showViolationPanel;
    /// <summary>
    /// Compared with each violation's `Severity` string, or "All" to keep everything. It is read
    /// only when `ShowSgkViolationsAsync` builds the list, so changing it does not refresh a list
    /// already shown.
    /// </summary>
    [ObservableProperty] private string _violationFilter = "All";

    public PdksAttendanceViewModel(
        PdksDataService? dataService = null,
        PdksSyncService? syncService = null,
        SgkComplianceService? sgkService = null,
        AphbReportService? aphbService = null)
        : base("PDKS Puantaj", "Personel devam kontrol sistemi", "Fingerprint")
    {
        _dataService = dataService;
        _syncService = syncService;
        _sgkService = sgkService;
        _aphbService = aphbService;
        _isServiceAvailable = dataService != null;

        // The starting period is the current month, written straight to the backing fields, so
        // construction raises no change notifications and loads nothing.
        var now = DateTime.Now;
        _year = now.Year;
        _month = now.Month;
    }

    public override string RequiredPermissionCode => "HR.PDKS.VIEW";

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        // With no data service the page only shows a connection error. `IsLoading` and the
        // existing grid are left untouched.
        if (!_isServiceAvailable || _dataService == null)
        {
            IsConnected = false;
            ConnectionError = "PDKS veritabanı bağlantısı yapılandırılmamış. appsettings.json dosyasında PdksConnection ayarını kontrol edin.";
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            ConnectionError = null;

            // The grid is requested with every current period and filter value at once.
            var grid = await _dataService.LoadGridAsync(Year, Month, ViewMode, WeekStart, SelectedEmployeeType, SelectedDepartment);

            IsConnected = true;
            PeriodTitle = grid.PeriodTitle;

            // Convert day columns
            var dayColumns = new ObservableCollection<PdksDayColumn>();
            // Columns are copied into new view-side objects and the collection is replaced whole,
            // so the bound view sees a single property change.
            foreach (var dc in grid.DayColumns)
            {
                dayColumns.Add(new PdksDayColumn
                {
                    Day = dc.Day,
                    Date = dc.Date,
                    DayName = dc.DayName,
                    IsSunday = dc.IsSunday,
                    IsSaturday = dc.IsSaturday,
                    IsHoliday = dc.IsHoliday,
                    HolidayName = dc.HolidayName,
                    IsToday = dc.IsToday
                });
            }
            DayColumns = dayColumns;

            // Convert employee rows
            var employees = new ObservableCollection<PdksEmployeeRow>();
            var totalLateDays = 0;
            var totalMinutes = 0;
            var totalWorkDays = 0;

            // Totals are summed per employee while the rows are built. `TotalEmployees` comes from
            // the grid's count, not from a running sum.
            foreach (var emp in grid.Employees)
            {
                var row = new PdksEmployeeRow
                {
                    PersonnelId = emp.PersonnelId,
                    Name = emp.Name,
                    Department = emp.Department,
                    EmployeeType = emp.EmployeeType,
                    WorkDays = emp.WorkDays,
                    TotalHours = emp.TotalHours,
                    LateDays = emp.LateDays
                };

                // Day cells
                var cells = new List<PdksDayCell>();
                // Cells are built per column in column order, so each row has exactly one cell per
                // day column and lines up with the headers even when `emp.Days` has no entry for a
                // day. The Excel export relies on this alignment.
                foreach (var dc in grid.DayColumns)
                {
                    // `emp.Days` is looked up by day number. A missing day gets a placeholder cell
                    // carrying only the day, the personnel id and the weekend/holiday flags.
                    if (emp.Days.TryGetValue(dc.Day, out var cell))
                    {
                        cells.Add(new PdksDayCell
                        {
                            Day = cell.Day,
                            PersonnelId = emp.PersonnelId,
                            HasData = cell.HasData,
                            FirstSeen = cell.FirstSeen,
                            LastSeen = cell.LastSeen,
                            Status = cell.Status,
                            ShiftType = cell.ShiftType,
                            NetWorkMinutes = cell.NetWorkMinutes,
                            PunchCount = cell.PunchCount,
                            StatusText = cell.StatusText,
                            CssClass = cell.CssClass,
                            IsSunday = dc.IsSunday,
                            IsSaturday = dc.IsSaturday,
                            IsHoliday = dc.IsHoliday
                        });
                    }
                    else
                    {
                        cells.Add(new PdksDayCell
                        {
                            Day = dc.Day,
                            PersonnelId = emp.PersonnelId,
                            IsSunday = dc.IsSunday,
                            IsSaturday = dc.IsSaturday,
                            IsHoliday = dc.IsHoliday
                        });
                    }
                }
                row.DayCells = cells;

                employees.Add(row);
                totalLateDays += emp.LateDays;
                totalWorkDays += emp.WorkDays;

                // `TotalHours` is read as "hours:minutes". For example "7:30" and "12:05" add 450
                // + 725 = 1175 minutes. A value that does not split into two integer parts is
                // skipped silently and adds nothing.
                var parts = emp.TotalHours.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[0], out var h) && int.TryParse(parts[1], out var m))
                    totalMinutes += h * 60 + m;
            }

            Employees = employees;
            TotalEmployees = grid.Employees.Count;
            TotalAnomalies = totalLateDays;
            TotalWorkDays = totalWorkDays;
            TotalHoursText = PdksAttendanceCalculator.FormatHoursMinutes(totalMinutes);

            // Replacing the department list leaves `SelectedDepartment` unchanged even if it is no
            // longer in the list.
            Departments = new ObservableCollection<string>(grid.AvailableDepartments);

            // Get sync info
            await LoadSyncInfoAsync();

            // Load SGK violation count
            await LoadSgkViolationCountAsync();
        }
        catch (Exception ex)
        {
            // Any failure in fetching or converting marks the page disconnected, and the same
            // message is also raised through `SetError`.
            IsConnected = false;
            ConnectionError = $"PDKS veritabanına bağlanılamadı: {ex.Message}";
            SetError(ConnectionError);
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadSyncInfoAsync()
    {
        if (_syncService == null) return;
        try
        {
            var syncStatus = await _syncService.GetSyncStatusAsync();
            if (syncStatus.LastSyncAt != null)
            {
                // `LastSyncAt` is shown as day.month hour:minute followed by the mapped personnel
                // count, for example "Son sync: 05.03 14:20 | 42 personel".
                LastSyncInfo = $"Son sync: {syncStatus.LastSyncAt:dd.MM HH:mm} | {syncStatus.MappedPersonnelCount} personel";
            }
            else
            {
                LastSyncInfo = "Henüz senkronize edilmedi";
            }
        }
        catch
        {
            // A failed status query hides the sync line instead of reporting an error.
            LastSyncInfo = null;
        }
    }

    private async Task LoadSgkViolationCountAsync()
    {
        if (_sgkService == null) return;
        try
        {
            // Counts violations for the current `Year` and `Month`, passing null as the first
            // argument. On failure the count falls back to 0.
            var violations = await _sgkService.GetViolationsAsync(null, Year, Month);
            SgkViolationCount = violations.Count;
        }
        catch
        {
            SgkViolationCount = 0;
        }
    }

    [RelayCommand]
    private async Task PreviousPeriodAsync()
    {
        // The week is stepped only when `WeekStart` parses. Otherwise the code falls back to
        // stepping the month, even in weekly mode. `Year` and `Month` follow the new week start,
        // so the SGK count and sync processing target the month that contains it.
        if (ViewMode == "weekly" && WeekStart != null && DateOnly.TryParse(WeekStart, out var ws))
        {
            ws = ws.AddDays(-7);
            WeekStart = ws.ToString("yyyy-MM-dd");
            Year = ws.Year;
            Month = ws.Month;
        }
        else
        {
            // Wraps across the year boundary: going back from `Month` 1 gives 12 and lowers `Year`
            // by one.
            Month--;
            if (Month < 1) { Month = 12; Year--; }
        }
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NextPeriodAsync()
    {
        if (ViewMode == "weekly" && WeekStart != null && DateOnly.TryParse(WeekStart, out var ws))
        {
            ws = ws.AddDays(7);
            WeekStart = ws.ToString("yyyy-MM-dd");
            Year = ws.Year;
            Month = ws.Month;
        }
        else
        {
            // Going forward from `Month` 12 gives 1 and raises `Year` by one.
            Month++;
            if (Month > 12) { Month = 1; Year++; }
        }
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task SwitchToMonthlyAsync()
    {
        ViewMode = "monthly";
        WeekStart = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task SwitchToWeeklyAsync()
    {
        ViewMode = "weekly";
        var today = DateOnly.FromDateTime(DateTime.Today);
        // `DayOfWeek` numbers Sunday as 0, and this shifts it so Monday is 0 and Sunday is 6. A
        // Sunday gives (0 - 1 + 7) % 7 = 6, so the week starts six days earlier; a Wednesday gives
        // 2. `Year` and `Month` are not changed here.
        var dayOfWeek = ((int)today.DayOfWeek - 1 + 7) % 7;
        var monday = today.AddDays(-dayOfWeek);
        WeekStart = monday.ToString("yyyy-MM-dd");
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ShowDayDetailAsync(PdksDayCell? cell)
    {
        if (cell == null || _dataService == null) return;

        try
        {
            IsLoading = true;

            // Find the column that matches this day
            var col = DayColumns.FirstOrDefault(c => c.Day == cell.Day);
            if (col == null) return;

            var detail = await _dataService.LoadDayDetailAsync(cell.PersonnelId, col.Date);

            // A null detail leaves the panel closed without any error message.
            if (detail == null) return;

            // The service result is copied into view-side objects, including each punch, before
            // the panel is opened.
            DayDetail = new PdksDayDetail
            {
                PersonnelId = detail.PersonnelId,
                EmployeeName = detail.EmployeeName,
                DateText = detail.DateText,
                DayName = detail.DayName,
                Department = detail.Department,
                ShiftText = detail.ShiftText,
                StatusText = detail.StatusText,
                StatusCssClass = detail.StatusCssClass,
                EmployeeType = detail.EmployeeType,
                FirstSeenTime = detail.FirstSeenTime,
                LastSeenTime = detail.LastSeenTime,
                NetTimeText = detail.NetTimeText,
                Punches = detail.Punches.Select(p => new PdksPunchDetail
                {
                    Time = p.Time,
                    DeviceName = p.DeviceName,
                    VerifyMode = p.VerifyMode,
                    DurationFromPrevious = p.DurationFromPrevious,
                    DeviceModeCss = p.DeviceModeCss,
                    DateLabel = p.DateLabel,
                    EventDateTime = p.EventDateTime
                }).ToList()
            };

            IsDayDetailOpen = true;
        }
        catch (Exception ex)
        {
            SetError($"Gün detayı yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseDayDetail()
    {
        IsDayDetailOpen = false;
        // Clearing the detail object stops a later open from showing stale data.
        DayDetail = null;
    }

    [RelayCommand]
    private async Task ApplyFilterAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SelectedEmployeeType = null;
        SelectedDepartment = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        // The export writes the rows already loaded, not a fresh query, so it reflects the current
        // period and filters.
        if (Employees.Count == 0)
        {
            SetError("Dışa aktarılacak veri bulunamadı.");
            return;
        }

        try
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                FileName = $"PDKS_Puantaj_{PeriodTitle.Replace(" ", "_")}.xlsx",
                DefaultExt = ".xlsx"
            };

            if (dialog.ShowDialog() != true) return;

            IsLoading = true;

            // The workbook is built on the thread pool and reads `PeriodTitle`, `DayColumns` and
            // `Employees` from this view model while it runs.
            await Task.Run(() => ExportToExcel(dialog.FileName));

            SetError(null);
            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            SetError($"Excel dışa aktarma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SyncAndReloadAsync()
    {
        if (_syncService == null) return;
        try
        {
            IsSyncing = true;
            ClearError();

            // A sync needs an active connection setting. Without one, an error is shown and
            // nothing is synced.
            var setting = await _syncService.GetActiveConnectionAsync();
            if (setting == null)
            {
                SetError("PDKS bağlantı ayarı bulunamadı. PDKS Yönetim sayfasından yapılandırın.");
                return;
            }

            // Logs are pulled first. Only after a successful pull are they processed for the
            // current `Year` and `Month`, and then the grid is reloaded. A failed pull skips both
            // steps.
            var result = await _syncService.SyncAttendanceLogsAsync(setting);
            if (result.Success)
            {
                await _syncService.ProcessAttendanceAsync(Year, Month);
                await LoadDataAsync();
            }
            else
            {
                SetError($"Sync hatası: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            SetError($"Senkronizasyon hatası: {ex.Message}");
        }
        finally
        {
            IsSyncing = false;
        }
    }

    [RelayCommand]
    private async Task ExportAphbAsync()
    {
        if (_aphbService == null)
        {
            SetError("APHB rapor servisi mevcut değil.");
            return;
        }

        try
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                FileName = $"APHB_{Year}_{Month:D2}.xlsx",
                DefaultExt = ".xlsx"
            };

            if (dialog.ShowDialog() != true) return;

            IsLoading = true;

            // The report is generated before the file is written, and the file write then runs on
            // the thread pool.
            var report = await _aphbService.GenerateAsync(Year, Month);
            await Task.Run(() => _aphbService.ExportToExcel(report, dialog.FileName));

            ErrorMessage = null;
        }
        catch (Exception ex)
        {
            SetError($"APHB rapor hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ShowSgkViolationsAsync()
    {
        if (_sgkService == null) return;

        try
        {
            IsLoading = true;
            var violations = await _sgkService.GetViolationsAsync(null, Year, Month);

            // Violation types are mapped to display labels, and any type not listed falls back to
            // its enum name. The severity filter runs after the mapping, so it compares the
            // display item's `Severity` string.
            SgkViolations = new ObservableCollection<SgkViolationDisplayItem>(
                violations.Select(v => new SgkViolationDisplayItem
                {
                    EmployeeName = v.EmployeeName ?? "-",
                    Date = v.Date,
                    ViolationType = v.Type switch
                    {
                        SgkViolationType.DailyOverTime => "Günlük Saat Aşımı",
                        SgkViolationType.WeeklyOverTime => "Haftalık Saat Aşımı",
                        SgkViolationType.NightWorkOverTime => "Gece Saat Aşımı",
                        SgkViolationType.ManOvertimeExceeded => "Yıllık F.Mesai Aşımı",
                        SgkViolationType.ManOvertimeApproaching => "Yıllık F.Mesai Uyarısı",
                        SgkViolationType.MissingLeaveRecord => "İzin Kaydı Eksik",
                        SgkViolationType.InvalidShiftPlan => "Geçersiz Vardiya",
                        _ => v.Type.ToString()
                    },
                    Description = v.Description,
                    Severity = v.Severity
                })
                .Where(i => ViolationFilter == "All" || i.Severity == ViolationFilter));

            // The panel opens even when the filtered list is empty.
            ShowViolationPanel = true;
        }
        catch (Exception ex)
        {
            SetError($"SGK ihlal detayları yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseViolationPanel()
    {
        ShowViolationPanel = false;
    }

    /// <summary>
    /// Lists every `PdksEmployeeType` value for the employee-type filter.
    /// </summary>
    public System.Array EmployeeTypeOptions => Enum.GetValues(typeof(PdksEmployeeType));

    /// <summary>
    /// Builds a single-sheet workbook. Row 1 holds the title and row 3 the headers: name,
    /// department, one column per day, then work days, hours and late days. Employee rows start at
    /// row 4. With 30 days, the day columns are 3..32 and the totals are 33..35.
    /// </summary>
    private void ExportToExcel(string filePath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Puantaj");

        ws.Cell(1, 1).Value = $"PDKS Puantaj - {PeriodTitle}";
        ws.Range(1, 1, 1, DayColumns.Count + 4).Merge();
        ws.Cell(1, 1).Style.Font.Bold = true;
        ws.Cell(1, 1).Style.Font.FontSize = 14;

        var headerRow = 3;
        ws.Cell(headerRow, 1).Value = "Personel";
        ws.Cell(headerRow, 2).Value = "Departman";
        var colIndex = 3;
        foreach (var day in DayColumns)
        {
            ws.Cell(headerRow, colIndex).Value = $"{day.Day}\n{day.DayName}";
            ws.Cell(headerRow, colIndex).Style.Alignment.WrapText = true;
            ws.Cell(headerRow, colIndex).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            // A day that is both a Sunday and a holiday gets the Sunday shade in the header.
            if (day.IsSunday) ws.Cell(headerRow, colIndex).Style.Fill.BackgroundColor = XLColor.FromHtml("#F3E5F5");
            else if (day.IsHoliday) ws.Cell(headerRow, colIndex).Style.Fill.BackgroundColor = XLColor.FromHtml("#E3F2FD");
            colIndex++;
        }
        ws.Cell(headerRow, colIndex).Value = "Gün";
        ws.Cell(headerRow, colIndex + 1).Value = "Saat";
        ws.Cell(headerRow, colIndex + 2).Value = "Anomali";

        var headerRange = ws.Range(headerRow, 1, headerRow, colIndex + 2);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Border.BottomBorder = XLBorderStyleValues.Thin;

        var row = headerRow + 1;
        foreach (var emp in Employees)
        {
            ws.Cell(row, 1).Value = emp.Name;
            ws.Cell(row, 2).Value = emp.Department ?? "-";
            colIndex = 3;
            foreach (var cell in emp.DayCells)
            {
                // A day with punches shows first and last seen on two lines. Otherwise the cell
                // shows the status text if there is any, or stays empty.
                if (cell.HasData)
                {
                    var text = cell.FirstSeen ?? "";
                    if (!string.IsNullOrEmpty(cell.LastSeen)) text += "\n" + cell.LastSeen;
                    ws.Cell(row, colIndex).Value = text;
                    ws.Cell(row, colIndex).Style.Alignment.WrapText = true;
                    ws.Cell(row, colIndex).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }
                else if (!string.IsNullOrEmpty(cell.StatusText))
                {
                    ws.Cell(row, colIndex).Value = cell.StatusText;
                    ws.Cell(row, colIndex).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                }

                // Apply color based on CssClass
                var bgColor = cell.CssClass switch
                {
                    "status-normal" => "#E8F5E9",
                    "status-anomaly" => "#FFF9C4",
                    "status-missing" => "#FFEBEE",
                    "status-absent" => "#F5F5F5",
                    "sunday" => "#F3E5F5",
                    "holiday" => "#E3F2FD",
                    _ => cell.IsSunday ? "#F3E5F5" : cell.IsHoliday ? "#E3F2FD" : null
                };
                // The fill colour is taken from `CssClass`. An unknown or empty class falls back
                // to the Sunday shade, then the holiday shade, and otherwise the cell gets no
                // fill.
                if (bgColor != null)
                {
                    ws.Cell(row, colIndex).Style.Fill.BackgroundColor = XLColor.FromHtml(bgColor);
                }
                colIndex++;
            }
            // After the day loop, `colIndex` points just past the last day cell. Because each row
            // has one cell per column, the three totals land under their headers.
            ws.Cell(row, colIndex).Value = emp.WorkDays;
            ws.Cell(row, colIndex + 1).Value = emp.TotalHours;
            ws.Cell(row, colIndex + 2).Value = emp.LateDays;
            row++;
        }

        ws.Column(1).Width = 25;
        ws.Column(2).Width = 18;
        // The day columns run from 3 up to the first totals column. After the last row, `colIndex`
        // equals the header's totals start, provided at least one employee row was written.
        for (int c = 3; c < colIndex; c++) ws.Column(c).Width = 8;
        ws.Column(colIndex).Width = 6;
        ws.Column(colIndex + 1).Width = 8;
        ws.Column(colIndex + 2).Width = 8;

        // Saving overwrites the path the user chose in the dialog.
        wb.SaveAs(filePath);
    }
}
