/*
 * Display items for the PDKS personnel-matching and device screens. Each class holds plain
 * settable data, and its read-only properties turn that data into Turkish labels, icon names and
 * colour brushes for binding. Each read of a brush property builds a new SolidColorBrush. None of
 * these classes raises change notifications, so changing a source property such as IsMapped does
 * not by itself refresh a bound label or colour.
 */
using System;
using System.Windows.Media;
using CYRIVIA.Infrastructure.Pdks.Entities;

namespace CYRIVIA.Desktop.ViewModels.HR;

/// <summary>
/// PDKS personel eşleştirme için PdksPersonnel model.
/// </summary>
public class PdksPersonnelMatchItem
{
    public int PdksPersonnelId { get; set; }
    public int EnrollId { get; set; }
    public string FullName { get; set; } = "";
    public string? Department { get; set; }
    public PdksEmployeeType EmployeeType { get; set; }
    public bool IsMapped { get; set; }
    public int? MappedEmployeeId { get; set; }
    public string? MappedEmployeeName { get; set; }

    /// <summary>
    /// Any value other than the three named members falls through to "Belirsiz".
    /// </summary>
    public string EmployeeTypeText => EmployeeType switch
    {
        PdksEmployeeType.Production => "Üretim",
        PdksEmployeeType.Office => "Ofis",
        PdksEmployeeType.Other => "Diğer",
        _ => "Belirsiz"
    };

    /// <summary>
    /// Green when mapped and orange while waiting. The employee-side item below uses grey rather
    /// than orange for the unmapped case.
    /// </summary>
    public SolidColorBrush StatusBrush => IsMapped
        ? new SolidColorBrush(Color.FromRgb(76, 175, 80))
        : new SolidColorBrush(Color.FromRgb(255, 152, 0));

    public string StatusText => IsMapped ? "Eşleşmiş" : "Bekliyor";
}

/// <summary>
/// CYRIVIA Personel eşleştirme için Employee model.
/// </summary>
public class EmployeeMatchItem
{
    public int EmployeeId { get; set; }
    public string EmployeeCode { get; set; } = "";
    public string FullName { get; set; } = "";
    public string? Department { get; set; }
    public int? PdksEnrollId { get; set; }
    public bool IsMapped { get; set; }
    public int? MappedPdksPersonnelId { get; set; }
    public string? MappedPdksName { get; set; }

    /// <summary>
    /// Unmapped employees show grey, not the orange used for unmatched PDKS personnel.
    /// </summary>
    public SolidColorBrush StatusBrush => IsMapped
        ? new SolidColorBrush(Color.FromRgb(76, 175, 80))
        : new SolidColorBrush(Color.FromRgb(158, 158, 158));

    public string StatusText => IsMapped ? "Eşleşmiş" : "Eşleşmemiş";
}

/// <summary>
/// Eşleşme kaydı görüntüleme.
/// </summary>
public class PersonnelMappingItem
{
    public int MappingId { get; set; }
    public int EmployeeId { get; set; }
    public string EmployeeName { get; set; } = "";
    public int PdksPersonnelId { get; set; }
    public string PdksName { get; set; } = "";
    public int PdksEnrollId { get; set; }
    public string? Department { get; set; }
    public bool IsAutoMatched { get; set; }
    public DateTime MappedAt { get; set; }

    /// <summary>
    /// Any record not flagged as auto-matched, including the default false, reads as "Manuel".
    /// </summary>
    public string MatchTypeText => IsAutoMatched ? "Otomatik" : "Manuel";
}

/// <summary>
/// Senkronizasyon doğrulama sonucu gösterim için.
/// </summary>
public class SyncValidationDisplayItem
{
    public string PersonnelName { get; set; } = "";
    public string? Department { get; set; }
    public string? CyriviaEmployeeName { get; set; }
    public string IssueType { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// Severity is matched by exact, case-sensitive string, so a value like "error" or an empty
    /// string gets the Info colour and icon.
    /// </summary>
    public string Severity { get; set; } = "Info"; // Info, Warning, Error

    public SolidColorBrush SeverityBrush => Severity switch
    {
        "Error" => new SolidColorBrush(Color.FromRgb(244, 67, 54)),
        "Warning" => new SolidColorBrush(Color.FromRgb(255, 179, 0)),
        _ => new SolidColorBrush(Color.FromRgb(33, 150, 243))
    };

    /// <summary>
    /// Returns icon names as plain strings, with the same fallback to the Info icon as
    /// SeverityBrush.
    /// </summary>
    public string SeverityIcon => Severity switch
    {
        "Error" => "AlertCircle",
        "Warning" => "Alert",
        _ => "InformationOutline"
    };
}

/// <summary>
/// PDKS cihaz gösterim item.
/// </summary>
public class PdksDeviceItem
{
    public int DeviceId { get; set; }
    public string Name { get; set; } = "";
    public int Port { get; set; }
    public string IpAddress { get; set; } = "";
    public string? ModelName { get; set; }
    public string? SerialNumber { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsMaster { get; set; }
    public PdksDeviceMode DeviceMode { get; set; }
    public DateTime? LastSeenAt { get; set; }

    public string DeviceModeText => DeviceMode switch
    {
        PdksDeviceMode.EntryOnly => "Giriş",
        PdksDeviceMode.ExitOnly => "Çıkış",
        PdksDeviceMode.Both => "Giriş/Çıkış",
        _ => "Belirsiz"
    };

    /// <summary>
    /// Disabled takes priority over last-seen time. An enabled device is green only if it was seen
    /// less than 10 minutes ago by the local clock: 9.5 minutes gives green, exactly 10 gives red.
    /// A null LastSeenAt is red, and a future timestamp gives negative minutes and counts as
    /// online.
    /// </summary>
    public SolidColorBrush StatusBrush => !IsEnabled
        ? new SolidColorBrush(Color.FromRgb(158, 158, 158))
        : LastSeenAt.HasValue && (DateTime.Now - LastSeenAt.Value).TotalMinutes < 10
            ? new SolidColorBrush(Color.FromRgb(76, 175, 80))
            : new SolidColorBrush(Color.FromRgb(244, 67, 54));

    /// <summary>
    /// Repeats the StatusBrush rules, so a change to the 10-minute window must be made in both
    /// places.
    /// </summary>
    public string StatusText => !IsEnabled ? "Devre Dışı"
        : LastSeenAt.HasValue && (DateTime.Now - LastSeenAt.Value).TotalMinutes < 10 ? "Çevrimiçi"
        : "Çevrimdışı";

    /// <summary>
    /// Formats as day.month.year with 24-hour time, and shows "Hiç" when the device has never been
    /// seen.
    /// </summary>
    public string LastSeenText => LastSeenAt?.ToString("dd.MM.yyyy HH:mm") ?? "Hiç";
}
