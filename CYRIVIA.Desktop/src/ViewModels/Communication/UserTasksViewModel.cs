/*
 * Lists the signed-in user's tasks and keeps counts of open, overdue and completed ones. Data
 * flows one way: every command writes through a short-lived DbContext from the factory and then
 * calls LoadDataAsync again, which rebuilds Tasks and the three counts from the database. The edit
 * form works on the separate Edit* properties rather than on the listed UserTask, so the list only
 * changes after a save. EditTaskId 0 means the form creates a task. Changing the direction toggle
 * or the status filter reloads at once.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Communication;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Communication;

/// <summary>
/// Görevlerim: tasks assigned to the signed-in user (or, with ShowAssignedByMe, those the user
/// assigned), filtered by status; a task is created for a user, edited (title, description, due
/// date, priority, progress, notes), started, completed or cancelled.
/// </summary>
public partial class UserTasksViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IAuthService _authService;

    [ObservableProperty] private ObservableCollection<UserTask> _tasks = new();
    [ObservableProperty] private UserTask? _selectedTask;
    [ObservableProperty] private ObservableCollection<User> _users = new();
    [ObservableProperty] private bool _showAssignedByMe;
    [ObservableProperty] private UserTaskStatus? _selectedStatusFilter;
    [ObservableProperty] private int _openCount;
    [ObservableProperty] private int _overdueCount;
    [ObservableProperty] private int _completedCount;

    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private int _editTaskId;
    [ObservableProperty] private string _editTitle = string.Empty;
    [ObservableProperty] private string? _editDescription;
    [ObservableProperty] private int _editAssignedToId;
    [ObservableProperty] private DateTime? _editDueDate;
    [ObservableProperty] private UserTaskPriority _editPriority = UserTaskPriority.NORMAL;
    [ObservableProperty] private string? _editCategory;
    [ObservableProperty] private int _editProgress;
    [ObservableProperty] private string? _editNotes;

    public UserTaskStatus[] Statuses { get; } = Enum.GetValues<UserTaskStatus>();

    public UserTasksViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IAuthService authService)
        : base("Görevlerim", "Atanmış görevler ve durum güncelleme", "ClipboardCheckOutline")
    {
        _contextFactory = contextFactory;
        _authService = authService;
        // Fire-and-forget load, so construction does not wait on the database. If no user is
        // signed in yet, the load returns immediately and the list stays empty.
        _ = LoadDataAsync();
    }

    /// <summary>
    /// Each filter change starts a full reload. Loads are not awaited, so two quick changes can run
    /// side by side.
    /// </summary>
    partial void OnShowAssignedByMeChanged(bool value) => _ = LoadDataAsync();
    partial void OnSelectedStatusFilterChanged(UserTaskStatus? value) => _ = LoadDataAsync();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        // Without a current user nothing is queried and IsLoading is never set, so the page keeps
        // whatever it showed before.
        var userId = _authService.CurrentUser?.Id;
        if (userId == null) return;
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The user list is read once per view model lifetime. It holds only active users,
            // sorted by first and then last name. Later loads reuse it.
            if (Users.Count == 0)
                Users = new ObservableCollection<User>(await context.Users.AsNoTracking().Where(u => u.IsActive)
                    .OrderBy(u => u.FirstName).ThenBy(u => u.LastName).ToListAsync());
            // The base query for both the list and the counts. ShowAssignedByMe decides whether
            // the user is matched as assigner or as assignee. The flag's value is taken when the
            // query runs.
            var mine = context.UserTasks.AsNoTracking().Where(t => !t.IsDeleted
                && (ShowAssignedByMe ? t.AssignedById == userId : t.AssignedToId == userId));
            // The status filter narrows only the displayed list. The counts below use the
            // unfiltered query, so they stay the same whichever status is chosen.
            var query = SelectedStatusFilter is { } st ? mine.Where(t => t.Status == st) : mine;
            // Open tasks come first, because false sorts before true. Next come tasks by due date,
            // with tasks that have no due date last via DateTime.MaxValue, then the larger
            // Priority value first. For example, an open task due tomorrow lists above an open
            // task with no date, and both list above a completed one.
            Tasks = new ObservableCollection<UserTask>(await query
                .OrderBy(t => t.Status == UserTaskStatus.COMPLETED || t.Status == UserTaskStatus.CANCELLED)
                .ThenBy(t => t.DueDate ?? DateTime.MaxValue).ThenByDescending(t => t.Priority).ToListAsync());
            // Local time, so it matches due dates such as the local-midnight value NewTask sets. A
            // task due today at 00:00 counts as overdue from the start of that day. Tasks with no
            // DueDate never count as overdue.
            var now = DateTime.Now;
            OpenCount = await mine.CountAsync(t => t.Status != UserTaskStatus.COMPLETED && t.Status != UserTaskStatus.CANCELLED);
            OverdueCount = await mine.CountAsync(t => t.Status != UserTaskStatus.COMPLETED && t.Status != UserTaskStatus.CANCELLED && t.DueDate < now);
            CompletedCount = await mine.CountAsync(t => t.Status == UserTaskStatus.COMPLETED);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Görevler yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void NewTask()
    {
        // Zero tells SaveAsync to insert a new task.
        EditTaskId = 0;
        EditTitle = string.Empty;
        EditDescription = EditCategory = EditNotes = null;
        // The task defaults to the current user. Without one the value is 0, which SaveAsync
        // rejects.
        EditAssignedToId = _authService.CurrentUser?.Id ?? 0;
        // The due date defaults to one week from today at midnight.
        EditDueDate = DateTime.Today.AddDays(7);
        EditPriority = UserTaskPriority.NORMAL;
        EditProgress = 0;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditTask()
    {
        // Copies the selected task's fields into the form, so typing does not alter the
        // no-tracking list entity.
        var t = SelectedTask;
        if (t == null) return;
        EditTaskId = t.Id;
        EditTitle = t.Title;
        EditDescription = t.Description;
        EditAssignedToId = t.AssignedToId;
        EditDueDate = t.DueDate;
        EditPriority = t.Priority;
        EditCategory = t.Category;
        EditProgress = t.ProgressPercentage;
        EditNotes = t.Notes;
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
        // Validation runs before IsLoading is set. A failed check leaves the form open with its
        // error.
        if (_authService.CurrentUser == null) return;
        if (string.IsNullOrWhiteSpace(EditTitle)) { SetError("Görev başlığı boş olamaz!"); return; }
        if (EditAssignedToId <= 0) { SetError("Görevin atanacağı kullanıcı seçilmelidir!"); return; }
        try
        {
            IsLoading = true;
            ClearError();
            await using var context = await _contextFactory.CreateDbContextAsync();
            // A nonzero id is looked up in a fresh context. If that row no longer exists, the
            // branch below adds a new task instead.
            var t = EditTaskId == 0 ? null : await context.UserTasks.FindAsync(EditTaskId);
            if (t == null)
            {
                // AssignedById and CreatedBy are set only when the task is created. Edits keep the
                // original assigner even when someone else saves.
                t = new UserTask { AssignedById = _authService.CurrentUser.Id, CreatedBy = _authService.CurrentUser.Id };
                context.UserTasks.Add(t);
            }
            t.Title = EditTitle.Trim();
            t.Description = EditDescription;
            t.AssignedToId = EditAssignedToId;
            t.DueDate = EditDueDate;
            t.Priority = EditPriority;
            t.Category = EditCategory;
            // Progress is kept within 0 to 100. For example, 120 is stored as 100 and -5 as 0.
            t.ProgressPercentage = Math.Clamp(EditProgress, 0, 100);
            t.Notes = EditNotes;
            t.ModifiedDate = DateTime.UtcNow;
            await context.SaveChangesAsync();
            // The form closes before the reload, so the refreshed list shows under no open editor.
            IsEditing = false;
            SetSuccess("Görev kaydedildi.");
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Görev kaydedilemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// All four status commands share SetStatusAsync and act on SelectedTask.
    /// </summary>
    [RelayCommand] private Task StartTaskAsync() => SetStatusAsync(UserTaskStatus.IN_PROGRESS);
    [RelayCommand] private Task HoldTaskAsync() => SetStatusAsync(UserTaskStatus.ON_HOLD);
    [RelayCommand] private Task CompleteTaskAsync() => SetStatusAsync(UserTaskStatus.COMPLETED);
    [RelayCommand] private Task CancelTaskAsync() => SetStatusAsync(UserTaskStatus.CANCELLED);

    private async Task SetStatusAsync(UserTaskStatus status)
    {
        // Unlike SaveAsync, this path does not touch IsLoading or clear an earlier error.
        if (SelectedTask == null) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The stored row is loaded by id, because the listed task is a no-tracking copy and
            // changing it would save nothing.
            var t = await context.UserTasks.FindAsync(SelectedTask.Id);
            // If the row was deleted meanwhile, the method returns silently without reloading.
            if (t == null) return;
            t.Status = status;
            // Completing sets the date and full progress; reopening clears the completion date.
            t.CompletedDate = status == UserTaskStatus.COMPLETED ? DateTime.Now : null;
            // Only completion forces progress to 100. Other statuses keep the progress already
            // recorded.
            if (status == UserTaskStatus.COMPLETED) t.ProgressPercentage = 100;
            t.ModifiedDate = DateTime.UtcNow;
            await context.SaveChangesAsync();
            // The reload refreshes both the list order and the counts after the status change.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Görev durumu değiştirilemedi: {ex.Message}");
        }
    }
}
