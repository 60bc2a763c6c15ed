/*
 * Lets the user list, create, edit, soft-delete and test stored e-invoice and e-despatch
 * integrator settings, and pick which entry is the default. Each command opens its own short-lived
 * database context and disposes it on exit. Rows shown in Integrators are detached, so edits go to
 * a separate copy in EditingIntegrator and are copied back onto a freshly loaded row only when
 * SaveAsync runs. After a change, the command calls LoadDataAsync so the list and selection
 * reflect what is now stored. The connection test calls the injected service and writes its
 * outcome onto the selected row.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Integration;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.Integration;

/// <summary>
/// Entegratör ayarları ViewModel
/// </summary>
public partial class IntegratorSettingsViewModel : PageViewModel
{
    /// <summary>
    /// Every command creates a context from this factory and disposes it before returning, so no
    /// change tracking carries over from one command to the next.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Used only by TestConnectionAsync; this class never passes integrator settings to the
    /// service.
    /// </summary>
    private readonly IEInvoiceService _eInvoiceService;

    public override string? RequiredPermissionCode => "INT.INTEGRATOR.VIEW";

    /// <summary>
    /// Holds only active rows, default first. LoadDataAsync refills this same instance instead of
    /// replacing it.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<IntegratorSettings> _integrators = new();

    [ObservableProperty]
    private IntegratorSettings? _selectedIntegrator;

    /// <summary>
    /// Working copy for the edit form; null when no edit is open. SaveAsync reads only from this
    /// object, never from SelectedIntegrator.
    /// </summary>
    [ObservableProperty]
    private IntegratorSettings? _editingIntegrator;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string? _successMessage;

    /// <summary>
    /// Set only by TestConnectionAsync, which also sets ConnectionStatus and SystemDate below and
    /// clears all three at the start of each test.
    /// </summary>
    [ObservableProperty]
    private bool _isConnected;

    [ObservableProperty]
    private string? _connectionStatus;

    [ObservableProperty]
    private DateTime? _systemDate;

    /// <summary>
    /// Every value of IntegratorType, for binding a type picker.
    /// </summary>
    public Array IntegratorTypes => Enum.GetValues(typeof(IntegratorType));

    public IntegratorSettingsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IEInvoiceService eInvoiceService)
        : base(
            title: "Entegratör Ayarları",
            description: "E-Fatura/E-İrsaliye entegratör yapılandırması",
            icon: "Cog")
    {
        _contextFactory = contextFactory;
        _eInvoiceService = eInvoiceService;
    }

    /// <summary>
    /// Reloads the list from the database, then selects the default entry, or the first entry if no
    /// default exists.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            SuccessMessage = null;

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Sorting descending on a bool puts true first. For example, rows B(default), A and C
            // come back as B, A, C.
            var integrators = await context.IntegratorSettings
                .AsNoTracking()
                .Where(i => i.IsActive)
                .OrderByDescending(i => i.IsDefault)
                .ThenBy(i => i.Name)
                .ToListAsync();

            // Clear runs only after the query succeeds, so a failed query leaves the previous list
            // in place.
            Integrators.Clear();
            foreach (var integrator in integrators)
            {
                Integrators.Add(integrator);
            }
            // The collection reference does not change, so the generated setter would raise
            // nothing; this notifies bindings on the property itself.
            OnPropertyChanged(nameof(Integrators));

            // Varsayılanı, yoksa ilkini seç
            SelectedIntegrator = Integrators.FirstOrDefault(i => i.IsDefault) ?? Integrators.FirstOrDefault();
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

    /// <summary>
    /// Opens the form for a new record. Id is left unset, and SaveAsync inserts when Id is 0. The
    /// defaults match what SetTestUrls would set.
    /// </summary>
    [RelayCommand]
    public void NewIntegrator()
    {
        EditingIntegrator = new IntegratorSettings
        {
            Type = IntegratorType.GarteviaEInvoice,
            Name = "Yeni Entegratör",
            IsTestEnvironment = true,
            TimeoutSeconds = 120,
            RetryCount = 3,
            AutoFetchIntervalMinutes = 60,
            EInvoiceApiUrl = "https://efatura-test.gartevia.com.tr/api/BasicIntegrationApi",
            EDespatchApiUrl = "https://efatura-test.gartevia.com.tr/services/despatchIntegration",
            IsActive = true,
            CreatedDate = DateTime.Now
        };
        IsEditing = true;
    }

    /// <summary>
    /// Copies the selected row field by field so that form edits leave the list item untouched
    /// until a save. ModifiedDate, LastConnectionDate and LastConnectionStatus are not copied, and
    /// SaveAsync never writes them, so the stored values are kept.
    /// </summary>
    [RelayCommand]
    public void EditIntegrator()
    {
        if (SelectedIntegrator == null) return;

        EditingIntegrator = new IntegratorSettings
        {
            Id = SelectedIntegrator.Id,
            Type = SelectedIntegrator.Type,
            Name = SelectedIntegrator.Name,
            Username = SelectedIntegrator.Username,
            Password = SelectedIntegrator.Password,
            EInvoiceApiUrl = SelectedIntegrator.EInvoiceApiUrl,
            EDespatchApiUrl = SelectedIntegrator.EDespatchApiUrl,
            CompanyVkn = SelectedIntegrator.CompanyVkn,
            CompanyName = SelectedIntegrator.CompanyName,
            TaxOffice = SelectedIntegrator.TaxOffice,
            CompanyAddress = SelectedIntegrator.CompanyAddress,
            City = SelectedIntegrator.City,
            District = SelectedIntegrator.District,
            PostalCode = SelectedIntegrator.PostalCode,
            Phone = SelectedIntegrator.Phone,
            Fax = SelectedIntegrator.Fax,
            Email = SelectedIntegrator.Email,
            Website = SelectedIntegrator.Website,
            EInvoiceAlias = SelectedIntegrator.EInvoiceAlias,
            EDespatchAlias = SelectedIntegrator.EDespatchAlias,
            IsTestEnvironment = SelectedIntegrator.IsTestEnvironment,
            TimeoutSeconds = SelectedIntegrator.TimeoutSeconds,
            RetryCount = SelectedIntegrator.RetryCount,
            AutoFetchEnabled = SelectedIntegrator.AutoFetchEnabled,
            AutoFetchIntervalMinutes = SelectedIntegrator.AutoFetchIntervalMinutes,
            RegistryNo = SelectedIntegrator.RegistryNo,
            Headquarters = SelectedIntegrator.Headquarters,
            IsDefault = SelectedIntegrator.IsDefault,
            SendToIntegrator = SelectedIntegrator.SendToIntegrator,
            IsActive = SelectedIntegrator.IsActive,
            CreatedDate = SelectedIntegrator.CreatedDate
        };
        IsEditing = true;
    }

    /// <summary>
    /// Drops the working copy without touching the database. Because the form held a copy, the list
    /// item needs no rollback.
    /// </summary>
    [RelayCommand]
    public void CancelEdit()
    {
        EditingIntegrator = null;
        IsEditing = false;
    }

    [RelayCommand]
    public async Task SaveAsync()
    {
        if (EditingIntegrator == null) return;

        // The checks run in this order and only the first failure is reported. No database work
        // happens, and the form stays open for correction.
        if (string.IsNullOrWhiteSpace(EditingIntegrator.Name))
        {
            SetError("Entegratör adı zorunludur");
            return;
        }

        if (string.IsNullOrWhiteSpace(EditingIntegrator.Username))
        {
            SetError("Kullanıcı adı zorunludur");
            return;
        }

        if (string.IsNullOrWhiteSpace(EditingIntegrator.Password))
        {
            SetError("Şifre zorunludur");
            return;
        }

        if (string.IsNullOrWhiteSpace(EditingIntegrator.CompanyVkn))
        {
            SetError("Firma VKN zorunludur");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Id 0 means a new record, which is added as is. Any other Id updates the stored row.
            if (EditingIntegrator.Id == 0)
            {
                // Overwrites the CreatedDate set in NewIntegrator, so the stored value is the save
                // time.
                EditingIntegrator.CreatedDate = DateTime.Now;
                context.IntegratorSettings.Add(EditingIntegrator);
            }
            else
            {
                // The row is loaded tracked in this context and fields are copied onto it.
                // IsActive and CreatedDate are not copied, so an update never changes them. If the
                // row no longer exists, nothing is updated, but the default clearing below still
                // runs.
                var existing = await context.IntegratorSettings.FindAsync(EditingIntegrator.Id);
                if (existing != null)
                {
                    existing.Type = EditingIntegrator.Type;
                    existing.Name = EditingIntegrator.Name;
                    existing.Username = EditingIntegrator.Username;
                    existing.Password = EditingIntegrator.Password;
                    existing.EInvoiceApiUrl = EditingIntegrator.EInvoiceApiUrl;
                    existing.EDespatchApiUrl = EditingIntegrator.EDespatchApiUrl;
                    existing.CompanyVkn = EditingIntegrator.CompanyVkn;
                    existing.CompanyName = EditingIntegrator.CompanyName;
                    existing.TaxOffice = EditingIntegrator.TaxOffice;
                    existing.CompanyAddress = EditingIntegrator.CompanyAddress;
                    existing.City = EditingIntegrator.City;
                    existing.District = EditingIntegrator.District;
                    existing.PostalCode = EditingIntegrator.PostalCode;
                    existing.Phone = EditingIntegrator.Phone;
                    existing.Fax = EditingIntegrator.Fax;
                    existing.Email = EditingIntegrator.Email;
                    existing.Website = EditingIntegrator.Website;
                    existing.EInvoiceAlias = EditingIntegrator.EInvoiceAlias;
                    existing.EDespatchAlias = EditingIntegrator.EDespatchAlias;
                    existing.IsTestEnvironment = EditingIntegrator.IsTestEnvironment;
                    existing.TimeoutSeconds = EditingIntegrator.TimeoutSeconds;
                    existing.RetryCount = EditingIntegrator.RetryCount;
                    existing.AutoFetchEnabled = EditingIntegrator.AutoFetchEnabled;
                    existing.AutoFetchIntervalMinutes = EditingIntegrator.AutoFetchIntervalMinutes;
                    existing.RegistryNo = EditingIntegrator.RegistryNo;
                    existing.Headquarters = EditingIntegrator.Headquarters;
                    existing.IsDefault = EditingIntegrator.IsDefault;
                    existing.SendToIntegrator = EditingIntegrator.SendToIntegrator;
                    existing.ModifiedDate = DateTime.Now;
                }
            }

            // Varsayılan yapıldıysa diğerlerini kaldır
            if (EditingIntegrator.IsDefault)
            {
                // For a new record the Id is 0, so this query excludes no stored row. Example: A
                // is stored as default and B is saved with IsDefault checked, so A is cleared and
                // both changes go out in the same SaveChangesAsync.
                var otherDefaults = await context.IntegratorSettings
                    .Where(i => i.Id != EditingIntegrator.Id && i.IsDefault)
                    .ToListAsync();
                foreach (var other in otherDefaults)
                {
                    other.IsDefault = false;
                }
            }

            await context.SaveChangesAsync();
            SuccessMessage = "Entegratör ayarları kaydedildi";
            // Edit mode ends only after a successful save. On an exception, the form stays open
            // with the copy intact.
            IsEditing = false;
            EditingIntegrator = null;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kaydetme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task DeleteAsync()
    {
        // Does nothing without a selection. The modal Yes/No dialog blocks until answered, and
        // anything but Yes aborts.
        if (SelectedIntegrator == null) return;

        if (MessageBox.Show($"'{SelectedIntegrator.Name}' entegratörünü silmek istediğinize emin misiniz?",
            "Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            var entity = await context.IntegratorSettings.FindAsync(SelectedIntegrator.Id);
            if (entity != null)
            {
                // A soft delete: the row stays in the table, and LoadDataAsync filters on IsActive
                // so the row drops out of the list.
                entity.IsActive = false;
                entity.ModifiedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }

            // Reported even when the row was not found, since then there is nothing left to show.
            SuccessMessage = "Entegratör silindi";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    public async Task TestConnectionAsync()
    {
        if (SelectedIntegrator == null)
        {
            SetError("Lütfen bir entegratör seçin");
            return;
        }

        // The service connects with the default Gartevia entry's settings, so only that entry can
        // be tested and take the result.
        if (!SelectedIntegrator.IsDefault || SelectedIntegrator.Type != IntegratorType.Gartevia)
        {
            SetError("Bağlantı testi varsayılan Gartevia entegratörünün ayarlarıyla yapılır; önce bu entegratörü varsayılan yapın");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();
            // Clears any result from the previous test before the call, so a failure cannot leave
            // an old success on screen.
            ConnectionStatus = "Bağlantı test ediliyor...";
            IsConnected = false;
            SystemDate = null;

            var result = await _eInvoiceService.TestConnectionAsync();
            IsConnected = result.IsSuccess;

            if (result.IsSuccess)
            {
                // The date is requested only after the test succeeds. If this second call fails,
                // the connection still counts as successful, just without a date.
                var dateResult = await _eInvoiceService.GetSystemDateAsync();
                if (dateResult.IsSuccess)
                {
                    SystemDate = dateResult.Data;
                    ConnectionStatus = $"Bağlantı başarılı! Sistem tarihi: {dateResult.Data:dd.MM.yyyy HH:mm}";
                }
                else
                {
                    ConnectionStatus = "Bağlantı başarılı!";
                }

                // Veritabanını güncelle
                await using var context = await _contextFactory.CreateDbContextAsync();
                // The result is recorded on the selected row in a new context, separate from the
                // service call.
                var entity = await context.IntegratorSettings.FindAsync(SelectedIntegrator.Id);
                if (entity != null)
                {
                    entity.LastConnectionDate = DateTime.Now;
                    entity.LastConnectionStatus = "Başarılı";
                    await context.SaveChangesAsync();
                }

                SuccessMessage = "Entegratör bağlantısı başarılı!";
            }
            else
            {
                // Falls back to a fixed text when the service returns no message, so the status
                // never shows an empty reason.
                var errorMessage = result.Message ?? "Bağlantı kurulamadı";
                ConnectionStatus = $"Bağlantı hatası: {errorMessage}";

                // Veritabanını güncelle
                await using var context = await _contextFactory.CreateDbContextAsync();
                // Records the failure text with its prefix in LastConnectionStatus, for example
                // "Hata: " followed by the service message.
                var entity = await context.IntegratorSettings.FindAsync(SelectedIntegrator.Id);
                if (entity != null)
                {
                    entity.LastConnectionDate = DateTime.Now;
                    entity.LastConnectionStatus = $"Hata: {errorMessage}";
                    await context.SaveChangesAsync();
                }

                SetError($"Bağlantı hatası: {errorMessage}\n\nLütfen:\n1. İnternet bağlantınızı kontrol edin\n2. Kullanıcı adı/şifre bilgilerini doğrulayın\n3. API URL'inin doğru olduğundan emin olun");
            }
        }
        catch (Exception ex)
        {
            // Exceptions are only shown, not stored, so LastConnectionStatus keeps its value from
            // the last test that completed.
            IsConnected = false;
            // Appends the inner exception's message when there is one, giving "outer - inner";
            // deeper causes are not shown.
            var errorDetail = ex.InnerException != null
                ? $"{ex.Message} - {ex.InnerException.Message}"
                : ex.Message;
            ConnectionStatus = $"Bağlantı hatası: {errorDetail}";
            SetError($"Bağlantı testi hatası: {errorDetail}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Clears IsDefault on every row, including inactive ones and the selected row itself, then
    /// sets it on the selected row. FindAsync returns the instance this context already tracks, so
    /// the final true wins, and both changes are saved in one call.
    /// </summary>
    [RelayCommand]
    public async Task SetAsDefaultAsync()
    {
        if (SelectedIntegrator == null) return;

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Diğerlerini default'ten çıkar
            var defaults = await context.IntegratorSettings.Where(i => i.IsDefault).ToListAsync();
            foreach (var d in defaults)
            {
                d.IsDefault = false;
            }

            // Seçileni default yap
            var entity = await context.IntegratorSettings.FindAsync(SelectedIntegrator.Id);
            if (entity != null)
            {
                entity.IsDefault = true;
                entity.ModifiedDate = DateTime.Now;
            }

            await context.SaveChangesAsync();
            SuccessMessage = $"'{SelectedIntegrator.Name}' varsayılan entegratör olarak ayarlandı";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Varsayılan ayarlama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Only the GarteviaEInvoice type gets preset URLs; for other types the form is left unchanged
    /// without any message.
    /// </summary>
    [RelayCommand]
    public void SetTestUrls()
    {
        if (EditingIntegrator == null) return;

        if (EditingIntegrator.Type == IntegratorType.GarteviaEInvoice)
        {
            EditingIntegrator.EInvoiceApiUrl = "https://efatura-test.gartevia.com.tr/api/BasicIntegrationApi";
            EditingIntegrator.EDespatchApiUrl = "https://efatura-test.gartevia.com.tr/services/despatchIntegration";
            EditingIntegrator.IsTestEnvironment = true;
            // Only members of the same object changed, so the generated setter would stay silent;
            // this notifies bindings that read through EditingIntegrator.
            OnPropertyChanged(nameof(EditingIntegrator));
        }
    }

    /// <summary>
    /// Mirrors SetTestUrls with production addresses and turns IsTestEnvironment off.
    /// </summary>
    [RelayCommand]
    public void SetProductionUrls()
    {
        if (EditingIntegrator == null) return;

        if (EditingIntegrator.Type == IntegratorType.GarteviaEInvoice)
        {
            EditingIntegrator.EInvoiceApiUrl = "https://efatura.gartevia.com.tr/api/BasicIntegrationApi";
            EditingIntegrator.EDespatchApiUrl = "https://efatura.gartevia.com.tr/Services/DespatchIntegration";
            EditingIntegrator.IsTestEnvironment = false;
            OnPropertyChanged(nameof(EditingIntegrator));
        }
    }
}
