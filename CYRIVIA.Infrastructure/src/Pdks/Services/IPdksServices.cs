/*
 * Declares plain carriers for PDKS results and reports: auto-match counts, log sync outcomes,
 * processing results, validation items, sync status, and SGK compliance reports with their
 * violations. None of them has behaviour except IsCompliant, which it derives from the violation
 * list. Severity is free text, not an enum, so only the exact strings the comments name take
 * effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYRIVIA.Infrastructure.Pdks.Services;

public class AutoMatchResult
{
    public int NewMatches { get; set; }
    public int UnmatchedPdks { get; set; }
    public int UnmatchedCyrivia { get; set; }
}

public class SyncResult
{
    public bool Success { get; set; }
    public int TotalLogs { get; set; }
    public int NewLogs { get; set; }
    public int Errors { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ProcessResult
{
    public bool Success { get; set; }
    public int RecordsCreated { get; set; }
    public string? Message { get; set; }
}

public class SyncValidationItem
{
    public string? Department { get; set; }
    public string PersonnelName { get; set; } = "";
    public string    IssueType { get; set; } = "";
    public string    Description { get; set; } = "";
    public string    Severity { get; set; } = "Info";  // Info, Warning, Error
    public string? CyriviaEmployeeName { get; set; }
}

public class SyncStatusInfo
{
    public bool IsConfigured { get; set; }
    public DateTime? LastSyncAt { get; set; }
    public string? LastSyncStatus { get; set; }
    public int LastSyncLogCount { get; set; }
    public int LastSyncNewCount { get; set; }
    public int PendingLogCount { get; set; }
    public int MappedPersonnelCount { get; set; }
    public int SyncIntervalMinutes { get; set; }
}

public class SgkComplianceReport
{
    public int EmployeeId { get; set; }
    public string EmployeeName { get; set; } = "";
    public int Year { get; set; }
    public int Month { get; set; }
    
    public int WorkDays { get; set; }
    public decimal TotalWorkHours { get; set; }
    public decimal TotalOvertimeHours { get; set; }
    public decimal YearlyOvertimeHours { get; set; } // Kümülatif Mesai
    
    public int AnnualLeaveEntitlement { get; set; }
    public decimal UsedLeaveDays { get; set; }
    public decimal RemainingLeaveDays { get; set; }
    
    public List<SgkViolation> Violations { get; set; } = new();
    /// <summary>
    /// True when no violation's Severity equals "Error". The test is case-sensitive, so "error"
    /// does not count, and an empty list gives true. Two Warnings and one Info still count as
    /// compliant.
    /// </summary>
    public bool IsCompliant => Violations.All(v => v.Severity != "Error");
}

public class SgkViolation
{
    public int? EmployeeId { get; set; }
    public string? EmployeeName { get; set; }
    public DateTime? Date { get; set; }
    public SgkViolationType Type { get; set; }
    public string Description { get; set; } = "";
    /// <summary>
    /// Defaults to Warning, where SyncValidationItem defaults to Info. A violation made without a
    /// severity therefore leaves IsCompliant true.
    /// </summary>
    public string Severity { get; set; } = "Warning"; // Info, Warning, Error
}
