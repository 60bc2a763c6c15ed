/*
 * Backs a page that lists external system records from the database, filters them by text and
 * status, and lets the user create, edit, delete and connection-test them. Each command opens its
 * own short-lived context from the injected factory. Every successful save or delete ends by
 * calling LoadDataAsync, which rebuilds Systems and the summary counters. Editing works on a
 * detached copy in EditingSystem, while IsEditing and IsNewRecord tell the save step whether to
 * insert or update. Messages go to SuccessMessage or through the inherited SetError, and IsLoading
 * brackets the longer operations.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>
/// External Systems management page ViewModel
/// </summary>
public partial class ExternalSystemsViewModel : PageViewModel
{
    /// <summary>
    /// Each operation creates and disposes its own context, so no tracked entities carry over from
    /// one command to the next.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    
    public override string RequiredPermissionCode => "INT.SYSTEMS.VIEW";

    [ObservableProperty]
    private ObservableCollection<ExternalSystem> _systems = new();

    [ObservableProperty]
    private ExternalSystem? _selectedSystem;

    /// <summary>
    /// Working copy bound to the edit form; it is a separate instance from the list items, so
    /// unsaved changes do not show in Systems.
    /// </summary>
    [ObservableProperty]
    private ExternalSystem _editingSystem = new();

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private bool _isNewRecord;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string? _successMessage;

    [ObservableProperty]
    private IntegrationStatus? _selectedStatus;

    [ObservableProperty]
    private int _totalSystems;

    [ObservableProperty]
    private int _activeSystems;

    [ObservableProperty]
    private int _errorSystems;

    [ObservableProperty]
    private int _totalEndpoints;

    /// <summary>
    /// Names come out in the enum's declaration order as raw names, not as the display texts from
    /// GetStatusText.
    /// </summary>
    public string[] Statuses => Enum.GetNames(typeof(IntegrationStatus));
    public string[] AuthTypes => Enum.GetNames(typeof(AuthenticationType));

    public ExternalSystemsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Dış Sistemler", "Harici sistem entegrasyonları", "Connection")
    {
        _contextFactory = contextFactory;
    }

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        var query = context.ExternalSystems.AsQueryable();

        // Matching is case-insensitive because both sides are lowered, and a whitespace-only
        // search counts as no filter. For example, "erp" matches a SystemCode of "ERP01". BaseUrl
        // is checked for null first because it may be empty.
        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            var searchLower = SearchText.ToLowerInvariant();
            query = query.Where(s =>
                s.SystemName.ToLower().Contains(searchLower) ||
                s.SystemCode.ToLower().Contains(searchLower) ||
                (s.BaseUrl != null && s.BaseUrl.ToLower().Contains(searchLower)));
        }

        if (SelectedStatus.HasValue)
        {
            query = query.Where(s => s.Status == SelectedStatus.Value);
        }

        var systems = await query.OrderBy(s => s.SystemName).ToListAsync();
        // A new collection is assigned instead of refilling the old one, so the property setter
        // raises the change notification for bound lists.
        Systems = new ObservableCollection<ExternalSystem>(systems);

        // Calculate stats
        TotalSystems = systems.Count;
        // The counters come from the filtered list. With the status filter set to Error,
        // ActiveSystems is 0 and ErrorSystems equals TotalSystems.
        ActiveSystems = systems.Count(s => s.Status == IntegrationStatus.Active);
        // Unlike these counters, TotalEndpoints below counts every endpoint row, ignoring both the
        // search text and the status filter.
        ErrorSystems = systems.Count(s => s.Status == IntegrationStatus.Error);

        // Get endpoint count
        TotalEndpoints = await context.IntegrationEndpoints.CountAsync();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Both filters are reset before reloading, so the reload returns the full list.
        SearchText = string.Empty;
        SelectedStatus = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private void NewSystem()
    {
        // The 14-digit timestamp runs from year to second, giving a 17-character code. Two new
        // records started within the same second get the same code, and the duplicate check then
        // refuses the second save.
        var sysCode = $"SYS{DateTime.Now:yyyyMMddHHmmss}";

        // Defaults for a new record: 30 second timeout, 3 retries, no authentication, active.
        EditingSystem = new ExternalSystem
        {
            SystemCode = sysCode,
            Status = IntegrationStatus.Active,
            AuthType = AuthenticationType.None,
            TimeoutSeconds = 30,
            RetryCount = 3,
            IsActive = true
        };
        IsNewRecord = true;
        IsEditing = true;
    }

    [RelayCommand]
    private void EditSystem()
    {
        if (SelectedSystem == null) return;

        // Fields are copied into a fresh object so form changes stay out of the selected list item
        // until saved. CancelEdit just throws this copy away.
        EditingSystem = new ExternalSystem
        {
            Id = SelectedSystem.Id,
            SystemCode = SelectedSystem.SystemCode,
            SystemName = SelectedSystem.SystemName,
            Description = SelectedSystem.Description,
            BaseUrl = SelectedSystem.BaseUrl,
            AuthType = SelectedSystem.AuthType,
            AuthConfig = SelectedSystem.AuthConfig,
            Status = SelectedSystem.Status,
            TimeoutSeconds = SelectedSystem.TimeoutSeconds,
            RetryCount = SelectedSystem.RetryCount,
            ContactPerson = SelectedSystem.ContactPerson,
            ContactEmail = SelectedSystem.ContactEmail,
            IsActive = SelectedSystem.IsActive
        };
        IsNewRecord = false;
        IsEditing = true;
    }

    [RelayCommand]
    private async Task SaveSystemAsync()
    {
        try
        {
            // Validation runs before IsLoading is set, so these early returns never touch the
            // loading flag.
            if (string.IsNullOrWhiteSpace(EditingSystem.SystemCode))
            {
                SetError("Sistem kodu bos olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingSystem.SystemName))
            {
                SetError("Sistem adi bos olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            if (IsNewRecord)
            {
                // Uniqueness of the code is checked only on insert. The update branch never copies
                // SystemCode, so an existing system keeps its stored code even if the form changed
                // it.
                if (await context.ExternalSystems.AnyAsync(s => s.SystemCode == EditingSystem.SystemCode))
                {
                    SetError("Bu sistem kodu zaten kullniliyor!");
                    // This return still passes through finally, which clears IsLoading.
                    return;
                }

                // The form object itself is added to the context. IsEditing is cleared and the
                // list reloaded only after SaveChangesAsync succeeds, so a failed save leaves the
                // form open with the error shown.
                context.ExternalSystems.Add(EditingSystem);
                SuccessMessage = "Sistem basariyla olusturuldu.";
            }
            else
            {
                // The entity is found by key and updated field by field on the tracked instance,
                // so SaveChangesAsync writes the changed columns.
                var existing = await context.ExternalSystems.FindAsync(EditingSystem.Id);
                if (existing != null)
                {
                    existing.SystemName = EditingSystem.SystemName;
                    existing.Description = EditingSystem.Description;
                    existing.BaseUrl = EditingSystem.BaseUrl;
                    existing.AuthType = EditingSystem.AuthType;
                    existing.AuthConfig = EditingSystem.AuthConfig;
                    existing.Status = EditingSystem.Status;
                    existing.TimeoutSeconds = EditingSystem.TimeoutSeconds;
                    existing.RetryCount = EditingSystem.RetryCount;
                    existing.ContactPerson = EditingSystem.ContactPerson;
                    existing.ContactEmail = EditingSystem.ContactEmail;
                    existing.IsActive = EditingSystem.IsActive;
                }
                SuccessMessage = "Sistem basariyla guncellendi.";
            }

            await context.SaveChangesAsync();
            IsEditing = false;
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
        EditingSystem = new ExternalSystem();
        ClearError();
    }

    [RelayCommand]
    private async Task TestConnectionAsync()
    {
        if (SelectedSystem == null) return;

        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            // Sistemin adresine, tanımlı zaman aşımı içinde istek atılır; gelen yanıt bildirilir.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(SelectedSystem.TimeoutSeconds ?? 30) };
            // A null TimeoutSeconds falls back to 30 seconds. A timeout or unreachable host
            // surfaces as an exception and is reported by the catch block.
            using var response = await http.GetAsync(SelectedSystem.BaseUrl);
            // Only a 2xx status counts as success. Either way the message shows the numeric code
            // and reason phrase, such as 404 Not Found.
            if (response.IsSuccessStatusCode)
                SuccessMessage = $"Baglanti testi basarili: {(int)response.StatusCode} {response.ReasonPhrase}";
            else
                SetError($"Baglanti testi basarisiz: {(int)response.StatusCode} {response.ReasonPhrase}");
        }
        catch (Exception ex)
        {
            SetError($"Baglanti testi basarisiz: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteSystemAsync()
    {
        if (SelectedSystem == null) return;

        // The confirmation dialog waits for an answer, and any answer other than Yes leaves the
        // record untouched.
        var result = System.Windows.MessageBox.Show(
            $"'{SelectedSystem.SystemName}' sistemini silmek istediginizden emin misiniz?",
            "Silme Onayi",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        if (result != System.Windows.MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var system = await context.ExternalSystems.FindAsync(SelectedSystem.Id);
            // If the row is already gone, nothing is deleted and no message is set, but the list
            // is still reloaded to drop the stale entry.
            if (system != null)
            {
                context.ExternalSystems.Remove(system);
                await context.SaveChangesAsync();
                SuccessMessage = "Sistem basariyla silindi.";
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

    /// <summary>
    /// Maps known statuses to Turkish display text; a value without a case falls back to its enum
    /// name.
    /// </summary>
    public static string GetStatusText(IntegrationStatus status)
    {
        return status switch
        {
            IntegrationStatus.Active => "Aktif",
            IntegrationStatus.Inactive => "Pasif",
            IntegrationStatus.Error => "Hata",
            IntegrationStatus.Maintenance => "Bakim",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Gives readable labels for authentication types; any unmapped value falls back to its enum
    /// name.
    /// </summary>
    public static string GetAuthTypeText(AuthenticationType authType)
    {
        return authType switch
        {
            AuthenticationType.None => "Yok",
            AuthenticationType.ApiKey => "API Key",
            AuthenticationType.BasicAuth => "Basic Auth",
            AuthenticationType.BearerToken => "Bearer Token",
            AuthenticationType.OAuth2 => "OAuth 2.0",
            _ => authType.ToString()
        };
    }
}
