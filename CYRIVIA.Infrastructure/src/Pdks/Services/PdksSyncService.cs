/*
 * Copies time-clock data from a separate PDKS SQL Server database into the CYRIVIA database and
 * turns it into attendance records. Connection settings and personnel mappings live in CYRIVIA.
 * Each PDKS read either builds a no-tracking context from a passed setting or falls back to the
 * injected PDKS factory. The usual flow is: save a setting, map PDKS personnel to employees
 * automatically or by hand, copy raw punches into TimeClockLogs with SyncAttendanceLogsAsync, then
 * let ProcessAttendanceAsync turn one month of those logs into AttendanceRecord and Overtime rows.
 * Processing walks only mapped personnel, and it finds their logs through the enroll id written as
 * EmployeeCode.
 */
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Pdks.Data;
using CYRIVIA.Infrastructure.Pdks.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;

namespace CYRIVIA.Infrastructure.Pdks.Services;

/// <summary>
/// PDKS senkronizasyon servisi — CYRIVIA DB (connection settings, mapping) + PDKS DB (veri okuma)
/// </summary>
public class PdksSyncService
{
    /// <summary>
    /// Every method creates its own short-lived CYRIVIA context from this factory and disposes it
    /// with await using, so no tracked entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _cyriviaDbFactory;
    /// <summary>
    /// Optional. When it is null, the PDKS-reading methods need a connection setting passed in.
    /// Without one they return an empty list, zero, or an error result.
    /// </summary>
    private readonly IDbContextFactory<PdksDbContext>? _pdksDbFactory;
    private readonly PdksAttendanceCalculator _calculator;
    private readonly PdksShiftDetector _shiftDetector;

    public PdksSyncService(
        IDbContextFactory<CyriviaDbContext> cyriviaDbFactory,
        PdksAttendanceCalculator calculator,
        PdksShiftDetector shiftDetector,
        IDbContextFactory<PdksDbContext>? pdksDbFactory = null)
    {
        // The calculator and shift detector are used only inside ProcessAttendanceAsync, to date
        // sessions and to resolve shifts.
        _cyriviaDbFactory = cyriviaDbFactory;
        _pdksDbFactory = pdksDbFactory;
        _calculator = calculator;
        _shiftDetector = shiftDetector;
    }

    #region Connection Settings

    /// <summary>
    /// Bağlantı string'i oluştur
    /// </summary>
    public static string BuildConnectionString(PdksConnectionSetting setting)
    {
        // SQL Server listens on port 1433 by default, so that port is left out of the data source.
        // Any other port is appended after a comma, as the client expects, for example server
        // "db01" with port 1500 becomes "db01,1500". MARS is switched on so one connection can
        // keep several readers open.
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = setting.ServerPort == 1433
                ? setting.ServerAddress
                : $"{setting.ServerAddress},{setting.ServerPort}",
            InitialCatalog = setting.DatabaseName,
            UserID = setting.Username,
            Password = setting.Password,
            TrustServerCertificate = setting.TrustServerCertificate,
            Encrypt = false,
            MultipleActiveResultSets = true
        };

        // The returned string includes the password from the setting, so it serves for opening
        // connections only.
        return builder.ConnectionString;
    }

    /// <summary>
    /// Bağlantı testi yap
    /// </summary>
    public async Task<(bool Success, string Message)> TestConnectionAsync(PdksConnectionSetting setting)
    {
        // Any failure, whether in building the string, connecting or querying, is caught and
        // returned as a false result with the exception message. The method does not throw.
        try
        {
            var connectionString = BuildConnectionString(setting);
            await using var connection = new SqlConnection(connectionString);
            // Opening the connection proves only that the server and credentials work. The query
            // below also proves that the catalog holds a Personnel table with an IsActive column.
            await connection.OpenAsync();

            // Basit bir sorgu ile doğrula
            await using var cmd = connection.CreateCommand();
            // The count of active personnel is returned inside the success message, which lets the
            // user check that the database is the expected one.
            cmd.CommandText = "SELECT COUNT(*) FROM Personnel WHERE IsActive = 1";
            var count = await cmd.ExecuteScalarAsync();

            return (true, $"Bağlantı başarılı. Aktif personel: {count}");
        }
        catch (Exception ex)
        {
            // The message carries the raw exception text so the caller can show why the connection
            // failed.
            return (false, $"Bağlantı hatası: {ex.Message}");
        }
    }

    /// <summary>
    /// Aktif bağlantı ayarlarını getir (CYRIVIA DB'den)
    /// </summary>
    public async Task<PdksConnectionSetting?> GetActiveConnectionAsync()
    {
        // Returns null when no active, non-deleted setting exists. No ordering is applied, so
        // SaveConnectionAsync deactivates older rows to keep only one candidate.
        await using var db = await _cyriviaDbFactory.CreateDbContextAsync();
        return await db.PdksConnectionSettings
            .Where(c => c.IsActive && !c.IsDeleted)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Bağlantı ayarını kaydet (CYRIVIA DB'ye)
    /// </summary>
    public async Task SaveConnectionAsync(PdksConnectionSetting setting)
    {
        // Callers of the other methods normally pass in the setting returned here or saved here.
        await using var db = await _cyriviaDbFactory.CreateDbContextAsync();
        // A positive Id means the row already exists. Update attaches the whole object as
        // modified, so every column is written from the passed values, and other active rows are
        // left as they are.
        if (setting.Id > 0)
        {
            // Only new settings trigger the deactivation below; editing an existing one does not.
            db.PdksConnectionSettings.Update(setting);
        }
        else
        {
            // Önceki aktifleri deaktif et
            var existing = await db.PdksConnectionSettings
                .Where(c => c.IsActive && !c.IsDeleted)
                .ToListAsync();
            // Deactivating every earlier active row keeps GetActiveConnectionAsync from picking an
            // old setting once the new one is stored.
            foreach (var e in existing)
                e.IsActive = false;

            // The new row and the deactivations are saved together by the single SaveChangesAsync
            // below.
            db.PdksConnectionSettings.Add(setting);
        }
        // Both branches commit in one call, so a failure leaves no setting half-deactivated.
        await db.SaveChangesAsync();
    }

    #endregion

    #region PDKS Data Reading

    /// <summary>
    /// Bağlantı ayarından izlemesiz (NoTracking) bir PDKS context'i oluştur
    /// </summary>
    public PdksDbContext CreatePdksContext(PdksConnectionSetting setting)
    {
        // The context is built directly from the setting rather than from DI, so it can point at
        // any server chosen at runtime.
        var connectionString = BuildConnectionString(setting);
        // No-tracking fits because PDKS data is only read here. Entities come back detached, and
        // the PDKS context never saves changes.
        var options = new DbContextOptionsBuilder<PdksDbContext>()
            .UseSqlServer(connectionString)
            .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking)
            .Options;

        // The caller owns this context and must dispose it. Every caller in this class disposes it
        // in a finally block when it came from a setting.
        return new PdksDbContext(options);
    }

    /// <summary>
    /// PDKS'deki personel listesini oku
    /// </summary>
    public async Task<List<PdksPersonnel>> LoadPdksPersonnelAsync(PdksConnectionSetting? setting = null)
    {
        // The context comes from the passed setting first, then from the injected factory. With
        // neither, an empty list is returned.
        PdksDbContext? context = null;

        try
        {
            if (setting != null)
            {
                context = CreatePdksContext(setting);
            }
            else if (_pdksDbFactory != null)
            {
                context = await _pdksDbFactory.CreateDbContextAsync();
            }
            else
            {
                // Returning an empty list instead of throwing lets AutoMatchPersonnelAsync and
                // ManualMatchAsync run to the end with nothing to match.
                return new List<PdksPersonnel>();
            }


            // Only active PDKS personnel are returned, ordered by department, then first name,
            // then last name, which is the order the lists show them in.
            return await context.Personnel
                .Where(p => p.IsActive)
                .OrderBy(p => p.Department)
                .ThenBy(p => p.FirstName)
                .ThenBy(p => p.LastName)
                .ToListAsync();
        }
        finally
        {
            // Only a context built here from the setting is disposed in this block.
            if (setting != null) context?.Dispose();
        }
    }

    #endregion

    #region Personnel Mapping

    /// <summary>
    /// Mevcut eşleştirmeleri getir
    /// </summary>
    public async Task<List<PdksPersonnelMapping>> LoadMappingsAsync()
    {
        // Employee is included so each mapping can show the linked CYRIVIA employee. Rows are
        // ordered by the PDKS full name.
        await using var db = await _cyriviaDbFactory.CreateDbContextAsync();
        return await db.PdksPersonnelMappings
            .Include(m => m.Employee)
            .Where(m => !m.IsDeleted)
            .OrderBy(m => m.PdksFullName)
            .ToListAsync();
    }

    /// <summary>
    /// Otomatik eşleştirme: EnrollId + İsim-Soyisim
    /// </summary>
    public async Task<AutoMatchResult> AutoMatchPersonnelAsync(PdksConnectionSetting? setting = null)
    {
        // NewMatches counts the mappings created in this run. UnmatchedPdks counts PDKS people
        // left without a mapping, and UnmatchedCyrivia counts active employees with none after the
        // run.
        var result = new AutoMatchResult();

        // PDKS personelleri oku
        var pdksPersonnel = await LoadPdksPersonnelAsync(setting);

        // CYRIVIA personelleri oku
        await using var cyriviaDb = await _cyriviaDbFactory.CreateDbContextAsync();
        // Only current employees are candidates: not soft-deleted and with no termination date.
        // The anonymous projection keeps the query light, since only the id, names and enroll id
        // are compared.
        var cyriviaEmployees = await cyriviaDb.Employees
            .Where(e => !e.IsDeleted && e.TerminationDate == null)
            .Select(e => new { e.Id, e.FirstName, e.LastName, e.PdksEnrollId })
            .ToListAsync();

        // Mevcut mapping'leri oku
        var existingMappings = await cyriviaDb.PdksPersonnelMappings
            .Where(m => !m.IsDeleted)
            .Select(m => new { m.PdksPersonnelId, m.EmployeeId })
            .ToListAsync();

        // These two sets hold the taken ids on each side. They start from the live mappings and
        // grow as matches are made, so no PDKS person and no employee is matched twice, either
        // against existing mappings or within this run.
        var mappedPdksIds = existingMappings.Select(m => m.PdksPersonnelId).ToHashSet();
        // Both sets are updated after each match, so a later PDKS person cannot claim an employee
        // taken earlier in the same loop.
        var mappedEmpIds = existingMappings.Select(m => m.EmployeeId).ToHashSet();

        // Her PDKS personeli için eşleştir
        foreach (var pdks in pdksPersonnel.Where(p => !mappedPdksIds.Contains(p.Id)))
        {
            // The first pass compares the employee's stored PdksEnrollId with the PDKS enroll id.
            // If several employees qualify, the first one in query order wins.
            var matchedEmp = cyriviaEmployees.FirstOrDefault(e =>
                e.PdksEnrollId == pdks.EnrollId && !mappedEmpIds.Contains(e.Id));

            // A match by enroll id is preferred. The name comparison below runs only when no free
            // employee has that enroll id.
            if (matchedEmp != null)
            {
                // The PDKS enroll id, full name and department are copied into the mapping, so
                // lists and the log sync can use them without reading PDKS again.
                cyriviaDb.PdksPersonnelMappings.Add(new PdksPersonnelMapping
                {
                    EmployeeId = matchedEmp.Id,
                    PdksPersonnelId = pdks.Id,
                    PdksEnrollId = pdks.EnrollId,
                    PdksFullName = pdks.FullName,
                    PdksDepartment = pdks.Department,
                    IsAutoMatched = true,
                    MappedAt = DateTime.Now
                });
                // Marks both sides as taken right away, so the same employee cannot be matched
                // again by enroll id or by name later in the loop.
                mappedPdksIds.Add(pdks.Id);
                mappedEmpIds.Add(matchedEmp.Id);
                // Counts only mappings made in this run; mappings that already existed are skipped
                // by the loop filter and not counted.
                result.NewMatches++;
            }
            else
            {
                // The name fallback needs both first and last name to be equal after
                // NormalizeName. For example, PDKS "Şükrü Işık" matches employee "sukru isik",
                // because both sides become "SUKRU" and "ISIK".
                var fuzzyMatch = cyriviaEmployees.FirstOrDefault(e =>
                    !mappedEmpIds.Contains(e.Id) &&
                    NormalizeName(e.FirstName) == NormalizeName(pdks.FirstName) &&
                    NormalizeName(e.LastName) == NormalizeName(pdks.LastName));

                // A name match is also stored with IsAutoMatched true, so automatic mappings made
                // by enroll id and by name look the same.
                if (fuzzyMatch != null)
                {
                    cyriviaDb.PdksPersonnelMappings.Add(new PdksPersonnelMapping
                    {
                        EmployeeId = fuzzyMatch.Id,
                        PdksPersonnelId = pdks.Id,
                        PdksEnrollId = pdks.EnrollId,
                        PdksFullName = pdks.FullName,
                        PdksDepartment = pdks.Department,
                        IsAutoMatched = true,
                        MappedAt = DateTime.Now
                    });
                    // Keeps the sets in step with the mapping just added, as in the enroll-id
                    // branch.
                    mappedPdksIds.Add(pdks.Id);
                    mappedEmpIds.Add(fuzzyMatch.Id);
                    result.NewMatches++;
                }
                else
                {
                    // A PDKS person with neither an enroll-id nor a name match is only counted
                    // here. Nothing is written for them.
                    result.UnmatchedPdks++;
                }
            }
        }

        // Counted after the loop, so an employee matched in this run no longer counts as
        // unmatched.
        result.UnmatchedCyrivia = cyriviaEmployees.Count(e => !mappedEmpIds.Contains(e.Id));
        // All new mappings are committed in one call at the end. If it throws, none of them are
        // stored.
        await cyriviaDb.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// Manuel eşleştirme ekle/güncelle
    /// </summary>
    public async Task ManualMatchAsync(int employeeId, int pdksPersonnelId, PdksConnectionSetting? setting = null)
    {
        // PDKS personelini bul
        var pdksPersonnel = await LoadPdksPersonnelAsync(setting);
        // The person is looked up among active PDKS personnel only. An unknown or inactive id
        // makes the method return quietly without changing anything.
        var pdks = pdksPersonnel.FirstOrDefault(p => p.Id == pdksPersonnelId);
        // When no PDKS source is available, LoadPdksPersonnelAsync returns an empty list and the
        // method also ends here.
        if (pdks == null) return;

        // The old mappings are soft-deleted, the new one is added and the employee is updated, all
        // in this one context. They are committed together by the single save at the end.
        await using var cyriviaDb = await _cyriviaDbFactory.CreateDbContextAsync();

        // Eski eşleştirmeleri temizle
        var oldMappings = await cyriviaDb.PdksPersonnelMappings
            .Where(m => (m.EmployeeId == employeeId || m.PdksPersonnelId == pdksPersonnelId) && !m.IsDeleted)
            .ToListAsync();
        // Any live mapping on either side is soft-deleted, whether it belongs to this employee or
        // to this PDKS person. After saving, each of them is linked only through the new mapping.
        foreach (var old in oldMappings)
            old.IsDeleted = true;

        // Yeni eşleştirme
        var mapping = new PdksPersonnelMapping
        {
            EmployeeId = employeeId,
            PdksPersonnelId = pdksPersonnelId,
            PdksEnrollId = pdks.EnrollId,
            PdksFullName = pdks.FullName,
            PdksDepartment = pdks.Department,
            IsAutoMatched = false,
            MappedAt = DateTime.Now
        };
        // IsAutoMatched false marks the mapping as manual, which tells it apart from those created
        // by AutoMatchPersonnelAsync.
        cyriviaDb.PdksPersonnelMappings.Add(mapping);

        // Employee.PdksEnrollId güncelle
        var employee = await cyriviaDb.Employees.FindAsync(employeeId);
        // Writing the enroll id onto the employee lets later AutoMatchPersonnelAsync runs match
        // this pair by enroll id as well. A missing employee only skips this step; the mapping is
        // still saved.
        if (employee != null)
            employee.PdksEnrollId = pdks.EnrollId;

        // All changes are committed in one call, so a failure leaves the old mappings live.
        await cyriviaDb.SaveChangesAsync();
    }

    /// <summary>
    /// Eşleştirmeyi kaldır
    /// </summary>
    public async Task UnmatchAsync(int mappingId)
    {
        // FindAsync can return an entity this context already tracks without querying. With a
        // fresh context, it queries by key.
        await using var cyriviaDb = await _cyriviaDbFactory.CreateDbContextAsync();
        var mapping = await cyriviaDb.PdksPersonnelMappings.FindAsync(mappingId);
        // An unknown id does nothing and does not throw.
        if (mapping != null)
        {
            // Soft delete only. The employee's PdksEnrollId stays set, so a later
            // AutoMatchPersonnelAsync can recreate the same pair through the enroll-id pass.
            mapping.IsDeleted = true;
            await cyriviaDb.SaveChangesAsync();
        }
    }

    #endregion

    #region Sync Operations

    /// <summary>
    /// PDKS'den geçiş loglarını CYRIVIA'ye senkronize et
    /// TimeClockLog tablosuna yazar
    /// </summary>
    public async Task<SyncResult> SyncAttendanceLogsAsync(PdksConnectionSetting? setting = null, DateTime? fromDate = null)
    {
        // Success stays false until the end of the try block. TotalLogs counts every PDKS log
        // read, and NewLogs counts only the rows inserted.
        var result = new SyncResult();

        // The PDKS source follows the same rule as elsewhere: the passed setting first, then the
        // injected factory.
        PdksDbContext? pdksDb = null;

        try
        {
            if (setting != null)
            {
                pdksDb = CreatePdksContext(setting);
            }
            else if (_pdksDbFactory != null)
            {
                pdksDb = await _pdksDbFactory.CreateDbContextAsync();
            }

            // With no setting and no factory, the method reports an error without touching either
            // database.
            if (pdksDb == null)
            {
                result.ErrorMessage = "PDKS bağlantısı yapılandırılmamış.";
                // This early return happens inside the try block, so the finally block still runs.
                // It has nothing to dispose at this point.
                return result;
            }

            // Hangi tarihten itibaren okunacak
            var syncFrom = fromDate ?? setting?.LastSyncAt ?? DateTime.Today.AddDays(-30);

            // The start is chosen in this order: an explicit fromDate, then the setting's
            // LastSyncAt, then 30 days before today. When the factory is used without a setting,
            // only fromDate or the 30-day default apply.
            await using var cyriviaDb = await _cyriviaDbFactory.CreateDbContextAsync();

            // PDKS mapping'leri oku
            var mappings = await cyriviaDb.PdksPersonnelMappings
                .Where(m => !m.IsDeleted)
                .ToListAsync();

            // Each live mapping must have its own enroll id. A repeated one makes ToDictionary
            // throw, and the catch below then reports the whole sync as failed.
            var enrollToEmployee = mappings.ToDictionary(m => m.PdksEnrollId, m => m.EmployeeId);

            // Cihaz bilgilerini oku
            var pdksDevices = await pdksDb.Devices.ToListAsync();
            // CYRIVIA devices are linked to PDKS devices by DeviceCode, which holds the PDKS
            // device id as a string. For example, PDKS device 7 pairs with the CYRIVIA device
            // whose code is "7".
            var cyriviaDevices = await cyriviaDb.TimeClockDevices.Where(d => !d.IsDeleted).ToListAsync();

            // Logs store the PDKS device id, and this map turns it into the CYRIVIA
            // TimeClockDevice id that TimeClockLog rows point to.
            var deviceMapping = new Dictionary<int, int>(); // PDKS Device.Id → CYRIVIA TimeClockDevice.Id

            // Every PDKS device is visited, so each one ends up with a CYRIVIA counterpart before
            // any log is converted.
            foreach (var pdksDevice in pdksDevices)
            {
                // Deleted CYRIVIA devices were filtered out above, so a PDKS device whose
                // counterpart was deleted gets a new CYRIVIA device.
                var cyriviaDevice = cyriviaDevices.FirstOrDefault(d => d.DeviceCode == pdksDevice.Id.ToString());
                // The missing device is created from the PDKS name, IP address, port and enabled
                // flag. ConnectionType is fixed to "TCP".
                if (cyriviaDevice == null)
                {
                    cyriviaDevice = new TimeClockDevice
                    {
                        DeviceCode = pdksDevice.Id.ToString(),
                        DeviceName = pdksDevice.Name,
                        IpAddress = pdksDevice.IpAddress,
                        Port = pdksDevice.Port,
                        ConnectionType = "TCP",
                        IsOnline = pdksDevice.IsEnabled,
                        LastSyncAt = DateTime.Now
                    };
                    // The device is saved right away so the database assigns its Id, which the
                    // mapping below needs.
                    cyriviaDb.TimeClockDevices.Add(cyriviaDevice);
                    await cyriviaDb.SaveChangesAsync();
                    // Added to the local list so a later PDKS device with the same id string
                    // reuses it instead of creating another.
                    cyriviaDevices.Add(cyriviaDevice);
                }
                // Every PDKS device gets an entry, whether matched or newly created.
                deviceMapping[pdksDevice.Id] = cyriviaDevice.Id;
            }

            // Geçiş loglarını oku
            var pdksLogs = await pdksDb.AttendanceLogs
                .Where(l => l.EventTime >= syncFrom)
                .OrderBy(l => l.EventTime)
                .ToListAsync();

            // Logs are read from the start time onward, oldest first, and all of them are counted
            // here, including those skipped below as duplicates or for an unknown device.
            result.TotalLogs = pdksLogs.Count;

            // Mevcut log kayıtlarını kontrol et (duplikat önle)
            var existingLogKeys = await cyriviaDb.TimeClockLogs
                .Where(l => l.LogDateTime >= syncFrom && !l.IsDeleted)
                .Select(l => new { l.EmployeeCode, l.LogDateTime })
                .ToListAsync();

            // The duplicate key is the employee code and the time to the second. For example,
            // enroll id 57 punching at 08:03:09 gives "57_" followed by the date digits and
            // "080309". The same format is built from PDKS logs below, so both sides compare
            // equal.
            var existingKeySet = existingLogKeys
                .Select(l => $"{l.EmployeeCode}_{l.LogDateTime:yyyyMMddHHmmss}")
                .ToHashSet();

            // A log is skipped when its key already exists or when its device is not in the device
            // map.
            foreach (var log in pdksLogs)
            {
                // EnrollId formats the same way as EmployeeCode, which is written from
                // EnrollId.ToString() below, so the two keys match.
                var logKey = $"{log.EnrollId}_{log.EventTime:yyyyMMddHHmmss}";
                // Any fraction of a second is dropped from the key, so two punches by the same
                // person within one second count as one.
                if (existingKeySet.Contains(logKey)) continue;

                // An enroll id with no mapping still produces a log, with a null EmployeeId.
                // ProcessAttendanceAsync later finds such logs through EmployeeCode once a mapping
                // exists.
                int? employeeId = null;
                if (enrollToEmployee.TryGetValue(log.EnrollId, out var empId))
                    employeeId = empId;

                // A log from a device missing from the map is skipped without being counted as
                // new.
                if (!deviceMapping.TryGetValue(log.DeviceId, out var cyriviaDeviceId))
                    continue;

                // Only entry-only and exit-only devices give a direction. Any other mode leaves
                // LogType null, and processing then takes the first and last punch of a day as
                // check-in and check-out.
                string? logType = log.DeviceMode switch
                {
                    PdksDeviceMode.EntryOnly => "IN",
                    PdksDeviceMode.ExitOnly => "OUT",
                    _ => null
                };

                // IsProcessed false marks the log as pending. ProcessAttendanceAsync sets it to
                // true once the log has been used in an attendance record.
                var cyriviaLog = new TimeClockLog
                {
                    DeviceId = cyriviaDeviceId,
                    EmployeeId = employeeId,
                    EmployeeCode = log.EnrollId.ToString(),
                    LogDateTime = log.EventTime,
                    LogType = logType,
                    RawData = $"VerifyMode={log.VerifyMode};DeviceMode={log.DeviceMode};Source={log.Source}",
                    IsProcessed = false
                };

                // The row is only staged here. All new logs are committed together by the single
                // SaveChangesAsync after the loop.
                cyriviaDb.TimeClockLogs.Add(cyriviaLog);
                result.NewLogs++;
                // Adding the key right away also drops repeats within this same batch, not just
                // those already stored.
                existingKeySet.Add(logKey);
            }

            // If this save fails, the catch below records the error and none of the staged logs
            // are stored.
            await cyriviaDb.SaveChangesAsync();

            // Son senkronizasyon zamanını güncelle
            if (setting != null)
            {
                // LastSyncAt is the local time after saving. The next call without fromDate starts
                // reading from here, so punches with an earlier EventTime that reach PDKS later
                // fall outside that window.
                setting.LastSyncAt = DateTime.Now;
                setting.LastSyncStatus = "Success";
                setting.LastSyncLogCount = result.TotalLogs;
                setting.LastSyncNewCount = result.NewLogs;
                // Copies result.Errors, which nothing in this method increases, so a successful
                // run stores its value unchanged.
                setting.LastSyncErrorCount = result.Errors;
                // The setting usually comes from another context, so Update attaches it and writes
                // every column.
                cyriviaDb.PdksConnectionSettings.Update(setting);
                await cyriviaDb.SaveChangesAsync();
            }

            // Success is set only after every save has finished without throwing.
            result.Success = true;
        }
        catch (Exception ex)
        {
            // Any exception from either database ends up here, including a failed open, a
            // duplicate enroll id or a failed save.
            result.ErrorMessage = ex.Message;
            result.Success = false;

            // Hata durumunu da kaydet
            if (setting != null)
            {
                try
                {
                    // A fresh context is used because the first one may hold the changes that just
                    // failed. Reusing it would try to save them again.
                    await using var db = await _cyriviaDbFactory.CreateDbContextAsync();
                    setting.LastSyncAt = DateTime.Now;
                    setting.LastSyncStatus = $"Error: {ex.Message}";
                    // Here the error count increases by one on each failed run, starting from zero
                    // when it is null. A successful run overwrites it with result.Errors.
                    setting.LastSyncErrorCount = (setting.LastSyncErrorCount ?? 0) + 1;
                    db.PdksConnectionSettings.Update(setting);
                    await db.SaveChangesAsync();
                }
                catch { /* Ignore save error */ }
            }
        }
        finally
        {
            // Only a PDKS context built from the setting is disposed in this block.
            if (setting != null) pdksDb?.Dispose();
        }

        return result;
    }

    /// <summary>
    /// Ham log'lardan DevamSatir (AttendanceRecord) oluştur
    /// Vardiya tespiti, mesai hesaplama, gece mesaisi gibi kurallar uygulanır
    /// </summary>
    public async Task<ProcessResult> ProcessAttendanceAsync(int year, int month)
    {
        // Success stays false and Message explains the early exit when no mapping exists.
        var result = new ProcessResult();

        await using var cyriviaDb = await _cyriviaDbFactory.CreateDbContextAsync();

        // The range covers the whole month: the first day and the last day, both at midnight. For
        // a 31-day month, rangeEnd is day 31 at 00:00.
        var rangeStart = new DateTime(year, month, 1);
        // Comparing against rangeEnd at midnight still covers holidays and leaves dated on the
        // last day, because those are stored at midnight.
        var rangeEnd = rangeStart.AddMonths(1).AddDays(-1);

        // Mapping'leri oku
        var mappings = await cyriviaDb.PdksPersonnelMappings
            .Include(m => m.Employee)
            .Where(m => !m.IsDeleted && m.Employee != null)
            .ToListAsync();

        // Only mappings with a loaded employee are processed, since the employee's DepartmentId
        // decides the employee type below.
        if (mappings.Count == 0)
        {
            result.Message = "Eşleştirilmiş personel bulunamadı.";
            return result;
        }

        // Resmi tatilleri oku
        var holidayDates = await cyriviaDb.PublicHolidays
            .Where(h => h.Date >= rangeStart && h.Date <= rangeEnd && !h.IsDeleted)
            .Select(h => h.Date.Date)
            .ToListAsync();
        // Holiday dates are reduced to midnight, so Contains matches currentDate, which is also
        // built at midnight.
        var holidaySet = new HashSet<DateTime>(holidayDates);

        // İzinli personelleri oku
        var approvedLeaves = await cyriviaDb.LeaveRequests
            .Where(lr => lr.StartDate <= rangeEnd &&
                         lr.EndDate >= rangeStart &&
                         lr.Status == LeaveStatus.Approved &&
                         !lr.IsDeleted)
            .ToListAsync();

        // Each mapped employee is processed one at a time. Logs, session days and the shift
        // assignment are loaded again for every employee.
        foreach (var mapping in mappings)
        {
            var employeeId = mapping.EmployeeId;
            // EmployeeCode on TimeClockLog holds the enroll id as a string, so the mapping's
            // enroll id is turned into a string to compare with it.
            var enrollId = mapping.PdksEnrollId.ToString();

            // Bu personelin log'larını oku
            var logs = await cyriviaDb.TimeClockLogs
                .Where(l => l.EmployeeCode == enrollId &&
                           l.LogDateTime >= rangeStart.AddDays(-1) &&
                           l.LogDateTime < rangeEnd.AddDays(1).AddHours(8) &&
                           !l.IsDeleted)
                .OrderBy(l => l.LogDateTime)
                .ToListAsync();

            // An employee with no punches in the window gets no records at all, not even leave,
            // holiday or Sunday ones.
            if (logs.Count == 0) continue;

            // Punches are split into sessions and each session is dated as on the PDKS grid, so a
            // night shift's exit next morning stays with its entry, while a day shift's check-in
            // the next morning opens the next day instead of closing this one.
            var sessionDays = new Dictionary<long, DateOnly>();
            // Every log in a session gets the same assigned day. A session dated outside the month
            // is never read by the day loop below.
            foreach (var session in PdksAttendanceCalculator.GroupLogsIntoSessions(
                         logs.Select(l => new PdksAttendanceLog { Id = l.Id, EventTime = l.LogDateTime }).ToList()))
                foreach (var sessionLog in session)
                    sessionDays[sessionLog.Id] = _calculator.AssignSessionToDay(session,
                        mapping.Employee!.DepartmentId > 0 ? PdksEmployeeType.WhiteCollar : PdksEmployeeType.BlueCollar);

            // One shift assignment serves the whole month: the active one with the latest
            // effective date whose range overlaps the month. A mid-month change of shift is
            // therefore not reflected.
            var shiftAssignment = await cyriviaDb.ShiftAssignments
                .Include(sa => sa.ShiftDefinition)
                .Where(sa => sa.EmployeeId == employeeId &&
                            sa.EffectiveDate <= rangeEnd &&
                            (sa.EndDate == null || sa.EndDate >= rangeStart) &&
                            !sa.IsDeleted && sa.IsActive)
                .OrderByDescending(sa => sa.EffectiveDate)
                .FirstOrDefaultAsync();

            // Her gün için işle
            var date = DateOnly.FromDateTime(rangeStart);
            // The loop walks each calendar day of the month and creates at most one PDKS record
            // per day.
            while (date <= DateOnly.FromDateTime(rangeEnd))
            {
                // currentDate is midnight of the day, the same form used for the holiday set, the
                // leave check and the stored Date.
                var currentDate = date.ToDateTime(TimeOnly.MinValue);

                // Bu gün için zaten kayıt var mı?
                var existing = await cyriviaDb.AttendanceRecords
                    .FirstOrDefaultAsync(a =>
                        a.EmployeeId == employeeId &&
                        a.Date == currentDate &&
                        a.Source == "PDKS" &&
                        !a.IsDeleted);

                // Days that already have a live PDKS record are skipped, so running the method
                // again adds only missing days. The logs of a skipped day are not marked as
                // processed.
                if (existing != null)
                {
                    date = date.AddDays(1);
                    continue;
                }

                // İzinli mi?
                var leave = approvedLeaves.FirstOrDefault(lr =>
                    lr.EmployeeId == employeeId &&
                    lr.StartDate.Date <= currentDate &&
                    lr.EndDate.Date >= currentDate);

                // Resmi tatil mi?
                bool isHoliday = holidaySet.Contains(currentDate);

                // Pazar mı?
                bool isSunday = currentDate.DayOfWeek == DayOfWeek.Sunday;

                // Bu gün için log'ları al: bu güne atanmış oturumlar (gece vardiyasının ertesi sabaha taşan çıkışı dahil)
                var dayLogs = logs.Where(l => sessionDays[l.Id] == date).ToList();

                // Leave wins over holiday and Sunday when there are no punches.
                if (leave != null && dayLogs.Count == 0)
                {
                    // İzinli ve PDKS'de kayıt yok → izin kaydı oluştur
                    var leaveRecord = new AttendanceRecord
                    {
                        EmployeeId = employeeId,
                        Date = currentDate,
                        WorkHours = 0,
                        Status = AttendanceStatus.Leave,
                        Source = "PDKS",
                        IsApproved = true,
                        Notes = $"İzinli ({leave.RequestNumber})"
                    };
                    // Leave and off-day records are only staged here. They are committed by a
                    // later per-day save or by the final save.
                    cyriviaDb.AttendanceRecords.Add(leaveRecord);
                    result.RecordsCreated++;
                }
                else if ((isHoliday || isSunday) && dayLogs.Count == 0)
                {
                    // Tatil veya Pazar, PDKS'de kayıt yok → off
                    var offRecord = new AttendanceRecord
                    {
                        EmployeeId = employeeId,
                        Date = currentDate,
                        WorkHours = 0,
                        Status = isHoliday ? AttendanceStatus.HolidayWork : AttendanceStatus.SundayWork,
                        Source = "PDKS",
                        IsApproved = true,
                        Notes = isHoliday ? "Resmi tatil" : "Pazar"
                    };
                    cyriviaDb.AttendanceRecords.Add(offRecord);
                    result.RecordsCreated++;
                }
                else if (dayLogs.Count > 0)
                {
                    // Giriş/çıkış belirle
                    var checkInLog = dayLogs.OrderBy(l => l.LogDateTime).First();
                    // Both are taken from the same sorted list. With a single log, check-in and
                    // check-out are the same log, and checkOut is then left null.
                    var checkOutLog = dayLogs.OrderBy(l => l.LogDateTime).Last();

                    var checkIn = checkInLog.LogDateTime.TimeOfDay;
                    TimeSpan? checkOut = dayLogs.Count > 1
                        ? checkOutLog.LogDateTime.TimeOfDay
                        : null;

                    // İzinli ama PDKS'de giriş/çıkış var → PDKS kaydını kullan (mesai/ek kayıt)

                    // Vardiya tespiti
                    var checkInTime = TimeOnly.FromDateTime(checkInLog.LogDateTime);
                    var employeeType = mapping.Employee!.DepartmentId > 0
                        ? PdksEmployeeType.WhiteCollar
                        : PdksEmployeeType.BlueCollar;

                    // The shift detector returns the shift start and end, the break length and the
                    // shift definition id. It receives the assignment, which may be null.
                    var (shiftStart, shiftEnd, breakMinutes, shiftDefId) = _shiftDetector.ResolveShift(
                        checkInTime, employeeType, shiftAssignment);

                    // Çalışma saatlerini hesapla
                    decimal workHours = 0;
                    if (checkOut.HasValue)
                    {
                        // Worked time runs from the first to the last punch minus the break,
                        // floored at zero, then rounded to two decimals in hours. For example,
                        // 07:55 to 17:10 is 555 minutes; minus a 60-minute break that is 495
                        // minutes, or 8.25 hours.
                        var rawMinutes = (checkOutLog.LogDateTime - checkInLog.LogDateTime).TotalMinutes;
                        var workMinutes = rawMinutes - breakMinutes;
                        workHours = Math.Round((decimal)Math.Max(0, workMinutes) / 60, 2);
                    }

                    // Geç giriş
                    int lateMinutes = 0;
                    // Compares times of day only. A check-in after midnight is compared against
                    // the shift start on the same clock.
                    if (checkInTime > shiftStart)
                    {
                        // Lateness counts only when it is more than 0 and under 60 minutes,
                        // truncated to whole minutes. For a 08:00 start, a check-in at 08:17:45
                        // gives 17; at 09:10 it gives 70, which is dropped to 0.
                        var lateTime = checkInTime.ToTimeSpan() - shiftStart.ToTimeSpan();
                        if (lateTime.TotalMinutes > 0 && lateTime.TotalMinutes < 60)
                            lateMinutes = (int)lateTime.TotalMinutes;
                    }

                    // Durum belirle
                    var status = AttendanceStatus.Normal;
                    // Leave comes first, then late. Incomplete replaces only Normal, so a late
                    // arrival with a single punch stays Late.
                    if (leave != null)
                        status = AttendanceStatus.Leave; // İzinli ama PDKS kaydı var
                    else if (lateMinutes > 0)
                        status = AttendanceStatus.Late;

                    if (!checkOut.HasValue && status == AttendanceStatus.Normal)
                        status = AttendanceStatus.Incomplete;

                    // Overtime is worked time beyond 8.5 hours, whatever the shift length. For
                    // example, 9.5 worked hours give 1.0 overtime hour.
                    decimal overtimeHours = 0;

                    // Mesai hesaplama
                    if (workHours > 8.5m)
                    {
                        overtimeHours = workHours - 8.5m;
                    }

                    // With a shift definition, the note names the assigned shift. Otherwise it
                    // holds the detector's text for the check-in time and employee type.
                    var notes = shiftDefId != null
                        ? $"PDKS Sync - Vardiya: {shiftAssignment?.ShiftDefinition?.ShiftName}"
                        : $"PDKS Sync - {_shiftDetector.DetectShift(checkInTime, employeeType)}";

                    // İzinli ve PDKS kaydı varsa not ekle
                    if (leave != null && dayLogs.Count > 0)
                    {
                        notes += $" | İzinli günde PDKS girişi ({leave.RequestNumber})";
                    }

                    // CheckOutTime and CheckOutDateTime are both null for a single punch, which
                    // matches the Incomplete status and zero work hours.
                    var record = new AttendanceRecord
                    {
                        EmployeeId = employeeId,
                        Date = currentDate,
                        ShiftDefinitionId = shiftDefId,
                        CheckInTime = checkIn,
                        CheckOutTime = checkOut,
                        CheckInDateTime = checkInLog.LogDateTime,
                        CheckOutDateTime = dayLogs.Count > 1 ? checkOutLog.LogDateTime : null,
                        BreakMinutes = breakMinutes,
                        WorkHours = workHours,
                        OvertimeHours = overtimeHours,
                        LateMinutes = lateMinutes,
                        Status = status,
                        Source = "PDKS",
                        IsApproved = true,
                        Notes = notes
                    };

                    // The record is saved right away so it gets an Id before the overtime row
                    // below refers to it through AttendanceRecordId.
                    cyriviaDb.AttendanceRecords.Add(record);
                    // This save also commits anything staged earlier in this context, such as the
                    // leave and off-day records or the processed flags of earlier days.
                    await cyriviaDb.SaveChangesAsync();

                    result.RecordsCreated++;

                    // Mesai kaydı oluştur
                    if (overtimeHours > 0)
                    {
                        // The overtime type and multiplier are chosen in this order: holiday 2.0,
                        // Sunday 2.0, night 1.5, else weekday 1.5. A holiday that falls on a
                        // Sunday is recorded as holiday.
                        OvertimeType otType = OvertimeType.Weekday;
                        decimal otMultiplier = 1.5m;

                        if (isHoliday) { otType = OvertimeType.Holiday; otMultiplier = 2.0m; }
                        else if (isSunday) { otType = OvertimeType.Sunday; otMultiplier = 2.0m; }
                        else if (PdksShiftDetector.IsNightWork(checkIn, checkOut ?? checkIn)) { otType = OvertimeType.Night; otMultiplier = 1.5m; }

                        // The overtime runs from the shift end to the check-out time, or it starts
                        // and ends at the shift end when there is no check-out. It is created
                        // already approved.
                        var overtime = new Overtime
                        {
                            EmployeeId = employeeId,
                            Date = currentDate,
                            StartTime = shiftEnd.ToTimeSpan(),
                            EndTime = checkOut ?? shiftEnd.ToTimeSpan(),
                            Hours = overtimeHours,
                            Type = otType,
                            Status = OvertimeStatus.Approved,
                            Multiplier = otMultiplier,
                            AttendanceRecordId = record.Id,
                            Reason = "PDKS Otomatik",
                            RequestedAt = DateTime.Now
                        };
                        cyriviaDb.Overtimes.Add(overtime);
                    }

                    // Log'ları işlenmiş olarak işaretle
                    foreach (var log in dayLogs)
                    {
                        // The logs were read by the query above and are tracked by this context,
                        // so FindAsync returns them without another round trip. The flags are
                        // committed with the next save.
                        var trackLog = await cyriviaDb.TimeClockLogs.FindAsync(log.Id);
                        if (trackLog != null)
                        {
                            trackLog.IsProcessed = true;
                            trackLog.ProcessedAt = DateTime.Now;
                        }
                    }
                }

                date = date.AddDays(1);
            }
        }

        // Commits whatever is still pending after the last employee, such as records of days
        // without punches, overtime rows and the last processed flags.
        await cyriviaDb.SaveChangesAsync();
        result.Success = true;
        result.Message = $"{result.RecordsCreated} devam kaydı oluşturuldu.";
        return result;
    }

    /// <summary>
    /// Çapraz doğrulama: PDKS log sayısı vs CYRIVIA kayıt sayısı
    /// </summary>
    public async Task<List<SyncValidationItem>> CrossValidateAsync(int year, int month, PdksConnectionSetting? setting = null)
    {
        // Returns an empty list when no PDKS source is available.
        var issues = new List<SyncValidationItem>();

        PdksDbContext? pdksDb = null;
        try
        {
            if (setting != null)
                pdksDb = CreatePdksContext(setting);
            else if (_pdksDbFactory != null)
                pdksDb = await _pdksDbFactory.CreateDbContextAsync();

            if (pdksDb == null) return issues;

            // Unlike ProcessAttendanceAsync, the range here holds calendar dates only. The PDKS
            // query below uses the half-open span from day 1 at midnight to the first day of the
            // next month at midnight.
            var rangeStart = new DateOnly(year, month, 1);
            var rangeEnd = new DateOnly(year, month, DateTime.DaysInMonth(year, month));

            // PDKS personellerini oku
            var pdksPersonnel = await pdksDb.Personnel
                .Where(p => p.IsActive)
                .ToListAsync();

            // PDKS log sayıları
            var pdksLogCounts = await pdksDb.AttendanceLogs
                .Where(l => l.EventTime >= rangeStart.ToDateTime(TimeOnly.MinValue) &&
                           l.EventTime < rangeEnd.AddDays(1).ToDateTime(TimeOnly.MinValue))
                .GroupBy(l => l.EnrollId)
                .Select(g => new { EnrollId = g.Key, Count = g.Count() })
                .ToListAsync();

            // CYRIVIA mapping'leri
            await using var cyriviaDb = await _cyriviaDbFactory.CreateDbContextAsync();

            // Deleted mappings are left out, so someone unmatched through UnmatchAsync shows up as
            // unmapped here.
            var mappings = await cyriviaDb.PdksPersonnelMappings
                .Include(m => m.Employee)
                .Where(m => !m.IsDeleted)
                .ToListAsync();

            // CYRIVIA personel kayıt sayıları
            var cyriviaRecordCounts = await cyriviaDb.AttendanceRecords
                .Where(r => r.Date >= rangeStart.ToDateTime(TimeOnly.MinValue) &&
                           r.Date <= rangeEnd.ToDateTime(TimeOnly.MinValue) &&
                           r.Source == "PDKS" && !r.IsDeleted)
                .GroupBy(r => r.EmployeeId)
                .Select(g => new { EmployeeId = g.Key, Days = g.Count() })
                .ToListAsync();

            // EmployeeId is the grouping key, so the keys are unique and ToDictionary cannot fail
            // on repeats.
            var cyriviaCountDict = cyriviaRecordCounts.ToDictionary(r => r.EmployeeId, r => r.Days);

            // Two cases are reported. An unmapped person with logs gives a Warning, and a mapped
            // person with logs but no records gives an Error. Differing counts above zero are not
            // reported.
            foreach (var pdks in pdksPersonnel)
            {
                var mapping = mappings.FirstOrDefault(m => m.PdksPersonnelId == pdks.Id);
                // People with no logs in the month get a count of 0 and are never reported.
                var pdksLogCount = pdksLogCounts.FirstOrDefault(l => l.EnrollId == pdks.EnrollId)?.Count ?? 0;

                // An unmapped person with no logs is skipped without a report.
                if (mapping == null)
                {
                    if (pdksLogCount > 0)
                    {
                        issues.Add(new SyncValidationItem
                        {
                            PersonnelName = pdks.FullName,
                            Department = pdks.Department,
                            IssueType = "Eşleşmemiş",
                            Description = $"PDKS'de {pdksLogCount} kayıt var, CYRIVIA'de eşleştirme yok.",
                            Severity = "Warning"
                        });
                    }
                    continue;
                }

                // An employee with no PDKS records this month is missing from the dictionary and
                // counts as 0.
                var cyriviaCount = cyriviaCountDict.GetValueOrDefault(mapping.EmployeeId, 0);

                // Uyumsuzluk: PDKS'de var ama CYRIVIA'de yok
                if (pdksLogCount > 0 && cyriviaCount == 0)
                {
                    issues.Add(new SyncValidationItem
                    {
                        PersonnelName = pdks.FullName,
                        Department = pdks.Department,
                        CyriviaEmployeeName = mapping.Employee?.FullName,
                        IssueType = "Eksik Kayıt",
                        Description = $"PDKS'de {pdksLogCount} log var ama CYRIVIA'de devam kaydı yok. Senkronizasyon gerekli.",
                        Severity = "Error"
                    });
                }
            }
        }
        finally
        {
            // Only a context built from the setting is disposed in this block.
            if (setting != null) pdksDb?.Dispose();
        }

        return issues;
    }

    /// <summary>
    /// Resmi tatilleri PDKS'den CYRIVIA'ye senkronize et
    /// </summary>
    public async Task<int> SyncHolidaysAsync(PdksConnectionSetting setting)
    {
        PdksDbContext? pdksDb = null;
        try
        {
            // The setting is declared non-nullable but is still checked. When it is null, the
            // injected factory is used instead.
            pdksDb = setting != null ? CreatePdksContext(setting) : null;

            if (pdksDb == null && _pdksDbFactory != null)
                pdksDb = await _pdksDbFactory.CreateDbContextAsync();

            // Without any PDKS source, the method reports zero holidays added.
            if (pdksDb == null) return 0;

            var pdksHolidays = await pdksDb.OfficialHolidays.ToListAsync();

            await using var cyriviaDb = await _cyriviaDbFactory.CreateDbContextAsync();

            // Holidays are compared by date only. A PDKS holiday is skipped when any live CYRIVIA
            // holiday falls on the same day, even under another name.
            var existingDates = await cyriviaDb.PublicHolidays
                .Where(h => !h.IsDeleted)
                .Select(h => h.Date.Date)
                .ToListAsync();
            var existingSet = new HashSet<DateTime>(existingDates);

            int added = 0;
            foreach (var h in pdksHolidays)
            {
                // The PDKS date becomes midnight of that day, the same form as the existing dates
                // selected above.
                var date = h.Date.ToDateTime(TimeOnly.MinValue);
                if (existingSet.Contains(date)) continue;

                // Added holidays are marked as one-off and tagged "PDKS Sync" in the description,
                // with the year copied from the date.
                cyriviaDb.PublicHolidays.Add(new PublicHoliday
                {
                    Name = h.Name,
                    Date = date,
                    Year = h.Date.Year,
                    IsRecurring = false,
                    Description = "PDKS Sync"
                });
                added++;
            }

            // Saves only when something was added, so a run that finds nothing new makes no
            // database write.
            if (added > 0)
                await cyriviaDb.SaveChangesAsync();

            // The count is the number of rows staged and saved, which is also the number of new
            // CYRIVIA holidays.
            return added;
        }
        finally
        {
            // Only a context built from the setting is disposed in this block.
            if (setting != null) pdksDb?.Dispose();
        }
    }

    /// <summary>
    /// Senkronizasyon durumunu özetle
    /// </summary>
    public async Task<SyncStatusInfo> GetSyncStatusAsync()
    {
        await using var cyriviaDb = await _cyriviaDbFactory.CreateDbContextAsync();

        // Uses the same filter as GetActiveConnectionAsync, and IsConfigured is false when no
        // active setting exists.
        var setting = await cyriviaDb.PdksConnectionSettings
            .Where(c => c.IsActive && !c.IsDeleted)
            .FirstOrDefaultAsync();

        // Counts unprocessed logs across all employees, including logs with no mapped employee.
        // These stay pending until a mapping exists and the month is processed.
        var pendingLogs = await cyriviaDb.TimeClockLogs
            .Where(l => !l.IsProcessed && !l.IsDeleted)
            .CountAsync();

        // Counts live mappings, manual and automatic together.
        var mappedCount = await cyriviaDb.PdksPersonnelMappings
            .Where(m => !m.IsDeleted)
            .CountAsync();

        // Without a setting, the counts fall back to 0 and the interval to 30 minutes, while the
        // time and status stay null.
        return new SyncStatusInfo
        {
            IsConfigured = setting != null,
            LastSyncAt = setting?.LastSyncAt,
            LastSyncStatus = setting?.LastSyncStatus,
            LastSyncLogCount = setting?.LastSyncLogCount ?? 0,
            LastSyncNewCount = setting?.LastSyncNewCount ?? 0,
            PendingLogCount = pendingLogs,
            MappedPersonnelCount = mappedCount,
            SyncIntervalMinutes = setting?.SyncIntervalMinutes ?? 30
        };
    }

    /// <summary>
    /// PDKS cihaz listesini oku
    /// </summary>
    public async Task<List<PdksDevice>> LoadDevicesAsync(PdksConnectionSetting? setting = null)
    {
        PdksDbContext? db = null;
        try
        {
            // The same three-way choice as LoadPdksPersonnelAsync: the setting, then the factory,
            // else an empty list.
            if (setting != null)
                db = CreatePdksContext(setting);
            else if (_pdksDbFactory != null)
                db = await _pdksDbFactory.CreateDbContextAsync();
            else
                return new List<PdksDevice>();

            // Devices come back ordered by name and detached, because contexts built from a
            // setting do not track.
            return await db.Devices.OrderBy(d => d.Name).ToListAsync();
        }
        finally
        {
            // Only a context built from the setting is disposed in this block.
            if (setting != null) db?.Dispose();
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// İsim normalizasyonu (büyük/küçük harf, Türkçe karakter)
    /// </summary>
    private static string NormalizeName(string name)
    {
        // Turkish letters are replaced with their plain forms before upper-casing. Without this,
        // the invariant upper case of "i" and the dotted capital "İ" would differ. For example, "
        // Çağrı " becomes "CAGRI", the same as "cagri".
        return name.Trim()
            .Replace("İ", "I").Replace("ı", "i")
            .Replace("Ö", "O").Replace("ö", "o")
            .Replace("Ü", "U").Replace("ü", "u")
            .Replace("Ş", "S").Replace("ş", "s")
            .Replace("Ç", "C").Replace("ç", "c")
            .Replace("Ğ", "G").Replace("ğ", "g")
            .ToUpperInvariant();
    }

    /// <summary>
    /// Beklenen iş günü sayısı hesapla (log sayısı / 2, en az 1)
    /// </summary>
    private static int CalculateExpectedWorkDays(int logCount)
    {
        return Math.Max(1, logCount / 2);
    }

    #endregion
}
