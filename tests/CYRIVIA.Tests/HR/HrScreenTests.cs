/*
 * Tests the HR screens, the dashboard and user notifications against a real PostgreSQL database,
 * each test on a fresh copy from TestDatabase.CreateAsync that is dropped when the test ends. Most
 * tests seed rows through short-lived contexts from db.Factory, run a view model's commands or a
 * service as the screen would, and then read the outcome from the view model or from a new
 * context. Seeding contexts are disposed before the code under test runs, so that code reads only
 * what reached the database. The Personel helper builds the minimal employee every test needs.
 */
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Desktop.ViewModels.Communication;
using CYRIVIA.Desktop.ViewModels.HR;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.Maintenance;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Shared.Security;
using CYRIVIA.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CYRIVIA.Tests.HR;

/// <summary>
/// İK ekranları, ana sayfa ve bildirimler, görünüm modelleri üzerinden (WPF'siz yollar) PostgreSQL'de.
/// </summary>
public class HrScreenTests
{
    /// <summary>
    /// Builds an unsaved employee with only the required fields, using the code in the first name,
    /// so Personel("P001") has FirstName "Ad P001", LastName "Soyad" and a hire date of 1 January
    /// 2020.
    /// </summary>
    private static Employee Personel(string kod) => new()
        { EmployeeCode = kod, FirstName = "Ad " + kod, LastName = "Soyad", HireDate = new DateTime(2020, 1, 1) };

    // The employee list's view model builds its colours from WPF resources; its save adds the
    // employee to a fresh context, as here.
    [Fact]
    public async Task Employees_two_in_one_department_save_and_department_keeps_its_own_manager()
    {
        // `await using` drops this test's database when the method ends, even if an assertion
        // fails.
        await using var db = await TestDatabase.CreateAsync();
        var departman = new Department { DepartmentCode = "UR", DepartmentName = "Üretim" };
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            ctx.Add(departman);
            // The department is saved first so that departman.Id is filled in; later steps use
            // only that Id, because this context is disposed.
            await ctx.SaveChangesAsync();
        }
        foreach (var kod in new[] { "P001", "P002" })
        {
            await using var ctx = await db.Factory.CreateDbContextAsync();
            var personel = Personel(kod);
            // Only the foreign key is set, not the navigation, so the new context does not try to
            // insert the department a second time.
            personel.DepartmentId = departman.Id;
            ctx.Add(personel);
            await ctx.SaveChangesAsync();
        }

        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // SingleAsync also checks that exactly one department exists, so the employee saves
            // added no department.
            var dept = await ctx.Departments.SingleAsync();
            // The manager is set after both employees exist, because the manager's Id is known
            // only once P002 has been saved.
            dept.ManagerEmployeeId = (await ctx.Employees.SingleAsync(e => e.EmployeeCode == "P002")).Id;
            await ctx.SaveChangesAsync();
        }
        await using var check = await db.Factory.CreateDbContextAsync();
        // Both employees must be in the department, ordered by code, which shows that the second
        // save did not move or replace the first.
        Assert.Equal(["P001", "P002"], await check.Employees.Where(e => e.DepartmentId == departman.Id).OrderBy(e => e.EmployeeCode).Select(e => e.EmployeeCode).ToListAsync());
        // Include loads the Manager navigation so its code can be read; the `!` relies on the
        // manager set above.
        Assert.Equal("P002", (await check.Departments.Include(d => d.Manager).SingleAsync()).Manager!.EmployeeCode);
    }

    [Fact]
    public async Task ShiftDefinitions_new_and_edited_shift_save_with_letter_and_break()
    {
        await using var db = await TestDatabase.CreateAsync();
        var vm = new ShiftDefinitionsViewModel(db.Factory);
        // NewRecordCommand creates the EditingEntity that the tuple below fills; assigning fields
        // before this line would write to the wrong entity.
        vm.NewRecordCommand.Execute(null);
        (vm.EditingEntity.ShiftCode, vm.EditingEntity.ShiftName, vm.EditingEntity.BreakDurationMinutes) = ("SABAH", "Sabah", 45);
        // A null ErrorMessage is the view model's sign of a successful save, because errors are
        // reported there rather than thrown.
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);

        // Items holds the one saved shift once the save has reloaded the list; EditRecordCommand
        // edits whichever item is selected.
        vm.SelectedItem = vm.Items.Single();
        vm.EditRecordCommand.Execute(null);
        vm.EditingEntity.ShiftName = "Sabah Vardiyası";
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);

        await using var check = await db.Factory.CreateDbContextAsync();
        var vardiya = await check.ShiftDefinitions.SingleAsync();
        // The test never sets ShiftLetter, so 'A' must come from the save for the first shift; the
        // break of 45 must survive the later edit.
        Assert.Equal(("Sabah Vardiyası", 'A', 45), (vardiya.ShiftName, vardiya.ShiftLetter, vardiya.BreakDurationMinutes));
    }

    [Fact]
    public void ShiftDefinitions_an_eight_o_clock_shift_of_nine_hours_is_an_office_shift()
        => Assert.Equal("Ofis", ShiftDefinitionsViewModel.GetShiftType(new ShiftDefinition { StartTime = new TimeSpan(8, 0, 0), WorkingHours = 9 }));

    // The schedule's shift options carry WPF brushes; a filled option list skips building them.
    // Cells are read from one-day assignments, as the schedule's save writes them.
    [Fact]
    public async Task ShiftSchedule_counts_and_colours_cells_by_the_shift_code_not_the_lot_letter()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            // G, A and N made on Vardiya Tanımları get the lot letters A, B and C.
            var gunduz = new ShiftDefinition { ShiftCode = "G", ShiftName = "Gündüz", ShiftLetter = 'A', WorkingHours = 8 };
            var aksam = new ShiftDefinition { ShiftCode = "A", ShiftName = "Akşam", ShiftLetter = 'B', WorkingHours = 8 };
            var (ali, ayse) = (Personel("P001"), Personel("P002"));
            // Shift N has no assignments but still appears as N:0 in every daily summary, which
            // shows that the summary lists every defined shift.
            ctx.AddRange(gunduz, aksam, new ShiftDefinition { ShiftCode = "N", ShiftName = "Gece", ShiftLetter = 'C', WorkingHours = 8 }, ali, ayse);
            await ctx.SaveChangesAsync();
            // Three one-day assignments: P001 on G for 1 and 2 December, P002 on A for 2 December,
            // so day 1 holds one shift and day 2 holds two.
            foreach (var (kim, vardiya, gun) in new[] { (ali, gunduz, 1), (ali, gunduz, 2), (ayse, aksam, 2) })
                ctx.Add(new ShiftAssignment { EmployeeId = kim.Id, ShiftDefinitionId = vardiya.Id, EffectiveDate = new DateTime(2026, 12, gun), EndDate = new DateTime(2026, 12, gun) });
            await ctx.SaveChangesAsync();
        }

        // SelectedMonth sets the range of days the schedule loads, here the 31 days of December
        // 2026.
        var vm = new ShiftScheduleViewModel(db.Factory) { SelectedMonth = new DateTime(2026, 12, 1) };
        // A single null entry is enough to make the option list non-empty; the test never reads
        // it.
        vm.ShiftOptions.Add(null!);
        await vm.LoadDataCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        // Day index 0 is 1 December (G:1) and index 1 is 2 December (G:1 A:1, total 2). Shift A,
        // which has lot letter B, is counted under its code A.
        Assert.Equal(("G:1 A:0 N:0", "G:1 A:1 N:0", 2), (vm.DailySummaries[0].SummaryText, vm.DailySummaries[1].SummaryText, vm.DailySummaries[1].TotalCount));
        // The first row's first day cell must show the code G, although the G shift's lot letter
        // is A.
        Assert.Equal("G", vm.EmployeeRows[0].DayCells[0].ShiftCode);
    }

    [Fact]
    public async Task Attendance_monthly_summary_counts_weekdays_less_holidays_and_is_shown()
    {
        await using var db = await TestDatabase.CreateAsync();
        int personelId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var personel = Personel("P001");
            ctx.Add(personel);
            ctx.AddRange(
                new PublicHoliday { Name = "Tatil 1", Date = new DateTime(2026, 12, 24), Year = 2026 },
                new PublicHoliday { Name = "Tatil 2", Date = new DateTime(2026, 12, 31), Year = 2026 });
            await ctx.SaveChangesAsync();
            // The Id is read after SaveChangesAsync, because the database assigns it on insert.
            personelId = personel.Id;
            ctx.Add(new AttendanceRecord { EmployeeId = personelId, Date = new DateTime(2026, 12, 1), Status = AttendanceStatus.Present, WorkHours = 8 });
            await ctx.SaveChangesAsync();
        }

        // The range covers the whole month and one employee is selected, so Summaries should get
        // one entry.
        var vm = new AttendanceViewModel(db.Factory) { StartDate = new DateTime(2026, 12, 1), EndDate = new DateTime(2026, 12, 31), SelectedEmployeeId = personelId };
        await vm.CalculateMonthlySummaryCommand.ExecuteAsync(null);

        // Errors are reported through ErrorMessage, so it is checked before the summary is read.
        Assert.Null(vm.ErrorMessage);
        // December 2026: 23 weekdays less the two Thursday holidays = 21; 1 present day = 4.76 %.
        var ozet = Assert.Single(vm.Summaries);
        Assert.Equal((21, 1, 4.76m), (ozet.WorkingDays, ozet.PresentDays, Math.Round(ozet.AttendanceRate, 2)));
        Assert.Equal("2026/12 donemi ozeti hesaplandi", vm.SuccessMessage);
    }

    [Fact]
    public async Task Attendance_clock_monthly_summary_does_not_count_a_leave_day_as_worked()
    {
        await using var db = await TestDatabase.CreateAsync();
        int personelId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var personel = Personel("P001");
            ctx.Add(personel);
            await ctx.SaveChangesAsync();
            personelId = personel.Id;
            ctx.AddRange(
                new AttendanceRecord { EmployeeId = personelId, Date = new DateTime(2026, 11, 2), CheckInTime = new TimeSpan(8, 0, 0), Status = AttendanceStatus.Present, WorkHours = 8 },
                new AttendanceRecord { EmployeeId = personelId, Date = new DateTime(2026, 11, 3), Status = AttendanceStatus.Leave, WorkHours = 0 });
            await ctx.SaveChangesAsync();
        }

        // The clock service is built directly with the factory, without the view model, and
        // summarises November 2026 for the one employee.
        var ozet = await new CYRIVIA.Infrastructure.Services.HR.AttendanceClockService(db.Factory).GetMonthlySummaryAsync(personelId, 2026, 11);

        // Only the present day is counted: 1 day and 8 hours. The leave day adds neither a worked
        // day nor hours.
        Assert.Equal((1, 8m), (ozet.CalisilanGun, ozet.ToplamCalismaSaati));
        // The leave day is still listed among the month's days, with the status text "İzinli".
        Assert.Equal("İzinli", ozet.Gunler.Single(g => g.Tarih == new DateTime(2026, 11, 3)).DurumMetni);
    }

    [Fact]
    public async Task Dashboard_counts_pending_leave_and_open_work_orders_only()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var personel = Personel("P001");
            var ekipman = new Equipment { EquipmentCode = "E1", EquipmentName = "Fırın" };
            ctx.AddRange(personel, ekipman);
            // Saved before the loops so that personel.Id and ekipman.Id are set when the leave
            // requests and work orders refer to them.
            await ctx.SaveChangesAsync();
            // One leave request per status, with distinct numbers such as "IZ-Pending", so that
            // only the Pending one should count.
            foreach (var durum in new[] { LeaveStatus.Pending, LeaveStatus.Approved, LeaveStatus.Rejected, LeaveStatus.Cancelled })
                ctx.Add(new LeaveRequest { RequestNumber = "IZ-" + durum, EmployeeId = personel.Id, StartDate = DateTime.Today, EndDate = DateTime.Today, Days = 1, Status = durum });
            // Four work-order statuses, of which Draft and InProgress are the open ones, giving
            // the expected count of 2.
            foreach (var durum in new[] { WorkOrderStatus.Draft, WorkOrderStatus.InProgress, WorkOrderStatus.Completed, WorkOrderStatus.Cancelled })
                ctx.Add(new WorkOrder { WorkOrderNumber = "IE-" + durum, EquipmentId = ekipman.Id, Status = durum });
            await ctx.SaveChangesAsync();
        }

        await using var context = await db.Factory.CreateDbContextAsync();
        // The constructor starts loading by itself and the test never awaits that load, so
        // IsLoading has to be polled.
        var vm = new DashboardViewModel(context, null!);
        // Polls at most 500 times at 20 ms, which is about 10 seconds, and stops as soon as
        // loading ends; the assertion below catches a load that never ends.
        for (var i = 0; vm.IsLoading && i < 500; i++) await Task.Delay(20);

        Assert.False(vm.IsLoading);
        Assert.Null(vm.ErrorMessage);
        Assert.Equal((1, 2), (vm.PendingLeaveRequests, vm.OpenWorkOrders));
    }

    [Fact]
    public async Task Notifications_a_filter_goes_back_to_page_one_and_the_end_date_keeps_its_day()
    {
        await using var db = await TestDatabase.CreateAsync();
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var kullanici = new User { Username = "ali", PasswordHash = PasswordHasher.Hash("x") };
            var kanal = new NotificationChannel { Code = "APP", Name = "Uygulama" };
            ctx.AddRange(kullanici, kanal);
            await ctx.SaveChangesAsync();
            foreach (var kategori in new[] { NotificationCategory.Alert, NotificationCategory.HR, NotificationCategory.HR })
                ctx.Add(new UserNotification { UserId = kullanici.Id, NotificationLog = new NotificationLog { ChannelId = kanal.Id, UserId = kullanici.Id, Subject = "B", Category = kategori } });
            await ctx.SaveChangesAsync();
            // ExecuteUpdateAsync writes straight to the database and sets every notification to
            // noon today, after the time that DateTo below points to.
            await ctx.UserNotifications.ExecuteUpdateAsync(u => u.SetProperty(x => x.CreatedDate, DateTime.Today.AddHours(12)));
        }
        var auth = new AuthService(db.Factory);
        // Signing in gives the view model a current user; the notifications seeded above all
        // belong to "ali".
        Assert.True(await auth.LoginAsync("ali", "x"));
        // DateTo is midnight today and the notifications are from noon, so all three are shown
        // only if the filter keeps the whole end day.
        var vm = new UserNotificationsViewModel(db.Factory, auth) { PageSize = 1, DateTo = DateTime.Today };
        await vm.LoadDataCommand.ExecuteAsync(null);
        // Three notifications with one per page make 3 pages.
        Assert.Equal(3, vm.TotalPages);

        vm.CurrentPage = 3;
        vm.SelectedCategory = "Alert";
        await vm.LoadDataCommand.ExecuteAsync(null);
        // The category filter leaves one Alert notification. If the page had stayed at 3, that
        // page would be empty, so (1, 1) shows that the page was reset to 1.
        Assert.Equal((1, 1), (vm.CurrentPage, vm.Notifications.Count));
    }

    [Fact]
    public async Task Payroll_employee_count_is_the_paid_employees()
    {
        await using var db = await TestDatabase.CreateAsync();
        int donemId;
        await using (var ctx = await db.Factory.CreateDbContextAsync())
        {
            var personeller = new[] { Personel("P001"), Personel("P002"), Personel("P003") };
            var donem = new PayrollPeriod { PeriodCode = "2026-11", PeriodName = "Kasım 2026", Year = 2026, Month = 11,
                StartDate = new DateTime(2026, 11, 1), EndDate = new DateTime(2026, 11, 30), Status = PayrollPeriodStatus.Draft };
            ctx.AddRange(personeller);
            ctx.Add(donem);
            await ctx.SaveChangesAsync();
            donemId = donem.Id;
            // Only the first two employees get a salary, so the third should not be counted in the
            // payroll.
            ctx.AddRange(personeller.Take(2).Select(p => new Salary { EmployeeId = p.Id, BaseSalary = 10000m, EffectiveDate = new DateTime(2026, 1, 1) }));
            await ctx.SaveChangesAsync();
        }

        var vm = new PayrollViewModel(db.Factory);
        await using (var ctx = await db.Factory.CreateDbContextAsync())
            vm.SelectedPeriod = await ctx.PayrollPeriods.AsNoTracking().SingleAsync();
        await vm.CalculatePayrollCommand.ExecuteAsync(null);

        Assert.Null(vm.ErrorMessage);
        await using var check = await db.Factory.CreateDbContextAsync();
        // A new context reads the totals the calculation saved, not the detached copy held by the
        // view model.
        var sonuc = await check.PayrollPeriods.SingleAsync(p => p.Id == donemId);
        // Two salaries of 10,000: net 7,149.10 each.
        Assert.Equal((2, 14298.20m), (sonuc.EmployeeCount, sonuc.TotalNetSalary));
    }
}
