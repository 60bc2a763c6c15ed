using System;

namespace CYRIVIA.Infrastructure.Pdks.Entities;

/// <summary>
/// PDKS entegrasyon bölümü - Puantaj Yoklama Durumu Enum
/// </summary>
[Flags]
public enum PdksAttendanceStatus
{
    /// <summary>
    /// As flags, one day can combine statuses; Late | Overtime is 10. HasFlag(None) is always true,
    /// so test None with equality.
    /// </summary>
    None = 0,
    Normal = 1,
    Late = 2,
    EarlyExit = 4,
    Overtime = 8,
    SundayWork = 16,
    HolidayWork = 32,
    MissingEntry = 64,
    MissingExit = 128,
    Absent = 256,
    Holiday = 512,
    Anomaly = 1024
}
