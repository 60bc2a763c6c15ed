/*
 * Drives the synchronization jobs page: it lists SyncJob rows with their external system, filters
 * them by status, system and search text, and shows the logs of the selected job. Each operation
 * opens its own short-lived context from the injected factory, and every write command ends by
 * calling LoadDataAsync, so the list and the four summary counts are rebuilt from the database.
 * Edits go into EditingJob, a new or copied instance, and IsNewRecord decides whether SaveJobAsync
 * inserts or updates. Selecting a job loads its latest 50 log entries.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>
/// Senkronizasyon İşleri ViewModel
/// </summary>
public partial class SyncJobsViewModel : PageViewModel
{
    /// <summary>
    /// Every method creates and disposes its own context, so no entity stays tracked between
    /// commands.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    #region Observable Properties

    [ObservableProperty]
    private ObservableCollection<SyncJob> _jobs = new();

    [ObservableProperty]
    private SyncJob? _selectedJob;

    /// <summary>
    /// The form binds to this separate instance, so typing in the editor never changes the object
    /// shown in Jobs until a save reloads the list.
    /// </summary>
    [ObservableProperty]
    private SyncJob _editingJob = new();

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Chosen by NewJob or EditJob; SaveJobAsync uses it to pick the insert path, with its code
    /// uniqueness check, or the update path.
    /// </summary>
    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _successMessage;

    // Filtreler
    [ObservableProperty]
    private SyncStatus? _selectedStatus;

    /// <summary>
    /// Compared with ExternalSystemId; null means no system filter.
    /// </summary>
    [ObservableProperty]
    private int? _selectedSystemId;

    // Özet
    [ObservableProperty]
    private int _totalJobs;

    [ObservableProperty]
    private int _activeJobs;

    [ObservableProperty]
    private int _scheduledJobs;

    [ObservableProperty]
    private int _failedJobs;

    // Dışarıdan Listeler
    [ObservableProperty]
    private ObservableCollection<ExternalSystem> _externalSystems = new();

    [ObservableProperty]
    private ObservableCollection<SyncJobLog> _jobLogs = new();

    #endregion

    public override string RequiredPermissionCode => "INT.SYNC.VIEW";

    /// <summary>
    /// Enum names in declaration order, rebuilt on every read.
    /// </summary>
    public string[] Statuses => Enum.GetNames(typeof(SyncStatus));
    public string[] Directions => Enum.GetNames(typeof(SyncDirection));

    public SyncJobsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Senkronizasyon İşleri", "Veri senkronizasyon yönetimi", "Sync")
    {
        _contextFactory = contextFactory;
    }

    #region Commands

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Filters are composed onto one query and run together in a single database round
            // trip; only non-deleted jobs are ever listed.
            var query = context.SyncJobs
                .Where(j => !j.IsDeleted)
                .Include(j => j.ExternalSystem)
                .AsQueryable();

            if (SelectedStatus.HasValue)
                query = query.Where(j => j.LastStatus == SelectedStatus.Value);

            if (SelectedSystemId.HasValue)
                query = query.Where(j => j.ExternalSystemId == SelectedSystemId.Value);

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Surrounding spaces are removed, so "  JOB1 " matches like "JOB1"; a
                // whitespace-only text applies no filter at all.
                var search = SearchText.Trim();
                query = query.Where(j => j.JobCode.Contains(search) || j.JobName.Contains(search));
            }

            // Most recently run jobs come first, and JobCode breaks ties.
            var dbJobs = await query
                .OrderByDescending(j => j.LastRunDate)
                .ThenBy(j => j.JobCode)
                .ToListAsync();

            // The existing collection is refilled rather than replaced, so bindings to Jobs keep
            // the same instance.
            Jobs.Clear();
            foreach (var job in dbJobs)
            {
                Jobs.Add(job);
            }

            // Harici sistemleri yükle
            var dbExternalSystems = await context.ExternalSystems
                .Where(s => !s.IsDeleted && s.IsActive)
                .OrderBy(s => s.SystemName)
                .ToListAsync();

            ExternalSystems.Clear();
            foreach (var sys in dbExternalSystems)
            {
                ExternalSystems.Add(sys);
            }

            // Özet güncelle
            TotalJobs = Jobs.Count;
            // Counts come from the filtered Jobs list, so with a status filter of Failed,
            // TotalJobs and FailedJobs are equal.
            ActiveJobs = Jobs.Count(j => j.IsActive);
            ScheduledJobs = Jobs.Count(j => j.IsScheduled);
            FailedJobs = Jobs.Count(j => j.LastStatus == SyncStatus.Failed);

            // A successful reload also removes any earlier error, including one set by the command
            // that called it.
            ClearError();
        }
        catch (Exception ex)
        {
            SetError($"Veriler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task LoadJobLogsAsync(int jobId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var dbLogs = await context.SyncJobLogs
                .Where(l => l.SyncJobId == jobId)
                .OrderByDescending(l => l.StartTime)
                .Take(50)
                .ToListAsync();

            JobLogs.Clear();
            foreach (var log in dbLogs)
            {
                JobLogs.Add(log);
            }
            // Raises a change for the JobLogs property itself as well as the item events from
            // Clear and Add.
            OnPropertyChanged(nameof(JobLogs));
        }
        catch (Exception)
        {
            // A failed load leaves an empty list and sets no error message.
            JobLogs.Clear();
        }
    }

    /// <summary>
    /// Generated hook that runs whenever SelectedJob is assigned, including when a reload clears
    /// the selection.
    /// </summary>
    partial void OnSelectedJobChanged(SyncJob? value)
    {
        if (value != null)
        {
            // The task is not awaited; LoadJobLogsAsync catches its own exceptions, so none escape
            // from this discarded task.
            _ = LoadJobLogsAsync(value.Id);
        }
        else
        {
            JobLogs.Clear();
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // SearchText, status and system are all cleared before the list is reloaded.
        SearchText = string.Empty;
        SelectedStatus = null;
        SelectedSystemId = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewJob()
    {
        // Local time down to the second gives "JOB" plus 14 digits; two new jobs started within
        // the same second get the same code, and the second save is then rejected by the duplicate
        // check.
        var code = $"JOB{DateTime.Now:yyyyMMddHHmmss}";
        EditingJob = new SyncJob
        {
            JobCode = code,
            Direction = SyncDirection.Import,
            LastStatus = SyncStatus.Pending,
            IsScheduled = false,
            IsActive = true
        };

        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditJob()
    {
        if (SelectedJob == null) return;

        // Only the editable fields are copied; run status, dates and record counts stay at their
        // defaults on this copy, which is harmless because the update path never writes them back.
        EditingJob = new SyncJob
        {
            Id = SelectedJob.Id,
            JobCode = SelectedJob.JobCode,
            JobName = SelectedJob.JobName,
            Description = SelectedJob.Description,
            ExternalSystemId = SelectedJob.ExternalSystemId,
            EntityType = SelectedJob.EntityType,
            Direction = SelectedJob.Direction,
            CronExpression = SelectedJob.CronExpression,
            IsScheduled = SelectedJob.IsScheduled,
            IsActive = SelectedJob.IsActive
        };

        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveJobAsync()
    {
        try
        {
            // Validation runs before IsLoading is set; these early returns still pass through the
            // finally block.
            if (string.IsNullOrWhiteSpace(EditingJob.JobCode))
            {
                SetError("Is kodu bos olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingJob.JobName))
            {
                SetError("Is adi bos olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                // The check spans every row, including those marked IsDeleted, and only runs for
                // new records.
                var exists = await context.SyncJobs
                    .AnyAsync(j => j.JobCode == EditingJob.JobCode);

                if (exists)
                {
                    SetError("Bu is kodu zaten kullniliyor!");
                    return;
                }

                // The EditingJob instance itself is handed to the context and inserted.
                context.SyncJobs.Add(EditingJob);
                SuccessMessage = "Is basariyla olusturuldu.";
            }
            else
            {
                // The update loads the stored row and copies fields onto it; JobCode is never
                // copied, so a job's code cannot change after creation.
                var existing = await context.SyncJobs.FindAsync(EditingJob.Id);
                // When no row has that Id, nothing is copied and SaveChangesAsync has no changes
                // to write.
                if (existing != null)
                {
                    existing.JobName = EditingJob.JobName;
                    existing.Description = EditingJob.Description;
                    existing.ExternalSystemId = EditingJob.ExternalSystemId;
                    existing.EntityType = EditingJob.EntityType;
                    existing.Direction = EditingJob.Direction;
                    existing.CronExpression = EditingJob.CronExpression;
                    existing.IsScheduled = EditingJob.IsScheduled;
                    existing.IsActive = EditingJob.IsActive;
                }
                SuccessMessage = "Is basariyla guncellendi.";
            }

            await context.SaveChangesAsync();
            // The editor closes only after a successful save; on an exception it stays open with
            // the error shown.
            IsEditing = false;
            // LoadDataAsync sets IsLoading to false in its own finally, before this method's
            // finally runs.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayit sirasinda hata: {ex.Message}");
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
        EditingJob = new SyncJob();
        ClearError();
    }

    [RelayCommand]
    private async Task RunJobAsync()
    {
        if (SelectedJob == null) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Reloads the job in this context so status changes are tracked and saved here, not on
            // the listed instance.
            var job = await context.SyncJobs.FindAsync(SelectedJob.Id);
            if (job != null)
            {
                var log = new SyncJobLog
                {
                    SyncJobId = job.Id,
                    StartTime = DateTime.UtcNow,
                    Status = SyncStatus.Running,
                    ExecutedBy = "Manual"
                };
                context.SyncJobLogs.Add(log);

                job.LastRunDate = DateTime.UtcNow;
                job.LastStatus = SyncStatus.Running;

                // Saving before the delay stores the Running state and the open log entry, so they
                // are visible in the database while the job runs.
                await context.SaveChangesAsync();

                // Simüle et (2sn)
                await Task.Delay(2000);
                log.EndTime = DateTime.UtcNow;
                log.Status = SyncStatus.Completed;
                // Both timestamps are UTC, so after the two-second wait this is about 2000 or
                // slightly more.
                log.DurationMs = (long)(log.EndTime.Value - log.StartTime).TotalMilliseconds;
                log.TotalRecords = 100;
                log.ProcessedRecords = 100;
                log.SuccessRecords = 98;
                log.FailedRecords = 2;

                job.LastStatus = SyncStatus.Completed;
                job.TotalRecords = log.TotalRecords;
                job.SuccessRecords = log.SuccessRecords;
                job.FailedRecords = log.FailedRecords;

                // The same context still tracks job and log, so this second save writes their
                // completed values.
                await context.SaveChangesAsync();

                SuccessMessage = "Is basariyla calistirildi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Is calistirma sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteJobAsync()
    {
        if (SelectedJob == null) return;

        // Confirmation is asked before any loading state or database work begins; answering No
        // leaves everything unchanged.
        var result = System.Windows.MessageBox.Show(
            $"'{SelectedJob.JobName}' isini silmek istediginizden emin misiniz?",
            "Silme Onayi",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();
            var job = await context.SyncJobs.FindAsync(SelectedJob.Id);
            if (job != null)
            {
                // Remove deletes the row through EF rather than setting IsDeleted.
                context.SyncJobs.Remove(job);
                await context.SaveChangesAsync();
                SuccessMessage = "Is basariyla silindi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sirasinda hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Any status not listed falls back to its enum name.
    /// </summary>
    public static string GetStatusText(SyncStatus status) => status switch
    {
        SyncStatus.Pending => "Bekliyor",
        SyncStatus.Running => "Calisiyor",
        SyncStatus.Completed => "Tamamlandi",
        SyncStatus.Failed => "Basarisiz",
        SyncStatus.Cancelled => "Iptal",
        _ => status.ToString()
    };

    /// <summary>
    /// Any direction not listed falls back to its enum name.
    /// </summary>
    public static string GetDirectionText(SyncDirection direction) => direction switch
    {
        SyncDirection.Import => "Icerik Al",
        SyncDirection.Export => "Disari Aktar",
        SyncDirection.Bidirectional => "Cift Yonlu",
        _ => direction.ToString()
    };

    #endregion
}
