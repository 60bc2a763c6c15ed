/*
 * Backs the CRM activities page: it lists activities with search and filter options, fills lookup
 * lists of employees, leads, opportunities and customers, and counts activity statistics.
 * LoadDataAsync does all the reading, and every command that changes data calls it afterwards so
 * the list and counts reflect the database. Editing works on a separate EditingActivity buffer;
 * IsNewRecord, set by NewActivity or EditActivity, decides whether SaveActivityAsync inserts or
 * updates. Each operation opens and disposes its own database context, so no entity stays tracked
 * between calls.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.CRM;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.CRM;

public partial class ActivitiesViewModel : PageViewModel
{
    /// <summary>
    /// Each method creates a short-lived context from this factory; entities loaded by one call are
    /// detached once that call ends.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    /// <summary>
    /// Replaced with a new collection on every load rather than edited in place, so the view
    /// rebinds to the fresh list.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Activity> _activities = new();
    [ObservableProperty] private Activity? _selectedActivity;
    /// <summary>
    /// Form buffer: a detached copy when editing, or a new unsaved entity when creating, so edits
    /// never touch the listed objects until saved.
    /// </summary>
    [ObservableProperty] private Activity _editingActivity = new();
    [ObservableProperty] private bool _isEditing;
    /// <summary>
    /// Selects the insert path (with code uniqueness check) or the update path in
    /// SaveActivityAsync.
    /// </summary>
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string? _successMessage;
    
    // Filters
    [ObservableProperty] private ActivityType? _selectedType;
    /// <summary>
    /// A null filter is skipped in LoadDataAsync; a value adds one equality condition to the query.
    /// </summary>
    [ObservableProperty] private ActivityStatus? _selectedStatus;
    [ObservableProperty] private int? _selectedAssignedToId;
    
    // Stats
    [ObservableProperty] private int _totalActivities;
    [ObservableProperty] private int _pendingActivities;
    [ObservableProperty] private int _completedActivities;
    [ObservableProperty] private int _overdueActivities;
    
    // Lookups
    [ObservableProperty] private ObservableCollection<Employee> _employees = new();
    [ObservableProperty] private ObservableCollection<Lead> _leads = new();
    [ObservableProperty] private ObservableCollection<Opportunity> _opportunities = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = new();
    
    /// <summary>
    /// Enum member names in declaration order, for the type, status and priority pickers.
    /// </summary>
    public string[] Types => Enum.GetNames(typeof(ActivityType));
    public string[] Statuses => Enum.GetNames(typeof(ActivityStatus));
    public string[] Priorities => Enum.GetNames(typeof(ActivityPriority));

    public ActivitiesViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory) : base("Aktiviteler", "Musteri aktiviteleri ve gorevler", "Tasks")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// The toolkit generates LoadDataCommand from this method; it stays public so other commands
    /// can await it directly.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            
            using var context = await _contextFactory.CreateDbContextAsync();
            
            // Load activities with filters
            IQueryable<Activity> query = context.Activities
                .Include(a => a.Lead)
                .Include(a => a.Opportunity)
                .Include(a => a.Customer)
                .Include(a => a.AssignedTo);
            
            // Substring match on code, subject or description; any one match keeps the row, and a
            // blank search text adds no condition.
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = query.Where(a => a.ActivityCode.Contains(SearchText) || 
                                        a.Subject.Contains(SearchText) ||
                                        (a.Description != null && a.Description.Contains(SearchText)));
            
            if (SelectedType.HasValue)
                query = query.Where(a => a.Type == SelectedType.Value);
            
            if (SelectedStatus.HasValue)
                query = query.Where(a => a.Status == SelectedStatus.Value);
            
            if (SelectedAssignedToId.HasValue)
                query = query.Where(a => a.AssignedToId == SelectedAssignedToId.Value);
            
            // Newest scheduled start first; activities without a start become MinValue and sink to
            // the end. Ties break by the priority's numeric value, highest first.
            var list = await query.OrderByDescending(a => a.ScheduledStart ?? DateTime.MinValue).ThenByDescending(a => (int)a.Priority).ToListAsync();
            Activities = new ObservableCollection<Activity>(list);

            // Load lookups
            var employees = await context.Employees.Where(e => e.IsActive).ToListAsync();
            Employees = new ObservableCollection<Employee>(employees);
            
            var leads = await context.Leads.Where(l => l.IsActive).OrderBy(l => l.Subject).ToListAsync();
            Leads = new ObservableCollection<Lead>(leads);
            
            var opportunities = await context.Opportunities.Where(o => o.IsActive).OrderBy(o => o.OpportunityName).ToListAsync();
            Opportunities = new ObservableCollection<Opportunity>(opportunities);
            
            // Only active partners of the Customer type are offered as customers.
            var customers = await context.BusinessPartners.Where(b => b.PartnerType == CYRIVIA.Domain.Enums.BusinessPartnerType.Customer && b.IsActive).OrderBy(b => b.CompanyName).ToListAsync();
            Customers = new ObservableCollection<BusinessPartner>(customers);

            // Stats
            TotalActivities = await context.Activities.CountAsync(a => a.IsActive);
            // The counts use only IsActive and status, not the search or filters, so they can
            // differ from the list's size. Overdue is the subset of pending whose start is earlier
            // than now in UTC; rows with no start are not counted as overdue.
            PendingActivities = await context.Activities.CountAsync(a => a.IsActive && a.Status == ActivityStatus.Planned);
            CompletedActivities = await context.Activities.CountAsync(a => a.IsActive && a.Status == ActivityStatus.Completed);
            OverdueActivities = await context.Activities.CountAsync(a => a.IsActive && 
                                                                        a.Status == ActivityStatus.Planned && 
                                                                        a.ScheduledStart < DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            // Any failure during loading, including in the lookups or counts, is reported through
            // SetError; properties assigned before the failure keep their new values.
            SetError("Veri yuklenirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Filters are read from the bound properties at query time, so searching is just a reload.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // All filters are cleared before reloading so the query runs without any condition.
        SearchText = string.Empty;
        SelectedType = null;
        SelectedStatus = null;
        SelectedAssignedToId = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewActivity()
    {
        // The code is "ACT" plus the local time to the second, so two activities created in the
        // same second get the same code and the save's uniqueness check rejects the second.
        var newCode = $"ACT{DateTime.Now:yyyyMMddHHmmss}";
        EditingActivity = new Activity
        {
            ActivityCode = newCode,
            Type = ActivityType.Task,
            Status = ActivityStatus.Planned,
            Priority = ActivityPriority.Normal,
            ScheduledEnd = DateTime.Today.AddDays(1),
            IsActive = true
        };
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditActivity()
    {
        // Nothing selected means no edit form opens.
        if (SelectedActivity == null) return;
        
        // Field-by-field copy into a new object so cancelling leaves the selected activity
        // unchanged.
        EditingActivity = new Activity
        {
            Id = SelectedActivity.Id,
            ActivityCode = SelectedActivity.ActivityCode,
            Subject = SelectedActivity.Subject,
            Description = SelectedActivity.Description,
            Type = SelectedActivity.Type,
            Status = SelectedActivity.Status,
            Priority = SelectedActivity.Priority,
            ScheduledStart = SelectedActivity.ScheduledStart,
            ScheduledEnd = SelectedActivity.ScheduledEnd,
            ActualStart = SelectedActivity.ActualStart,
            ActualEnd = SelectedActivity.ActualEnd,
            DurationMinutes = SelectedActivity.DurationMinutes,
            LeadId = SelectedActivity.LeadId,
            OpportunityId = SelectedActivity.OpportunityId,
            CustomerId = SelectedActivity.CustomerId,
            AssignedToId = SelectedActivity.AssignedToId,
            Location = SelectedActivity.Location,
            Outcome = SelectedActivity.Outcome,
            IsActive = SelectedActivity.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveActivityAsync()
    {
        try
        {
            // Validation runs before IsLoading is set, so a missing code or subject returns
            // without touching the database.
            if (string.IsNullOrWhiteSpace(EditingActivity.ActivityCode))
            { SetError("Aktivite kodu bos olamaz!"); return; }
            if (string.IsNullOrWhiteSpace(EditingActivity.Subject))
            { SetError("Konu bos olamaz!"); return; }
            
            IsLoading = true;
            ClearError();
            
            using var context = await _contextFactory.CreateDbContextAsync();
            
            if (IsNewRecord)
            {
                // Uniqueness is checked only on insert; the update path does not copy
                // ActivityCode, so an existing code cannot change.
                if (await context.Activities.AnyAsync(a => a.ActivityCode == EditingActivity.ActivityCode))
                { SetError("Bu aktivite kodu zaten kullniliyor!"); return; }
                
                // The buffer object itself is added and becomes the new row.
                context.Activities.Add(EditingActivity);
                SuccessMessage = "Aktivite basariyla olusturuldu.";
            }
            else
            {
                // Looked up by Id in this fresh context; changes are copied onto the tracked
                // entity rather than attaching the buffer.
                var existing = await context.Activities.FindAsync(EditingActivity.Id);
                if (existing != null)
                {
                    existing.Subject = EditingActivity.Subject;
                    existing.Description = EditingActivity.Description;
                    existing.Type = EditingActivity.Type;
                    existing.Status = EditingActivity.Status;
                    existing.Priority = EditingActivity.Priority;
                    existing.ScheduledStart = EditingActivity.ScheduledStart;
                    existing.ScheduledEnd = EditingActivity.ScheduledEnd;
                    existing.ActualStart = EditingActivity.ActualStart;
                    existing.ActualEnd = EditingActivity.ActualEnd;
                    existing.DurationMinutes = EditingActivity.DurationMinutes;
                    existing.LeadId = EditingActivity.LeadId;
                    existing.OpportunityId = EditingActivity.OpportunityId;
                    existing.CustomerId = EditingActivity.CustomerId;
                    existing.AssignedToId = EditingActivity.AssignedToId;
                    existing.Location = EditingActivity.Location;
                    existing.Outcome = EditingActivity.Outcome;
                    existing.IsActive = EditingActivity.IsActive;
                    
                    // Auto-update timestamps based on status
                    if (existing.Status == ActivityStatus.InProgress && !existing.ActualStart.HasValue)
                        existing.ActualStart = DateTime.UtcNow;
                    
                    // Actual times are stamped only when the status is reached without a value
                    // already set; for example switching to Completed with ActualEnd empty sets it
                    // to now in UTC. This happens on update only, not on insert.
                    if (existing.Status == ActivityStatus.Completed && !existing.ActualEnd.HasValue)
                        existing.ActualEnd = DateTime.UtcNow;
                }
                SuccessMessage = "Aktivite basariyla guncellendi.";
            }
            
            // One save call commits whichever path ran above.
            await context.SaveChangesAsync();
            // The form closes before reloading, so the list refreshes behind it.
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Kayit sirasinda hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CancelEdit()
    {
        IsEditing = false;
        // A fresh buffer so the next form does not show the cancelled values.
        EditingActivity = new Activity();
        ClearError();
    }

    [RelayCommand]
    private async Task MarkAsCompletedAsync()
    {
        if (SelectedActivity == null) return;
        
        try
        {
            IsLoading = true;
            
            using var context = await _contextFactory.CreateDbContextAsync();
            // The selected activity came from an earlier, disposed context, so it is fetched again
            // here by Id.
            var activity = await context.Activities.FindAsync(SelectedActivity.Id);
            
            if (activity != null)
            {
                activity.Status = ActivityStatus.Completed;
                // Unlike the save path, this overwrites any existing ActualEnd with the current
                // UTC time.
                activity.ActualEnd = DateTime.UtcNow;
                await context.SaveChangesAsync();
                SuccessMessage = "Aktivite tamamlandi olarak isaretlendi.";
            }
            
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Guncelleme sirasinda hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteActivityAsync()
    {
        if (SelectedActivity == null) return;
        
        // The user confirms before any database work; any answer other than Yes returns with no
        // change.
        var result = System.Windows.MessageBox.Show(
            $"'{SelectedActivity.Subject}' aktivitesini silmek istediginizden emin misiniz?",
            "Silme Onayi",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes) return;
        
        try
        {
            IsLoading = true;
            
            using var context = await _contextFactory.CreateDbContextAsync();
            var activity = await context.Activities.FindAsync(SelectedActivity.Id);
            
            if (activity != null)
            {
                // Removes the row itself rather than clearing IsActive.
                context.Activities.Remove(activity);
                await context.SaveChangesAsync();
                SuccessMessage = "Aktivite basariyla silindi.";
            }
            
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sirasinda hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync() => await LoadDataAsync();

    /// <summary>
    /// Maps each type to its display label; a value not listed falls back to its enum name.
    /// </summary>
    public static string GetTypeText(ActivityType type)
    {
        return type switch
        {
            ActivityType.Call => "Arama",
            ActivityType.Meeting => "Toplanti",
            ActivityType.Email => "E-posta",
            ActivityType.Task => "Gorev",
            ActivityType.Visit => "Ziyaret",
            ActivityType.Demo => "Demo",
            ActivityType.Other => "Diger",
            _ => type.ToString()
        };
    }

    /// <summary>
    /// Same label mapping for statuses, with the enum name as fallback.
    /// </summary>
    public static string GetStatusText(ActivityStatus status)
    {
        return status switch
        {
            ActivityStatus.Planned => "Planli",
            ActivityStatus.InProgress => "Devam Ediyor",
            ActivityStatus.Completed => "Tamamlandi",
            ActivityStatus.Cancelled => "Iptal",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Same label mapping for priorities, with the enum name as fallback.
    /// </summary>
    public static string GetPriorityText(ActivityPriority priority)
    {
        return priority switch
        {
            ActivityPriority.Low => "Dusuk",
            ActivityPriority.Normal => "Normal",
            ActivityPriority.High => "Yuksek",
            ActivityPriority.Urgent => "Acil",
            _ => priority.ToString()
        };
    }

    /// <summary>
    /// Permission code this page declares to its base class.
    /// </summary>
    public override string RequiredPermissionCode => "CRM.ACTIVITIES.VIEW";
}
