using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.HR;

// ─── HELPER MODELS ───────────────────────────────────────────────────────────

public class ShiftDayColumn
{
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
    [ObservableProperty] private bool _isSelected;

    public int EmployeeId { get; set; }
    public string Name { get; set; } = "";
    public string? Department { get; set; }
    public List<ShiftDayCell> DayCells { get; set; } = new();
}

public partial class ShiftDayCell : ObservableObject
{
    public int Day { get; set; }
    public int EmployeeId { get; set; }

    [ObservableProperty] private string _shiftCode = "";
    [ObservableProperty] private string _shiftName = "";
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
