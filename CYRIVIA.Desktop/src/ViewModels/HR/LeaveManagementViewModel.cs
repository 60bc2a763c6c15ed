/*
 * Keeps leave requests and leave types in lists that LoadDataAsync rebuilds from the database, and
 * edits each through a copy in EditingRequest or EditingLeaveType while IsEditing or
 * IsEditingLeaveType shows the form. Every save or status change opens a short-lived context,
 * writes an audit entry with Denetle before SaveChangesAsync, then calls LoadDataAsync so lists
 * and counters follow the database. Validation failures set an error and return without touching
 * the database, and exceptions become error messages with IsLoading reset in finally. Status
 * changes go through SetStatusAsync, which allows moves only out of Pending, except cancellation.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.HR;

/// <summary>
/// İzin yönetimi: leave requests (employee, dates, days, reason) filtered by status and date
/// range, added and changed in a modal form, approved, rejected or cancelled; and the leave types
/// (code, name, category, days, paid) edited in a second modal.
/// </summary>
public partial class LeaveManagementViewModel : PageViewModel
{
    /// <summary>
    /// Each operation creates and disposes its own context from this factory, so no entity stays
    /// tracked between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty] private ObservableCollection<LeaveRequest> _leaveRequests = new();
    [ObservableProperty] private LeaveRequest? _selectedLeaveRequest;
    /// <summary>
    /// The form's copy; the list row keeps its values until a save and reload.
    /// </summary>
    [ObservableProperty] private LeaveRequest _editingRequest = new();
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private ObservableCollection<Employee> _employees = new();
    [ObservableProperty] private LeaveStatus? _selectedStatusFilter;
    /// <summary>
    /// The default range is the whole current calendar year; LoadDataAsync keeps requests that
    /// overlap it.
    /// </summary>
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _endDate = new(DateTime.Today.Year, 12, 31);
    /// <summary>
    /// PendingCount and OnLeaveTodayCount ignore the status and date filters.
    /// </summary>
    [ObservableProperty] private int _pendingCount;
    [ObservableProperty] private int _onLeaveTodayCount;

    [ObservableProperty] private ObservableCollection<LeaveType> _leaveTypes = new();
    [ObservableProperty] private LeaveType? _selectedLeaveType;
    [ObservableProperty] private LeaveType _editingLeaveType = new();
    [ObservableProperty] private bool _isEditingLeaveType;

    public LeaveStatus[] Statuses { get; } = Enum.GetValues<LeaveStatus>();
    public LeaveCategory[] Categories { get; } = Enum.GetValues<LeaveCategory>();

    public override string RequiredPermissionCode => "HR.LEAVE.VIEW";

    public LeaveManagementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("İzin Yönetimi", "İzin talepleri, onaylar ve izin türleri", "CalendarRemove")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Employees are read only while the list is empty, so later reloads keep the first
            // list: active and not terminated.
            if (Employees.Count == 0)
                Employees = new ObservableCollection<Employee>(await context.Employees.AsNoTracking()
                    .Where(e => e.IsActive && e.TerminationDate == null).OrderBy(e => e.FirstName).ThenBy(e => e.LastName).ToListAsync());
            // Leave types are read on every load; SaveLeaveTypeAsync relies on this call to show
            // its result.
            LeaveTypes = new ObservableCollection<LeaveType>(await context.LeaveTypes.AsNoTracking()
                .Where(t => !t.IsDeleted).OrderBy(t => t.Code).ToListAsync());

            // An overlap test with both ends inclusive: under the default range a request running
            // from the year's last days into the next year is still listed.
            var query = context.LeaveRequests.AsNoTracking().Include(r => r.Employee)
                .Where(r => !r.IsDeleted && r.EndDate >= StartDate && r.StartDate <= EndDate);
            // A null status filter keeps all statuses.
            if (SelectedStatusFilter is { } status) query = query.Where(r => r.Status == status);
            LeaveRequests = new ObservableCollection<LeaveRequest>(await query.OrderByDescending(r => r.StartDate).ToListAsync());

            var today = DateTime.Today;
            PendingCount = await context.LeaveRequests.CountAsync(r => !r.IsDeleted && r.Status == LeaveStatus.Pending);
            // Approved or in-progress requests whose dates include today count: one that began
            // three days ago and ends today counts, one starting tomorrow does not.
            OnLeaveTodayCount = await context.LeaveRequests.CountAsync(r => !r.IsDeleted
                && (r.Status == LeaveStatus.Approved || r.Status == LeaveStatus.InProgress) && r.StartDate <= today && r.EndDate >= today);
            // Set only on success; an exception leaves it unchanged.
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"İzinler yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewRequest()
    {
        // A new request starts as a one-day Pending request for today.
        EditingRequest = new LeaveRequest { StartDate = DateTime.Today, EndDate = DateTime.Today, Days = 1, Status = LeaveStatus.Pending, IsActive = true };
        IsEditing = true;
    }

    [RelayCommand]
    private void EditRequest()
    {
        var r = SelectedLeaveRequest;
        // Only pending requests open in the form; with no selection or another status nothing
        // happens and no message is shown.
        if (r == null || r.Status != LeaveStatus.Pending) return;
        EditingRequest = new LeaveRequest
        {
            Id = r.Id, RequestNumber = r.RequestNumber, EmployeeId = r.EmployeeId, StartDate = r.StartDate, EndDate = r.EndDate,
            Days = r.Days, Status = r.Status, Reason = r.Reason, RowVersion = r.RowVersion, IsActive = r.IsActive
        };
        IsEditing = true;
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        ClearError();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var r = EditingRequest;
        // An EmployeeId of 0 or below means no employee was picked.
        if (r.EmployeeId <= 0) { SetError("Personel seçilmelidir!"); return; }
        if (r.EndDate.Date < r.StartDate.Date) { SetError("Bitiş tarihi başlangıçtan önce olamaz!"); return; }
        // Days of 0 or less are filled from the dates, counting both ends: from the 3rd to the 5th
        // gives 5 - 3 + 1 = 3. A positive Days is kept as entered.
        if (r.Days <= 0) r.Days = (r.EndDate.Date - r.StartDate.Date).Days + 1;
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Another approved or pending leave of the employee over the same days is refused.
            if (await context.LeaveRequests.AnyAsync(x => x.Id != r.Id && !x.IsDeleted && x.EmployeeId == r.EmployeeId
                    && (x.Status == LeaveStatus.Pending || x.Status == LeaveStatus.Approved || x.Status == LeaveStatus.InProgress)
                    && x.StartDate <= r.EndDate && x.EndDate >= r.StartDate))
            {
                SetError("Personelin bu tarihlerle çakışan bir izni var!");
                return;
            }
            // Id 0 marks a new request; its number comes from DocSequence with "IZN" and the start
            // date, before it is added.
            if (r.Id == 0)
            {
                r.RequestNumber = await DocSequence.NextAsync(context, "IZN", r.StartDate);
                context.LeaveRequests.Add(r);
            }
            else
            {
                // For an update the stored row is loaded and only employee, dates, days and reason
                // are copied onto it; Status and RequestNumber stay as stored.
                var mevcut = await context.LeaveRequests.FindAsync(r.Id);
                if (mevcut == null) { SetError("Kayıt bulunamadı."); return; }
                mevcut.EmployeeId = r.EmployeeId; mevcut.StartDate = r.StartDate; mevcut.EndDate = r.EndDate;
                mevcut.Days = r.Days; mevcut.Reason = r.Reason; mevcut.ModifiedDate = DateTime.UtcNow;
            }
            // Denetle runs before SaveChangesAsync, so a new request still has Id 0 here and is
            // recorded as Create with no id.
            context.Denetle("IK", r.Id == 0 ? "Create" : "Update", "LeaveRequests", r.Id == 0 ? null : r.Id,
                $"İzin talebi {(r.Id == 0 ? "oluşturuldu" : "güncellendi")}: {r.RequestNumber} ({r.StartDate:d} - {r.EndDate:d})", r.RequestNumber);
            await context.SaveChangesAsync();
            IsEditing = false;
            SetSuccess("İzin talebi kaydedildi.");
            // Reload after closing the form so the list and counters match the saved data.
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
    /// The three commands share SetStatusAsync; text is only the verb placed in the messages.
    /// </summary>
    [RelayCommand] private Task ApproveAsync() => SetStatusAsync(LeaveStatus.Approved, "onaylandı");
    [RelayCommand] private Task RejectAsync() => SetStatusAsync(LeaveStatus.Rejected, "reddedildi");
    [RelayCommand] private Task CancelRequestAsync() => SetStatusAsync(LeaveStatus.Cancelled, "iptal edildi");

    private async Task SetStatusAsync(LeaveStatus status, string text)
    {
        // Checks run on the row as loaded; the write re-reads the request by id.
        if (SelectedLeaveRequest == null) return;
        // Only a pending request is approved or rejected; a cancelled or rejected one stays closed.
        if (status != LeaveStatus.Cancelled && SelectedLeaveRequest.Status != LeaveStatus.Pending) { SetError("Yalnızca bekleyen talepler onaylanır veya reddedilir."); return; }
        // Reached only for cancellation: cancelling a request already cancelled or rejected does
        // nothing and shows no message, while any other status, such as Approved, can be
        // cancelled.
        if (SelectedLeaveRequest.Status is LeaveStatus.Cancelled or LeaveStatus.Rejected) return;
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            var r = await context.LeaveRequests.FindAsync(SelectedLeaveRequest.Id);
            // A row deleted since loading is skipped without a message.
            if (r == null) return;
            r.Status = status;
            r.ModifiedDate = DateTime.UtcNow;
            // The audit action is the status name, e.g. Approved.
            context.Denetle("IK", status.ToString(), "LeaveRequests", r.Id, $"İzin talebi {text}: {r.RequestNumber}", r.RequestNumber);
            await context.SaveChangesAsync();
            SetSuccess($"İzin talebi {text}.");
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

    [RelayCommand]
    private void NewLeaveType()
    {
        // New types start active, paid and needing approval.
        EditingLeaveType = new LeaveType { IsActive = true, IsPaid = true, RequiresApproval = true };
        IsEditingLeaveType = true;
    }

    [RelayCommand]
    private void EditLeaveType()
    {
        var t = SelectedLeaveType;
        if (t == null) return;
        // A detached copy that SaveLeaveTypeAsync later passes whole to Update.
        EditingLeaveType = new LeaveType
        {
            Id = t.Id, Code = t.Code, Name = t.Name, Category = t.Category, DefaultDays = t.DefaultDays, MaxDays = t.MaxDays,
            IsPaid = t.IsPaid, IsSgkPaid = t.IsSgkPaid, RequiresApproval = t.RequiresApproval, RequiresDocument = t.RequiresDocument,
            Description = t.Description, Color = t.Color, IsActive = t.IsActive
        };
        IsEditingLeaveType = true;
    }

    [RelayCommand]
    private void CancelLeaveTypeEdit()
    {
        IsEditingLeaveType = false;
        ClearError();
    }

    [RelayCommand]
    private async Task SaveLeaveTypeAsync()
    {
        var t = EditingLeaveType;
        if (string.IsNullOrWhiteSpace(t.Code) || string.IsNullOrWhiteSpace(t.Name)) { SetError("İzin türü kodu ve adı boş olamaz!"); return; }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The code must be unique among non-deleted types other than this one; a deleted
            // type's code can be used again.
            if (await context.LeaveTypes.AnyAsync(x => x.Code == t.Code && x.Id != t.Id && !x.IsDeleted)) { SetError("Bu izin türü kodu zaten kullanılıyor!"); return; }
            // New types are added; existing ones are attached with Update, which writes all their
            // columns from the form copy.
            if (t.Id == 0) context.LeaveTypes.Add(t);
            else context.LeaveTypes.Update(t);
            // As in SaveAsync, a new type still has Id 0 when the audit entry is written.
            context.Denetle("IK", t.Id == 0 ? "Create" : "Update", "LeaveTypes", t.Id == 0 ? null : t.Id, $"İzin türü kaydedildi: {t.Name} ({t.Code})", t.Code);
            await context.SaveChangesAsync();
            IsEditingLeaveType = false;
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
}
