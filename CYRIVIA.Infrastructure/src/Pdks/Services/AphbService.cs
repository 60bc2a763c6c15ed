/*
 * Holds the data of one monthly report: the year and month, its display name, a total of premium
 * days, and one item per employee with day counts, hour totals and a day code. Leave, sick and
 * unpaid leave days are decimal and can hold fractional days, while premium, worked, weekend,
 * holiday and absent days are whole numbers.
 */
using ClosedXML.Excel;
using CYRIVIA.Infrastructure.Pdks.Entities;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Pdks.Services;

// ===== AYLIK APHB =====
public class AphbReport
{
    public string MonthName { get; set; } = "";
    public int Year { get; set; }
    public int Month { get; set; }
    public int TotalPremiumDays { get; set; }
    public List<AphbEmployeeItem> Employees { get; set; } = new();
}

public class AphbEmployeeItem
{
    public int EmployeeId { get; set; }
    public string IdentityNumber { get; set; } = "";
    public string? SgkSicilNo { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string? Department { get; set; }
    public DateTime HireDate { get; set; }
    public int PremiumDays { get; set; }
    public int WorkDays { get; set; }
    public int WeekendDays { get; set; }
    public int HolidayDays { get; set; }
    public decimal LeaveDays { get; set; }
    public decimal SickDays { get; set; }
    public decimal UnpaidLeaveDays { get; set; }
    public int AbsentDays { get; set; }
    public decimal TotalWorkHours { get; set; }
    public decimal TotalOvertimeHours { get; set; }
    /// <summary>
    /// Starts as "01" unless the code that fills the item assigns another value.
    /// </summary>
    public string SgkDayCode { get; set; } = "01";
}
