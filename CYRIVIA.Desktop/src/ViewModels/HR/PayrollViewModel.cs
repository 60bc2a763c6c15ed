/*
 * Manages payroll periods through a list, an edit form and a status workflow, reading and writing
 * each step through a fresh database context from the injected factory. LoadDataAsync is the
 * central refresh: it applies the year, month and status filters, rebuilds Periods and the summary
 * counters, and reloads the items of the selected period. Changing SelectedPeriod also reloads
 * those items, so many commands end by calling LoadDataAsync. A period moves from Draft through
 * Calculating and Calculated to Approved and Paid. Each command checks the in-memory status of
 * SelectedPeriod before acting, and each write is recorded with context.Denetle before the save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using CYRIVIA.Desktop.Helpers;

namespace CYRIVIA.Desktop.ViewModels.HR;

/// <summary>
/// Payroll period management ViewModel
/// </summary>
public partial class PayrollViewModel : PageViewModel
{
    /// <summary>
    /// Creates a separate short-lived context for each operation instead of keeping one open across
    /// the page's lifetime.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Passes three fixed strings to PageViewModel and fills the year and month choices once, when
    /// the view model is built.
    /// </summary>
    public PayrollViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Bordro Yönetimi", "Bordro dönemleri ve maaş hesaplamaları", "Receipt")
    {
        _contextFactory = contextFactory;

        // Initialize years and months
        var currentYear = DateTime.Today.Year;
        // Offers four years, from two years back to one year ahead: for current year Y the list is
        // Y-2, Y-1, Y, Y+1.
        Years = new ObservableCollection<int>(Enumerable.Range(currentYear - 2, 4));
        Months = new ObservableCollection<int>(Enumerable.Range(1, 12));
    }

    /// <summary>
    /// The permission code this page reports to its base class.
    /// </summary>
    public override string RequiredPermissionCode => "HR.PAYROLL.VIEW";

    /// <summary>
    /// Filled only by LoadDataAsync, newest period first; its instances are replaced on every
    /// reload.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PayrollPeriod> _periods = new();

    /// <summary>
    /// Setting this runs OnSelectedPeriodChanged, which loads or clears PeriodItems.
    /// </summary>
    [ObservableProperty]
    private PayrollPeriod? _selectedPeriod;

    /// <summary>
    /// The payroll lines of SelectedPeriod, each with its Employee loaded, ordered by first name
    /// and then last name.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PayrollItem> _periodItems = new();

    [ObservableProperty]
    private PayrollItem? _selectedItem;

    /// <summary>
    /// IsEditing shows the edit form; IsNewRecord decides whether SaveAsync inserts or updates.
    /// </summary>
    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewRecord;

    /// <summary>
    /// A detached working copy bound to the form, so the list item is not changed until a save
    /// succeeds.
    /// </summary>
    [ObservableProperty]
    private PayrollPeriod _editingPeriod = new();

    [ObservableProperty]
    private string _searchText = string.Empty;

    /// <summary>
    /// Set after a successful create, update, calculation, approval, payment or delete.
    /// </summary>
    [ObservableProperty]
    private string? _successMessage;

    // Filter properties
    [ObservableProperty]
    private int? _selectedYear;

    [ObservableProperty]
    private int? _selectedMonth;

    /// <summary>
    /// Null means no status filter, the same as a null year or month.
    /// </summary>
    [ObservableProperty]
    private PayrollPeriodStatus? _selectedStatus;

    [ObservableProperty]
    private ObservableCollection<int> _years = new();

    [ObservableProperty]
    private ObservableCollection<int> _months = new();

    // Statistics
    [ObservableProperty]
    private int _totalPeriods;

    /// <summary>
    /// These counters come from the filtered Periods list, not from every period in the database.
    /// </summary>
    [ObservableProperty]
    private int _draftPeriods;

    [ObservableProperty]
    private int _paidPeriods;

    [ObservableProperty]
    private decimal _totalNetSalary;

    /// <summary>
    /// The generic argument and the nullable item type match SelectedStatus, so a chosen entry can
    /// bind straight to it.
    /// </summary>
    public IEnumerable<EnumDisplayItem<PayrollPeriodStatus?>> StatusOptions =>
        EnumExtensions.GetDisplayItemsWithAll<PayrollPeriodStatus>("Tümü");

    /// <summary>
    /// Shows the loading flag, clears any earlier error, and reports a failure through SetError
    /// instead of throwing.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // The filters combine with AND; each one is added only when its value is set.
            var query = context.PayrollPeriods.AsQueryable();

            // Apply filters
            if (SelectedYear.HasValue)
                query = query.Where(p => p.Year == SelectedYear.Value);

            if (SelectedMonth.HasValue)
                query = query.Where(p => p.Month == SelectedMonth.Value);

            if (SelectedStatus.HasValue)
                query = query.Where(p => p.Status == SelectedStatus.Value);

            // Sorted newest first: by year descending, then by month descending within a year.
            var periods = await query
                .OrderByDescending(p => p.Year)
                .ThenByDescending(p => p.Month)
                .ToListAsync();

            // Clears and refills the existing collection rather than replacing it, so any binding
            // to that instance stays valid.
            Periods.Clear();
            foreach (var period in periods)
            {
                Periods.Add(period);
            }

            // Update statistics
            TotalPeriods = Periods.Count;
            // Example: three loaded periods with statuses Draft, Paid and Paid give TotalPeriods
            // 3, DraftPeriods 1 and PaidPeriods 2. TotalNetSalary adds up the stored period
            // totals.
            DraftPeriods = Periods.Count(p => p.Status == PayrollPeriodStatus.Draft);
            PaidPeriods = Periods.Count(p => p.Status == PayrollPeriodStatus.Paid);
            TotalNetSalary = Periods.Sum(p => p.TotalNetSalary);

            // Load items for selected period
            if (SelectedPeriod != null)
            {
                // Reloads the selected period's items so they match the data just read.
                await LoadPeriodItemsAsync();
            }
        }
        catch (Exception ex)
        {
            SetError($"Bordro dönemleri yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Does nothing without a selection and does not touch IsLoading. It is called from
    /// LoadDataAsync and from the SelectedPeriod change handler.
    /// </summary>
    private async Task LoadPeriodItemsAsync()
    {
        if (SelectedPeriod == null) return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Read-only query with no tracking. Employee is included because the ordering and the
            // grid both use it.
            var items = await context.PayrollItems
                .AsNoTracking()
                .Include(pi => pi.Employee)
                .Where(pi => pi.PayrollPeriodId == SelectedPeriod.Id)
                .OrderBy(pi => pi.Employee.FirstName)
                .ThenBy(pi => pi.Employee.LastName)
                .ToListAsync();

            PeriodItems.Clear();
            foreach (var item in items)
            {
                PeriodItems.Add(item);
            }

            // Raises a change notification for the same collection instance after it has been
            // refilled.
            OnPropertyChanged(nameof(PeriodItems));
        }
        catch (Exception ex)
        {
            SetError($"Bordro kalemleri yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Search only re-runs the filtered load.
    /// </summary>
    [RelayCommand]
    private async Task SearchAsync()
    {
        await LoadDataAsync();
    }

    /// <summary>
    /// Resets every filter to its empty state and then reloads, which lists every period.
    /// </summary>
    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedYear = null;
        SelectedMonth = null;
        SelectedStatus = null;
        await LoadDataAsync();
    }

    /// <summary>
    /// Runs whenever SelectedPeriod changes, including when CalculatePayrollAsync re-selects the
    /// refreshed instance.
    /// </summary>
    partial void OnSelectedPeriodChanged(PayrollPeriod? value)
    {
        if (value != null)
        {
            // Started without being awaited; LoadPeriodItemsAsync catches its own exceptions and
            // reports them through SetError.
            _ = LoadPeriodItemsAsync();
        }
        else
        {
            PeriodItems.Clear();
        }
    }

    /// <summary>
    /// Prepares a Draft period for the current month; nothing is saved until SaveAsync.
    /// </summary>
    [RelayCommand]
    private void NewPeriod()
    {
        var today = DateTime.Today;
        // For month 3 of year Y the code becomes BRD-Y-03 (month padded to two digits) and the
        // period runs from day 1 to the last day of that month.
        EditingPeriod = new PayrollPeriod
        {
            Year = today.Year,
            Month = today.Month,
            PeriodCode = $"BRD-{today.Year}-{today.Month:D2}",
            PeriodName = $"{today.Year} {GetMonthName(today.Month)} Bordrosu",
            StartDate = new DateTime(today.Year, today.Month, 1),
            EndDate = new DateTime(today.Year, today.Month, DateTime.DaysInMonth(today.Year, today.Month)),
            Status = PayrollPeriodStatus.Draft
        };
        IsNewRecord = true;
        IsEditing = true;
    }

    /// <summary>
    /// Paid periods cannot be edited. Other statuses are copied into the form.
    /// </summary>
    [RelayCommand]
    private void EditPeriod()
    {
        if (SelectedPeriod == null) return;
        if (SelectedPeriod.Status == PayrollPeriodStatus.Paid)
        {
            SetError("Ödenmiş bordro düzenlenemez!");
            return;
        }

        // Copies field by field into a new object, so CancelEdit can drop the changes without
        // affecting the list. Totals and items are not copied.
        EditingPeriod = new PayrollPeriod
        {
            Id = SelectedPeriod.Id,
            PeriodCode = SelectedPeriod.PeriodCode,
            PeriodName = SelectedPeriod.PeriodName,
            Year = SelectedPeriod.Year,
            Month = SelectedPeriod.Month,
            StartDate = SelectedPeriod.StartDate,
            EndDate = SelectedPeriod.EndDate,
            PaymentDate = SelectedPeriod.PaymentDate,
            Status = SelectedPeriod.Status,
            Notes = SelectedPeriod.Notes
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    /// <summary>
    /// Validates the code and name first. An early return still runs finally, which resets
    /// IsLoading.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(EditingPeriod.PeriodCode))
            {
                SetError("Dönem kodu boş olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingPeriod.PeriodName))
            {
                SetError("Dönem adı boş olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // Inserts are blocked when any period already has the same Year and Month, whatever
            // its status or code.
            if (IsNewRecord)
            {
                // Check for duplicate period (same year and month)
                var exists = await context.PayrollPeriods
                    .AnyAsync(p => p.Year == EditingPeriod.Year && p.Month == EditingPeriod.Month);
                if (exists)
                {
                    SetError("Bu dönem için bordro zaten oluşturulmuş!");
                    return;
                }

                // The bound EditingPeriod object itself is added to the context.
                context.PayrollPeriods.Add(EditingPeriod);
                SuccessMessage = "Bordro dönemi başarıyla oluşturuldu.";
            }
            else
            {
                // DetachedUpdateHelper.YukleVeKopyalaAsync: stale-entity
                // korumasi + audit alanlari tek noktadan.
                if (await DetachedUpdateHelper.YukleVeKopyalaAsync(
                        context, EditingPeriod) is null)
                {
                    SetError("Bordro dönemi bulunamadı (başka oturumda silinmiş olabilir).");
                    return;
                }

                SuccessMessage = "Bordro dönemi başarıyla güncellendi.";
            }

            // Denetle is called on the same context before SaveChangesAsync, with null as hedefId
            // for a new record and the existing Id for an update.
            context.Denetle(
                "Sistem",
                IsNewRecord ? "Create" : "Update",
                "PayrollPeriod",
                hedefId: IsNewRecord ? null : EditingPeriod.Id,
                $"Bordro dönemi {(IsNewRecord ? "oluşturuldu" : "güncellendi")}: {EditingPeriod.PeriodName}",
                belgeNo: EditingPeriod.PeriodCode);

            // A single save writes the insert or update together with whatever Denetle added to
            // the context.
            await context.SaveChangesAsync();

            IsEditing = false;
            // Closes the form only after a successful save, then reloads. On an error the form
            // stays open with the user's input.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Discards the working copy by replacing it with an empty period.
    /// </summary>
    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        EditingPeriod = new PayrollPeriod();
        ClearError();
    }

    /// <summary>
    /// Rebuilds every payroll item of a Draft period from the current salary records and stores new
    /// period totals and the Calculated status.
    /// </summary>
    [RelayCommand]
    private async Task CalculatePayrollAsync()
    {
        if (SelectedPeriod == null) return;
        // This status check reads the in-memory SelectedPeriod, which may differ from the database
        // until the next reload.
        if (SelectedPeriod.Status != PayrollPeriodStatus.Draft)
        {
            SetError("Sadece taslak durumdaki bordrolar hesaplanabilir!");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            // An employee counts as active with no termination date or one after the period's end.
            // A salary qualifies when it starts by the period end and has no end date or ends on
            // or after the period start.
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Get active employees
            var employees = await context.Employees
                .Include(e => e.Department)
                .Where(e => e.TerminationDate == null || e.TerminationDate > SelectedPeriod.EndDate)
                .ToListAsync();

            // Get salaries for the period
            var salaries = await context.Salaries
                .Where(s => s.EffectiveDate <= SelectedPeriod.EndDate && (s.EndDate == null || s.EndDate >= SelectedPeriod.StartDate))
                .ToListAsync();

            // Update period status
            var period = await context.PayrollPeriods.FindAsync(SelectedPeriod.Id);
            // Returns when the period no longer exists; finally still resets IsLoading.
            if (period == null) return;

            // This status is saved on its own, before the old items are removed and the new ones
            // added.
            period.Status = PayrollPeriodStatus.Calculating;
            await context.SaveChangesAsync();

            // Delete existing items
            var existingItems = await context.PayrollItems
                .Where(pi => pi.PayrollPeriodId == period.Id)
                .ToListAsync();
            // The old items are removed and the new ones added in the same final save that stores
            // the totals.
            context.PayrollItems.RemoveRange(existingItems);

            decimal totalGross = 0;
            decimal totalDeductions = 0;
            decimal totalNet = 0;

            foreach (var employee in employees)
            {
                // Takes the first qualifying salary in query order. Employees without one are
                // skipped and get no item.
                var salary = salaries.FirstOrDefault(s => s.EmployeeId == employee.Id);
                if (salary == null) continue;

                var baseSalary = salary.BaseSalary;
                // Counts weekdays in the period, so every employee gets the same value. Absent
                // days, overtime, bonus and allowances are always zero, so gross equals base.
                var workingDays = GetWorkingDays(SelectedPeriod.StartDate, SelectedPeriod.EndDate);
                var absentDays = 0;

                // Calculate deductions (simplified)
                var socialSecurityEmployee = baseSalary * 0.14m; // 14% SGK employee share
                // The employer shares are stored on the item but are not part of the employee's
                // deductions or net pay.
                var socialSecurityEmployer = baseSalary * 0.205m; // 20.5% SGK employer share
                var unemploymentEmployee = baseSalary * 0.01m; // 1% İşsizlik sigorta employee
                var unemploymentEmployer = baseSalary * 0.02m; // 2% İşsizlik sigorta employer

                // Income tax calculation (simplified flat rate)
                var incomeTax = (baseSalary - socialSecurityEmployee - unemploymentEmployee) * 0.15m;
                // Stamp tax is taken from the full base salary, not from the reduced income-tax
                // base.
                var stampTax = baseSalary * 0.00759m; // Damga vergisi

                // Example for base 10000: social security 1400, unemployment 100, income tax
                // (10000 - 1400 - 100) * 0.15 = 1275, stamp tax 75.9. Total deductions are 2850.9,
                // so net is 7149.1.
                var totalDeductionsForEmployee = socialSecurityEmployee + unemploymentEmployee + incomeTax + stampTax;
                var netSalary = baseSalary - totalDeductionsForEmployee;

                // Each amount is rounded to two decimals only when stored on the item.
                var payrollItem = new PayrollItem
                {
                    PayrollPeriodId = period.Id,
                    EmployeeId = employee.Id,
                    BaseSalary = baseSalary,
                    WorkingDays = workingDays,
                    AbsentDays = absentDays,
                    OvertimeHours = 0,
                    OvertimeAmount = 0,
                    BonusAmount = 0,
                    AllowanceAmount = 0,
                    GrossSalary = baseSalary,
                    IncomeTax = Math.Round(incomeTax, 2),
                    StampTax = Math.Round(stampTax, 2),
                    SocialSecurityEmployee = Math.Round(socialSecurityEmployee, 2),
                    SocialSecurityEmployer = Math.Round(socialSecurityEmployer, 2),
                    UnemploymentInsuranceEmployee = Math.Round(unemploymentEmployee, 2),
                    UnemploymentInsuranceEmployer = Math.Round(unemploymentEmployer, 2),
                    OtherDeductions = 0,
                    TotalDeductions = Math.Round(totalDeductionsForEmployee, 2),
                    NetSalary = Math.Round(netSalary, 2),
                    PaymentMethod = PaymentMethod.BankTransfer,
                    IsPaid = false
                };

                context.PayrollItems.Add(payrollItem);

                // The running totals add unrounded values and are rounded once at the end, so they
                // can differ by a few cents from the sum of the rounded item values.
                totalGross += baseSalary;
                totalDeductions += totalDeductionsForEmployee;
                totalNet += netSalary;
            }

            // Update period totals
            period.TotalGrossSalary = Math.Round(totalGross, 2);
            // Period totals replace any earlier values, because the items were rebuilt from
            // scratch.
            period.TotalDeductions = Math.Round(totalDeductions, 2);
            period.TotalNetSalary = Math.Round(totalNet, 2);
            // Counts active employees with at least one qualifying salary, which matches the
            // number of items added in the loop.
            period.EmployeeCount = employees.Count(e => salaries.Any(s => s.EmployeeId == e.Id));
            period.Status = PayrollPeriodStatus.Calculated;

            // Recorded as a Post action, and the text includes the headcount and the rounded gross
            // and net totals.
            context.Denetle(
                "Sistem",
                "Post",
                "PayrollPeriod",
                hedefId: period.Id,
                $"Bordro hesaplandı: {period.PeriodName} — {period.EmployeeCount} personel, brüt {period.TotalGrossSalary:N2}, net {period.TotalNetSalary:N2} TL",
                belgeNo: period.PeriodCode);
            await context.SaveChangesAsync();

            SuccessMessage = $"Bordro hesaplandı. {period.EmployeeCount} personel, toplam {period.TotalNetSalary:N2} TL net maaş.";
            await LoadDataAsync();

            // Re-select the same period to refresh item details
            if (SelectedPeriod != null)
            {
                // LoadDataAsync replaced the Periods instances, so this picks the fresh object
                // with the same Id. That fires the change handler and reloads the items. If the
                // filters now hide the period, the selection becomes null and the items are
                // cleared.
                SelectedPeriod = Periods.FirstOrDefault(p => p.Id == SelectedPeriod.Id);
            }
        }
        catch (Exception ex)
        {
            SetError($"Bordro hesaplama sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Moves a Calculated period to Approved after a Yes in the confirmation box. No error is shown
    /// when the period no longer exists; the list is simply reloaded.
    /// </summary>
    [RelayCommand]
    private async Task ApprovePayrollAsync()
    {
        if (SelectedPeriod == null) return;
        if (SelectedPeriod.Status != PayrollPeriodStatus.Calculated)
        {
            SetError("Sadece hesaplanmış bordrolar onaylanabilir!");
            return;
        }

        // The confirmation comes before the try block, so choosing No leaves IsLoading and any
        // error untouched.
        var result = MessageBox.Show(
            $"'{SelectedPeriod.PeriodName}' bordrosunu onaylamak istediğinizden emin misiniz?",
            "Bordro Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The status is set on a freshly loaded entity, not on the displayed instance.
            var period = await context.PayrollPeriods.FindAsync(SelectedPeriod.Id);
            if (period != null)
            {
                period.Status = PayrollPeriodStatus.Approved;
                context.Denetle(
                    "Sistem",
                    "Approve",
                    "PayrollPeriod",
                    hedefId: period.Id,
                    $"Bordro onaylandı: {period.PeriodName} — {period.EmployeeCount} personel, net {period.TotalNetSalary:N2} TL",
                    belgeNo: period.PeriodCode);
                await context.SaveChangesAsync();
                SuccessMessage = "Bordro onaylandı.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Onay sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Moves an Approved period to Paid and marks all its items paid, after confirmation.
    /// </summary>
    [RelayCommand]
    private async Task MarkAsPaidAsync()
    {
        if (SelectedPeriod == null) return;
        if (SelectedPeriod.Status != PayrollPeriodStatus.Approved)
        {
            SetError("Sadece onaylanmış bordrolar ödendi olarak işaretlenebilir!");
            return;
        }

        var result = MessageBox.Show(
            $"'{SelectedPeriod.PeriodName}' bordrosunu ödendi olarak işaretlemek istediğinizden emin misiniz?",
            "Ödeme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The items are included so each one can be flagged paid in the same save.
            var period = await context.PayrollPeriods
                .Include(p => p.PayrollItems)
                .FirstOrDefaultAsync(p => p.Id == SelectedPeriod.Id);

            if (period != null)
            {
                period.Status = PayrollPeriodStatus.Paid;
                // The period and each item get today's date as the payment date.
                period.PaymentDate = DateTime.Today;

                // Mark all items as paid
                foreach (var item in period.PayrollItems)
                {
                    item.IsPaid = true;
                    item.PaymentDate = DateTime.Today;
                }

                context.Denetle(
                    "Sistem",
                    "Complete",
                    "PayrollPeriod",
                    hedefId: period.Id,
                    $"Bordro ödendi olarak işaretlendi: {period.PeriodName} — {period.PayrollItems.Count} personel, net {period.TotalNetSalary:N2} TL",
                    belgeNo: period.PeriodCode);
                await context.SaveChangesAsync();
                SuccessMessage = "Bordro ödendi olarak işaretlendi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"İşlem sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Permanently deletes a period of any status except Paid, after a warning confirmation.
    /// </summary>
    [RelayCommand]
    private async Task DeletePeriodAsync()
    {
        if (SelectedPeriod == null) return;
        if (SelectedPeriod.Status == PayrollPeriodStatus.Paid)
        {
            SetError("Ödenmiş bordro silinemez!");
            return;
        }

        var result = MessageBox.Show(
            $"'{SelectedPeriod.PeriodName}' bordrosunu silmek istediğinizden emin misiniz?\n\nBu işlem geri alınamaz!",
            "Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The items are loaded so their count can go into the audit text.
            var period = await context.PayrollPeriods
                .Include(p => p.PayrollItems)
                .FirstOrDefaultAsync(p => p.Id == SelectedPeriod.Id);

            if (period != null)
            {
                // The audit call passes CRITICAL as onem, unlike the other writes in this class.
                context.PayrollPeriods.Remove(period);
                context.Denetle(
                    "Sistem",
                    "HardDelete",
                    "PayrollPeriod",
                    hedefId: period.Id,
                    $"Bordro dönemi kalıcı silindi: {period.PeriodName} ({period.PayrollItems.Count} bordro kalemiyle)",
                    belgeNo: period.PeriodCode,
                    onem: "CRITICAL");
                await context.SaveChangesAsync();
                SuccessMessage = "Bordro dönemi silindi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Refresh is the same as Search: a filtered reload.
    /// </summary>
    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    /// <summary>
    /// Counts Monday to Friday days between the two dates, both ends included; it returns 0 when
    /// start is after end. Example: a 30-day month that starts on a Monday has 20 weekdays in its
    /// first four weeks plus Monday and Tuesday, giving 22.
    /// </summary>
    private static int GetWorkingDays(DateTime start, DateTime end)
    {
        int workingDays = 0;
        // Steps one day at a time; only Saturday and Sunday are left out.
        for (var date = start; date <= end; date = date.AddDays(1))
        {
            if (date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday)
                workingDays++;
        }
        return workingDays;
    }

    /// <summary>
    /// Returns the Turkish month name for 1 to 12. Any other number comes back as its own digits,
    /// for example 13 gives "13".
    /// </summary>
    public static string GetMonthName(int month) => month switch
    {
        1 => "Ocak",
        2 => "Şubat",
        3 => "Mart",
        4 => "Nisan",
        5 => "Mayıs",
        6 => "Haziran",
        7 => "Temmuz",
        8 => "Ağustos",
        9 => "Eylül",
        10 => "Ekim",
        11 => "Kasım",
        12 => "Aralık",
        _ => month.ToString()
    };

    /// <summary>
    /// Delegates to the shared GetDescription extension on the enum.
    /// </summary>
    public static string GetStatusText(PayrollPeriodStatus status) => status.GetDescription();

    /// <summary>
    /// Maps each status to a hex color string; values not listed fall back to the same color as
    /// Draft.
    /// </summary>
    public static string GetStatusColor(PayrollPeriodStatus status) => status switch
    {
        PayrollPeriodStatus.Draft => "#9E9E9E",
        PayrollPeriodStatus.Calculating => "#2196F3",
        PayrollPeriodStatus.Calculated => "#FF9800",
        PayrollPeriodStatus.Approved => "#4CAF50",
        PayrollPeriodStatus.Paid => "#00BCD4",
        PayrollPeriodStatus.Cancelled => "#F44336",
        _ => "#9E9E9E"
    };

    /// <summary>
    /// The command parameter takes precedence over SelectedPeriod, so a row button can show a
    /// period other than the selected one.
    /// </summary>
    [RelayCommand]
    private void ViewDetails(PayrollPeriod? period)
    {
        if (period == null && SelectedPeriod == null) return;
        
        // Shows the stored totals as they are; nothing is recalculated here.
        var targetPeriod = period ?? SelectedPeriod;
        if (targetPeriod == null) return;
        
        // Show detailed view of the payroll period
        MessageBox.Show(
            $"Bordro Donemi: {targetPeriod.PeriodName}\n" +
            $"Kod: {targetPeriod.PeriodCode}\n" +
            $"Donem: {targetPeriod.Year}/{targetPeriod.Month:D2}\n" +
            $"Personel Sayisi: {targetPeriod.EmployeeCount}\n" +
            $"Brut Toplam: {targetPeriod.TotalGrossSalary:N2} TL\n" +
            $"Kesintiler: {targetPeriod.TotalDeductions:N2} TL\n" +
            $"Net Toplam: {targetPeriod.TotalNetSalary:N2} TL\n" +
            $"Durum: {GetStatusText(targetPeriod.Status)}",
            "Bordro Detaylari",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Forwards to the async command without awaiting it; that command repeats its own selection
    /// and status checks.
    /// </summary>
    [RelayCommand]
    private void Calculate()
    {
        if (SelectedPeriod == null) return;
        // Passes null, because CalculatePayrollAsync reads SelectedPeriod instead of a parameter.
        CalculatePayrollCommand.Execute(null);
    }

    [RelayCommand]
    private void Approve()
    {
        if (SelectedPeriod == null) return;
        ApprovePayrollCommand.Execute(null);
    }

    [RelayCommand]
    private void MarkPaid()
    {
        if (SelectedPeriod == null) return;
        MarkAsPaidCommand.Execute(null);
    }

    /// <summary>
    /// Uses the parameter or else the selection, and only shows an information box naming the
    /// period.
    /// </summary>
    [RelayCommand]
    private void PrintPayslip(PayrollPeriod? period)
    {
        if (period == null && SelectedPeriod == null) return;
        
        var targetPeriod = period ?? SelectedPeriod;
        if (targetPeriod == null) return;
        
        MessageBox.Show(
            $"'{targetPeriod.PeriodName}' donemi icin bordro yazdirilacak...",
            "Bordro Yazdir",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// View'daki grid'i Excel'e aktarmak için tetiklenir.
    /// </summary>
    public event Action? ExportToExcelRequested;

    /// <summary>
    /// Needs both a selected period and at least one loaded period before it raises
    /// ExportToExcelRequested for the view.
    /// </summary>
    [RelayCommand]
    private void ExportExcel()
    {
        if (SelectedPeriod == null) return;
        if (Periods.Count == 0)
        {
            MessageBox.Show("Dışa aktarılacak kayıt yok.", "Excel",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Nothing happens when no view has subscribed to the event.
        ExportToExcelRequested?.Invoke();
    }

    // Alias for DeletePeriodCommand - standard naming with "Command" suffix
    [RelayCommand]
    private void Delete()
    {
        // Forwards to DeletePeriodAsync, which repeats the Paid check and asks for confirmation.
        if (SelectedPeriod == null) return;
        DeletePeriodCommand.Execute(null);
    }
}
