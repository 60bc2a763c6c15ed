/*
 * Drives the PDKS administration page through PdksSyncService. LoadDataAsync reads the saved
 * connection, sync status and mappings, builds CYRIVIA employee rows from its own context and PDKS
 * personnel and device rows from the PDKS side, and marks each row as mapped from that one mapping
 * list. Commands run inside RunAsync, which sets IsLoading, clears the error and turns exceptions
 * into a message; those needing PDKS go through RunWithSettingAsync. Commands that change mappings
 * or the setting end with LoadDataAsync, while sync and processing commands only refresh
 * SyncStatus.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Pdks.Entities;
using CYRIVIA.Infrastructure.Pdks.Services;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.HR;

/// <summary>
/// PDKS Yönetimi: the PDKS database connection (test, save), matching PDKS personnel to CYRIVIA
/// employees (automatic, manual, removal), syncing punch logs and holidays, turning stored logs
/// into attendance records, the month's cross-check, the devices and the sync status.
/// </summary>
public partial class PdksManagementViewModel : PageViewModel
{
    private readonly PdksSyncService _syncService;
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Bound to the connection form; TestConnectionAsync and SaveConnectionAsync use it as typed,
    /// while the other PDKS commands read the saved setting again.
    /// </summary>
    [ObservableProperty] private PdksConnectionSetting _connection = new();
    [ObservableProperty] private SyncStatusInfo? _syncStatus;
    /// <summary>
    /// Year and Month pick the month for processing and cross-checking; the constructor sets them
    /// through the fields, so no change notification is raised then.
    /// </summary>
    [ObservableProperty] private int _year;
    [ObservableProperty] private int _month;
    /// <summary>
    /// These lists are replaced with new collections on each LoadDataAsync.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PdksPersonnelMatchItem> _pdksPersonnel = [];
    [ObservableProperty] private ObservableCollection<EmployeeMatchItem> _employees = [];
    [ObservableProperty] private ObservableCollection<PersonnelMappingItem> _mappings = [];
    [ObservableProperty] private ObservableCollection<SyncValidationDisplayItem> _validationItems = [];
    [ObservableProperty] private ObservableCollection<PdksDeviceItem> _devices = [];
    /// <summary>
    /// ManualMatchAsync needs both selections.
    /// </summary>
    [ObservableProperty] private PdksPersonnelMatchItem? _selectedPdksPersonnel;
    [ObservableProperty] private EmployeeMatchItem? _selectedEmployee;

    public PdksManagementViewModel(PdksSyncService syncService, IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("PDKS Yönetimi", "PDKS bağlantısı, personel eşleştirme ve senkronizasyon", "Fingerprint")
    {
        _syncService = syncService;
        _contextFactory = contextFactory;
        var now = DateTime.Now;
        _year = now.Year;
        _month = now.Month;
    }

    public override string RequiredPermissionCode => "HR.PDKS.MANAGE";

    /// <summary>
    /// The saved setting, the status, the mappings and the employees from CYRIVIA; the PDKS
    /// personnel and devices only once a setting is saved. A PDKS read failure leaves the CYRIVIA
    /// part shown.
    /// </summary>
    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            var setting = await _syncService.GetActiveConnectionAsync();
            // With no saved setting the form gets an empty one to fill in.
            Connection = setting ?? new PdksConnectionSetting();
            SyncStatus = await _syncService.GetSyncStatusAsync();

            // Read once and used three times: for the mapping rows, the employee marks and the
            // PDKS personnel marks.
            var mappings = await _syncService.LoadMappingsAsync();
            Mappings = new(mappings.Select(m => new PersonnelMappingItem
            {
                MappingId = m.Id,
                EmployeeId = m.EmployeeId,
                EmployeeName = m.Employee?.FullName ?? "",
                PdksPersonnelId = m.PdksPersonnelId,
                PdksName = m.PdksFullName ?? "",
                PdksEnrollId = m.PdksEnrollId,
                Department = m.PdksDepartment,
                IsAutoMatched = m.IsAutoMatched,
                MappedAt = m.MappedAt
            }));

            await using (var db = await _contextFactory.CreateDbContextAsync())
            {
                // Only employees neither deleted nor terminated; the projection reads just these
                // columns and the department name.
                var employees = await db.Employees
                    .Where(e => !e.IsDeleted && e.TerminationDate == null)
                    .OrderBy(e => e.FirstName).ThenBy(e => e.LastName)
                    .Select(e => new { e.Id, e.EmployeeCode, e.FirstName, e.LastName, e.PdksEnrollId, Department = e.Department != null ? e.Department.DepartmentName : null })
                    .ToListAsync();
                Employees = new(employees.Select(e =>
                {
                    // An employee with several mappings shows the first one found.
                    var mapping = mappings.FirstOrDefault(m => m.EmployeeId == e.Id);
                    return new EmployeeMatchItem
                    {
                        EmployeeId = e.Id,
                        EmployeeCode = e.EmployeeCode,
                        FullName = $"{e.FirstName} {e.LastName}".Trim(),
                        Department = e.Department,
                        PdksEnrollId = e.PdksEnrollId,
                        IsMapped = mapping != null,
                        MappedPdksPersonnelId = mapping?.PdksPersonnelId,
                        MappedPdksName = mapping?.PdksFullName
                    };
                }));
            }

            // Cleared before any PDKS read, so a missing setting or a failed read never leaves
            // lists from an earlier load.
            PdksPersonnel = [];
            Devices = [];
            // Without a saved setting only the CYRIVIA part loads and no error is set.
            if (setting == null) return;

            var personnel = await _syncService.LoadPdksPersonnelAsync(setting);
            PdksPersonnel = new(personnel.Select(p =>
            {
                var mapping = mappings.FirstOrDefault(m => m.PdksPersonnelId == p.Id);
                return new PdksPersonnelMatchItem
                {
                    PdksPersonnelId = p.Id,
                    EnrollId = p.EnrollId,
                    FullName = p.FullName,
                    Department = p.Department,
                    EmployeeType = p.EmployeeType,
                    IsMapped = mapping != null,
                    MappedEmployeeId = mapping?.EmployeeId,
                    MappedEmployeeName = mapping?.Employee?.FullName
                };
            }));

            // Read after personnel, so a personnel read failure leaves the device list empty too.
            var devices = await _syncService.LoadDevicesAsync(setting);
            Devices = new(devices.Select(d => new PdksDeviceItem
            {
                DeviceId = d.Id,
                Name = d.Name,
                Port = d.Port,
                IpAddress = d.IpAddress,
                ModelName = d.ModelName,
                SerialNumber = d.SerialNumber,
                IsEnabled = d.IsEnabled,
                IsMaster = d.IsMaster,
                DeviceMode = d.DeviceMode,
                LastSeenAt = d.LastSeenAt
            }));
        }
        catch (Exception ex)
        {
            SetError($"PDKS verileri yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Tries the connection as typed, before it is saved.</summary>
    [RelayCommand]
    private Task TestConnectionAsync() => RunAsync(async () =>
    {
        // Success and failure both show the service's own message.
        var (success, message) = await _syncService.TestConnectionAsync(Connection);
        if (success) SetSuccess(message);
        else SetError(message);
    });

    [RelayCommand]
    private Task SaveConnectionAsync() => RunAsync(async () =>
    {
        // Server address and database name are required; other fields are not checked here.
        if (string.IsNullOrWhiteSpace(Connection.ServerAddress) || string.IsNullOrWhiteSpace(Connection.DatabaseName))
        {
            SetError("Sunucu adresi ve veritabanı adı girilmelidir.");
            return;
        }
        await _syncService.SaveConnectionAsync(Connection);
        SetSuccess("PDKS bağlantı ayarı kaydedildi.");
        // Reload so personnel and devices come from the newly saved setting.
        await LoadDataAsync();
    });

    [RelayCommand]
    private Task AutoMatchAsync() => RunWithSettingAsync(async setting =>
    {
        var result = await _syncService.AutoMatchPersonnelAsync(setting);
        // Reports new matches and the unmatched counts on both sides, then reloads to show the new
        // marks.
        SetSuccess($"{result.NewMatches} yeni eşleşme. Eşleşmeyen PDKS personeli: {result.UnmatchedPdks}, CYRIVIA personeli: {result.UnmatchedCyrivia}.");
        await LoadDataAsync();
    });

    /// <summary>Matches the selected PDKS personnel to the selected employee, replacing the old matches of both.</summary>
    [RelayCommand]
    private Task ManualMatchAsync() => RunWithSettingAsync(async setting =>
    {
        if (SelectedPdksPersonnel == null || SelectedEmployee == null)
        {
            SetError("Eşleştirmek için bir PDKS personeli ve bir CYRIVIA personeli seçin.");
            return;
        }
        // The employee id goes first, the PDKS personnel id second.
        await _syncService.ManualMatchAsync(SelectedEmployee.EmployeeId, SelectedPdksPersonnel.PdksPersonnelId, setting);
        SetSuccess($"{SelectedPdksPersonnel.FullName} ↔ {SelectedEmployee.FullName} eşleştirildi.");
        await LoadDataAsync();
    });

    [RelayCommand]
    private Task UnmatchAsync(PersonnelMappingItem? mapping) => RunAsync(async () =>
    {
        // The mapping comes as the command parameter; null does nothing.
        if (mapping == null) return;
        await _syncService.UnmatchAsync(mapping.MappingId);
        SetSuccess($"{mapping.PdksName} eşleştirmesi kaldırıldı.");
        await LoadDataAsync();
    });

    /// <summary>Copies new punch logs from PDKS into CYRIVIA (from the last sync on).</summary>
    [RelayCommand]
    private Task SyncLogsAsync() => RunWithSettingAsync(async setting =>
    {
        var result = await _syncService.SyncAttendanceLogsAsync(setting);
        if (result.Success)
            SetSuccess($"{result.TotalLogs} geçiş okundu, {result.NewLogs} yeni kayıt alındı.");
        else
            SetError($"Senkronizasyon hatası: {result.ErrorMessage}");
        // Refreshed after both success and failure; the lists are not reloaded.
        SyncStatus = await _syncService.GetSyncStatusAsync();
    });

    /// <summary>Turns the stored logs of the chosen month into attendance records.</summary>
    [RelayCommand]
    private Task ProcessAttendanceAsync() => RunAsync(async () =>
    {
        // Uses only Year and Month and needs no saved setting here, hence RunAsync.
        var result = await _syncService.ProcessAttendanceAsync(Year, Month);
        if (result.Success) SetSuccess(result.Message!);
        else SetError(result.Message!);
        SyncStatus = await _syncService.GetSyncStatusAsync();
    });

    /// <summary>Compares the chosen month's PDKS logs with CYRIVIA's attendance records.</summary>
    [RelayCommand]
    private Task CrossValidateAsync() => RunWithSettingAsync(async setting =>
    {
        var issues = await _syncService.CrossValidateAsync(Year, Month, setting);
        ValidationItems = new(issues.Select(i => new SyncValidationDisplayItem
        {
            PersonnelName = i.PersonnelName,
            Department = i.Department,
            CyriviaEmployeeName = i.CyriviaEmployeeName,
            IssueType = i.IssueType,
            Description = i.Description,
            Severity = i.Severity
        }));
        // Replaces earlier results; a count of zero and a count of issues are both shown as
        // success messages.
        SetSuccess(issues.Count == 0 ? "Uyumsuzluk bulunamadı." : $"{issues.Count} uyumsuzluk bulundu.");
    });

    [RelayCommand]
    private Task SyncHolidaysAsync() => RunWithSettingAsync(async setting =>
    {
        var added = await _syncService.SyncHolidaysAsync(setting);
        // Only the number of holidays added is shown; the lists are not reloaded.
        SetSuccess($"{added} resmî tatil eklendi.");
    });

    private async Task RunAsync(Func<Task> job)
    {
        try
        {
            IsLoading = true;
            ClearError();
            // A job that calls LoadDataAsync sees IsLoading set to false by that method's finally
            // before the job itself returns.
            await job();
        }
        catch (Exception ex)
        {
            SetError($"İşlem başarısız: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Runs a job on the saved connection setting; without one nothing runs.</summary>
    private Task RunWithSettingAsync(Func<PdksConnectionSetting, Task> job) => RunAsync(async () =>
    {
        // Read from the service on each run, so unsaved edits in Connection are not used.
        var setting = await _syncService.GetActiveConnectionAsync();
        if (setting == null)
        {
            SetError("PDKS bağlantı ayarı bulunamadı. Önce bağlantı ayarını kaydedin.");
            return;
        }
        await job(setting);
    });
}
