using System.Collections.ObjectModel;

namespace CYRIVIA.Desktop.ViewModels.Production;

/// <summary>
/// An item of the plan calendar and shift columns: a production order, a packaging order or a plan
/// line with no order yet (RefType "ProductionOrder", "PackagingOrder", "PlanDetail"; RefId its id).
/// </summary>
public class ScheduleItem
{
    public string RefType { get; set; } = string.Empty;
    public int RefId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public decimal Quantity { get; set; }
    public DateTime PlannedDate { get; set; }
    public int? ShiftId { get; set; }
    public bool IsProduction { get; set; }
    public string StatusText { get; set; } = string.Empty;
}

/// <summary>A day of the 6-week plan calendar with the items planned on it.</summary>
public class CalendarDayCell
{
    public DateTime Date { get; set; }
    public int DayNumber { get; set; }
    public bool IsToday { get; set; }
    public bool IsCurrentMonth { get; set; }
    public ObservableCollection<ScheduleItem> Items { get; } = new();
}
