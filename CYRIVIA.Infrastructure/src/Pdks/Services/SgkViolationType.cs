namespace CYRIVIA.Infrastructure.Pdks.Services;

/// <summary>
/// SGK / İş Kanunu uygunluk ihlali türü.
/// </summary>
public enum SgkViolationType
{
    DailyOverTime,
    WeeklyOverTime,
    NightWorkOverTime,
    ManOvertimeExceeded,
    ManOvertimeApproaching,
    MissingLeaveRecord,
    InvalidShiftPlan
}
