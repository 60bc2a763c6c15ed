/*
 * Manages marketing campaigns: it lists, filters, creates, edits, activates, completes and deletes
 * them, and shows summary statistics. Each database operation opens and disposes its own context
 * from the factory, so the Campaign objects held in the list are not tracked by any live context.
 * SelectedCampaign drives the edit, activate, complete and delete commands. NewCampaign and
 * EditCampaign fill the EditingCampaign buffer and set IsNewRecord, which SaveCampaignAsync uses
 * to choose between insert and update. Every command that writes data ends by calling
 * LoadDataAsync, which refreshes the list, the employee list and the statistics.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.CRM;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.CRM;

/// <summary>
/// Pazarlama kampanyalari ViewModel
/// </summary>
public partial class CampaignsViewModel : PageViewModel
{
    /// <summary>
    /// Each command calls CreateDbContextAsync on this factory and disposes the context at the end
    /// of that command, so no change tracking carries over from one operation to the next.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<Campaign> _campaigns = new();

    [ObservableProperty]
    private Campaign? _selectedCampaign;

    /// <summary>
    /// Form buffer kept as a separate instance from SelectedCampaign, so changes in the form do not
    /// touch the row shown in the list until they are saved.
    /// </summary>
    [ObservableProperty]
    private Campaign _editingCampaign = new();

    [ObservableProperty]
    private bool _isEditing;

    /// <summary>
    /// Set only by NewCampaign (true) and EditCampaign (false); SaveCampaignAsync reads it to
    /// choose between inserting and updating.
    /// </summary>
    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// Null means no status filter; LoadDataAsync adds a Where clause only when it has a value.
    /// </summary>
    [ObservableProperty]
    private CampaignStatus? _selectedStatus;

    [ObservableProperty]
    private CampaignType? _selectedType;

    // Istatistikler
    [ObservableProperty]
    private int _totalCampaigns;

    /// <summary>
    /// These counters are computed from the whole Campaigns table in LoadDataAsync, so search text
    /// and filters do not change them.
    /// </summary>
    [ObservableProperty]
    private int _activeCampaigns;

    [ObservableProperty]
    private int _completedCampaigns;

    [ObservableProperty]
    private decimal _totalBudget;

    /// <summary>
    /// Cleared and refilled on every LoadDataAsync with active employees sorted by first name.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CYRIVIA.Domain.Entities.HR.Employee> _employees = new();

    public override string RequiredPermissionCode => "CRM.CAMPAIGNS.VIEW";

    /// <summary>
    /// Raw enum member names in declaration order, not the Turkish labels that GetStatusText and
    /// GetTypeText return.
    /// </summary>
    public string[] Statuses => Enum.GetNames<CampaignStatus>();
    public string[] Types => Enum.GetNames<CampaignType>();

    public CampaignsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory) : base("Kampanyalar", "Pazarlama kampanyalari yonetimi", "Bullhorn")
    {
        _contextFactory = contextFactory;
    }

    /// <summary>
    /// Public refresh point: the search, clear-filter, save, status-change, delete and refresh
    /// commands all end by awaiting it.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            var query = context.Campaigns.AsQueryable();

            // The filters are combined with AND. The search matches if the code, the name or a
            // non-null description contains the text. For example, SearchText "YAZ" with status
            // Active returns only active campaigns that contain "YAZ" in one of those fields.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                query = query.Where(c =>
                    c.CampaignCode.Contains(SearchText) ||
                    c.CampaignName.Contains(SearchText) ||
                    (c.Description != null && c.Description.Contains(SearchText)));
            }

            if (SelectedStatus.HasValue)
                query = query.Where(c => c.Status == SelectedStatus.Value);

            if (SelectedType.HasValue)
                query = query.Where(c => c.Type == SelectedType.Value);

            // Newest start date first; the composed query runs here.
            var items = await query.OrderByDescending(c => c.StartDate).ToListAsync();
            
            var employeeList = await context.Employees.Where(e => e.IsActive).OrderBy(e => e.FirstName).ToListAsync();
            // Clears and refills the existing collections instead of assigning new ones, so views
            // bound to these instances see the changes through collection notifications.
            Employees.Clear();
            foreach (var e in employeeList) Employees.Add(e);
            Campaigns.Clear();
            foreach (var item in items)
                Campaigns.Add(item);

            // Istatistikler
            TotalCampaigns = await context.Campaigns.CountAsync();
            // Each statistic is its own query against the full table, independent of the filtered
            // list above.
            ActiveCampaigns = await context.Campaigns.CountAsync(c => c.Status == CampaignStatus.Active);
            CompletedCampaigns = await context.Campaigns.CountAsync(c => c.Status == CampaignStatus.Completed);
            // A null BudgetedCost counts as 0; budgets of 1000, null and 500 give a total of 1500.
            TotalBudget = await context.Campaigns.SumAsync(c => c.BudgetedCost ?? 0);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Kampanyalar yuklenirken hata olustu: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // The filter values are read from the properties when the query runs, so a search only
        // needs a reload.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // All three filters are reset before the single reload, so only one query is made.
        SearchText = string.Empty;
        SelectedStatus = null;
        SelectedType = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewCampaign()
    {
        // The code is "CMP" followed by the local time as 14 digits, down to the second. If two
        // records are created within the same second, they get the same code, and the existence
        // check in SaveCampaignAsync rejects the second one.
        var nextCode = $"CMP{DateTime.Now:yyyyMMddHHmmss}";
        EditingCampaign = new Campaign
        {
            CampaignCode = nextCode,
            Status = CampaignStatus.Draft,
            Type = CampaignType.Other,
            StartDate = DateTime.Today,
            IsActive = true
        };
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditCampaign()
    {
        // Without a selection, nothing happens and the form stays closed.
        if (SelectedCampaign == null) return;

        // A field-by-field copy, so edits stay in the buffer and cancelling leaves the listed
        // entity unchanged.
        EditingCampaign = new Campaign
        {
            Id = SelectedCampaign.Id,
            CampaignCode = SelectedCampaign.CampaignCode,
            CampaignName = SelectedCampaign.CampaignName,
            Description = SelectedCampaign.Description,
            Type = SelectedCampaign.Type,
            Status = SelectedCampaign.Status,
            StartDate = SelectedCampaign.StartDate,
            EndDate = SelectedCampaign.EndDate,
            BudgetedCost = SelectedCampaign.BudgetedCost,
            ActualCost = SelectedCampaign.ActualCost,
            ExpectedRevenue = SelectedCampaign.ExpectedRevenue,
            ActualRevenue = SelectedCampaign.ActualRevenue,
            TargetAudience = SelectedCampaign.TargetAudience,
            OwnerId = SelectedCampaign.OwnerId,
            Objective = SelectedCampaign.Objective,
            IsActive = SelectedCampaign.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveCampaignAsync()
    {
        try
        {
            // Validation runs before IsLoading is set or a context is opened; on failure the
            // command returns with the error and writes nothing.
            if (string.IsNullOrWhiteSpace(EditingCampaign.CampaignCode))
            {
                SetError("Kampanya kodu bos olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingCampaign.CampaignName))
            {
                SetError("Kampanya adi bos olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // The uniqueness check applies only to inserts. The update path never copies
            // CampaignCode, so an existing campaign's code cannot change through this form.
            if (IsNewRecord)
            {
                // Kod kontrolu
                var exists = await context.Campaigns.AnyAsync(c => c.CampaignCode == EditingCampaign.CampaignCode);
                if (exists)
                {
                    SetError("Bu kampanya kodu zaten kullniliyor!");
                    return;
                }

                // The buffer instance itself is added and inserted.
                context.Campaigns.Add(EditingCampaign);
                SuccessMessage = "Kampanya basariyla olusturuldu.";
            }
            else
            {
                // The row is reloaded by Id into this context and every editable field except
                // CampaignCode is copied onto it; if no row has that Id, nothing is changed.
                var campaign = await context.Campaigns.FindAsync(EditingCampaign.Id);
                if (campaign != null)
                {
                    campaign.CampaignName = EditingCampaign.CampaignName;
                    campaign.Description = EditingCampaign.Description;
                    campaign.Type = EditingCampaign.Type;
                    campaign.Status = EditingCampaign.Status;
                    campaign.StartDate = EditingCampaign.StartDate;
                    campaign.EndDate = EditingCampaign.EndDate;
                    campaign.BudgetedCost = EditingCampaign.BudgetedCost;
                    campaign.ActualCost = EditingCampaign.ActualCost;
                    campaign.ExpectedRevenue = EditingCampaign.ExpectedRevenue;
                    campaign.ActualRevenue = EditingCampaign.ActualRevenue;
                    campaign.TargetAudience = EditingCampaign.TargetAudience;
                    campaign.OwnerId = EditingCampaign.OwnerId;
                    campaign.Objective = EditingCampaign.Objective;
                    campaign.IsActive = EditingCampaign.IsActive;
                }
                SuccessMessage = "Kampanya basariyla guncellendi.";
            }

            // One commit for either path. IsEditing is cleared only after this succeeds, so after
            // an exception the form stays open and shows the error.
            await context.SaveChangesAsync();
            IsEditing = false;
            // The reload shows the saved state; LoadDataAsync does not reset SuccessMessage, so
            // the message set above remains.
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
        // Discards the buffer without touching the database; the list entity was never modified,
        // so nothing needs to be undone.
        IsEditing = false;
        EditingCampaign = new Campaign();
        ClearError();
    }

    [RelayCommand]
    private async Task ActivateCampaignAsync()
    {
        if (SelectedCampaign == null) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // SelectedCampaign is detached, so the entity is looked up again by Id and changed in
            // this context. The status is set to Active whatever it was before.
            var campaign = await context.Campaigns.FindAsync(SelectedCampaign.Id);
            if (campaign != null)
            {
                campaign.Status = CampaignStatus.Active;
                await context.SaveChangesAsync();
                SuccessMessage = "Kampanya aktif edildi.";
            }

            // The reload runs even when the row was not found, which drops a row removed elsewhere
            // from the list.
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
    private async Task CompleteCampaignAsync()
    {
        if (SelectedCampaign == null) return;

        var result = MessageBox.Show(
            $"'{SelectedCampaign.CampaignName}' kampanyasini tamamlanmis olarak isaretlemek istediginizden emin misiniz?",
            "Tamamlandi Onayi", MessageBoxButton.YesNo, MessageBoxImage.Question);

        // Any answer other than Yes aborts before a context is created.
        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var campaign = await context.Campaigns.FindAsync(SelectedCampaign.Id);
            if (campaign != null)
            {
                campaign.Status = CampaignStatus.Completed;
                // The end date is overwritten with the current UTC time, replacing any planned end
                // date.
                campaign.EndDate = DateTime.UtcNow;
                await context.SaveChangesAsync();
                SuccessMessage = "Kampanya tamamlandi olarak isaretlendi.";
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
    private async Task DeleteCampaignAsync()
    {
        if (SelectedCampaign == null) return;

        var result = MessageBox.Show(
            $"'{SelectedCampaign.CampaignName}' kampanyasini silmek istediginizden emin misiniz?",
            "Silme Onayi", MessageBoxButton.YesNo, MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Remove needs a tracked entity, so the row is first loaded by Id in this context.
            var campaign = await context.Campaigns.FindAsync(SelectedCampaign.Id);
            if (campaign != null)
            {
                context.Campaigns.Remove(campaign);
                await context.SaveChangesAsync();
                SuccessMessage = "Kampanya basariyla silindi.";
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError("Silme sirasinda hata: " + ex.Message);
        }
        finally
        {
            // IsLoading is reset here as well, but the LoadDataAsync called above has already set
            // it to false.
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        await LoadDataAsync();
    }

    /// <summary>
    /// Durum metnini dondurur
    /// </summary>
    public static string GetStatusText(CampaignStatus status)
    {
        // Values without a case fall back to the enum member name.
        return status switch
        {
            CampaignStatus.Draft => "Taslak",
            CampaignStatus.Planned => "Planli",
            CampaignStatus.Active => "Aktif",
            CampaignStatus.Completed => "Tamamlandi",
            CampaignStatus.Cancelled => "Iptal",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Tur metnini dondurur
    /// </summary>
    public static string GetTypeText(CampaignType type)
    {
        // Values without a case fall back to the enum member name.
        return type switch
        {
            CampaignType.Email => "E-posta",
            CampaignType.Social => "Sosyal Medya",
            CampaignType.Event => "Etkinlik",
            CampaignType.Webinar => "Webinar",
            CampaignType.Advertisement => "Reklam",
            CampaignType.DirectMail => "Direkt Posta",
            CampaignType.Telemarketing => "Telefon Pazarlama",
            CampaignType.Other => "Diger",
            _ => type.ToString()
        };
    }
}
