using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Pdks.Entities;

namespace CYRIVIA.Infrastructure.Pdks.Services;

public class ActivePersonnelResult
{
    public int Count { get; set; }
    public List<ActivePersonnelItem> Personnel { get; set; } = new();
}

public class ActivePersonnelItem
{
    public string Name { get; set; } = "";
    public string Department { get; set; } = "-";
    public string EntryTime { get; set; } = "";
    public string Status { get; set; } = "";
    public string EntrySortKey { get; set; } = "";
    public string? EntryDateLabel { get; set; }
    public string? LastTime { get; set; }
    public string LastSortKey { get; set; } = "";
    public int PunchCount { get; set; }
}

/// <summary>
/// PDKS vardiya tespiti ve çalışma saati hesaplama.
/// </summary>
public class PdksShiftDetector
{
    /// <summary>
    /// Vardiya türünü tespit et: ofis personeli her zaman Office, diğerleri ilk giriş saatine göre (HBYS saat aralıkları).
    /// </summary>
    public PdksShiftType DetectShift(TimeOnly firstEntry, PdksEmployeeType employeeType)
    {
        // Ofis personeli her zaman Office
        if (employeeType == PdksEmployeeType.Office)
            return PdksShiftType.Office;

        // HBYS standartları: Gündüz 05:00–09:59, Akşam 13:00–17:59, Gece 21:00–01:59
        if (firstEntry >= new TimeOnly(5, 0) && firstEntry < new TimeOnly(10, 0))
            return PdksShiftType.Day;

        if (firstEntry >= new TimeOnly(13, 0) && firstEntry < new TimeOnly(18, 0))
            return PdksShiftType.Evening;

        // The night window wraps past midnight, so the two bounds are joined with OR. For example,
        // 01:30 counts as Night.
        if (firstEntry >= new TimeOnly(21, 0) || firstEntry < new TimeOnly(2, 0))
            return PdksShiftType.Night;

        // First entries from 10:00–12:59, 18:00–20:59 and 02:00–04:59 fall here. GetShiftTimes
        // then gives day-shift times and GetBreakMinutes gives 30.
        return PdksShiftType.Unknown;
    }

    /// <summary>
    /// Vardiya türüne göre varsayılan başlangıç ve bitiş saatleri.
    /// </summary>
    public (TimeOnly start, TimeOnly end) GetShiftTimes(PdksShiftType shift)
    {
        // The Night end is earlier than its start, so callers must treat end < start as crossing
        // midnight. 23:30→07:30 is 8 hours.
        return shift switch
        {
            PdksShiftType.Day => (new TimeOnly(7, 30), new TimeOnly(15, 30)),   // 8 saat (30 dk mola dahil)
            PdksShiftType.Evening => (new TimeOnly(15, 30), new TimeOnly(23, 30)), // 8 saat (30 dk mola dahil)
            PdksShiftType.Night => (new TimeOnly(23, 30), new TimeOnly(7, 30)),  // 8 saat (30 dk mola dahil)
            PdksShiftType.Office => (new TimeOnly(8, 0), new TimeOnly(18, 30)),   // 10.5 saat (1.5 mola dahil)
            _ => (new TimeOnly(7, 30), new TimeOnly(15, 30)) // Varsayılan: Gündüz
        };
    }

    public int GetBreakMinutes(PdksShiftType shift)
    {
        return shift == PdksShiftType.Office ? 90 : 30; // Ofis: 1.5h Nöbet: 30min
    }

    /// <summary>
    /// Vardiya çözümle: Önce ShiftAssignment'a bak, yoksa varsayılana göre tespit et.
    /// Dönen değerler: (start, end, breakMinutes, shiftDefinitionId).
    /// </summary>
    public (TimeOnly start, TimeOnly end, int breakMinutes, int? shiftDefinitionId) ResolveShift(
        TimeOnly firstEntry, PdksEmployeeType employeeType, ShiftAssignment? assignment)
    {
        // An assigned definition overrides both first entry and employee type. A null assignment
        // or definition falls through to detection.
        if (assignment?.ShiftDefinition != null)
        {
            var sd = assignment.ShiftDefinition;
            // TimeOnly.FromTimeSpan throws unless the value is from zero up to, but not including,
            // 24 hours.
            var start = TimeOnly.FromTimeSpan(sd.StartTime);
            var end = TimeOnly.FromTimeSpan(sd.EndTime);
            // The definition id is non-null only on this path, which tells callers the times came
            // from an assignment.
            return (start, end, sd.BreakDurationMinutes, sd.Id);
        }

        var shift = DetectShift(firstEntry, employeeType);
        var (s, e) = GetShiftTimes(shift);
        return (s, e, GetBreakMinutes(shift), null);
    }

    /// <summary>
    /// Gece mesaisi kontrolü: Giriş 20:00 veya sonrası ya da 06:00 öncesi, veya Çıkış 20:00 sonrası.
    /// </summary>
    public static bool IsNightWork(TimeSpan checkIn, TimeSpan checkOut)
    {
        var thresholdStart = new TimeSpan(20, 0, 0); // 20:00
        var thresholdEnd = new TimeSpan(6, 0, 0);   // 06:00
        
        // Times are compared by time of day only. For example, 08:00–20:30 counts as night work.
        return checkIn >= thresholdStart || checkIn < thresholdEnd || checkOut > thresholdStart;
    }

    /// <summary>
    /// Vardiya adı gösterimi.
    /// </summary>
    public string GetShiftDisplayName(PdksShiftType shift)
    {
        // These label times repeat GetShiftTimes and must be changed with it.
        return shift switch
        {
            PdksShiftType.Day => "Gündüz (07:30-15:30)",
            PdksShiftType.Evening => "Akşam (15:30-23:30)",
            PdksShiftType.Night => "Gece (23:30-07:30)",
            PdksShiftType.Office => "Ofis (08:00-18:30)",
            _ => "Bilinmiyor"
        };
    }
}
