/*
 * Lets the user edit a supplier business partner, create a new one, or start a new one copied from
 * an existing record. Each database operation opens its own short-lived context from the factory,
 * and the form always edits a detached `BusinessPartner` instance. On save, that instance is
 * either added as a new row or its fields are copied onto the tracked row, and then the view
 * navigates back. A taxpayer lookup through a client resolved from the service provider can fill
 * in the title, tax office and e-invoice settings. Unsaved-change detection compares the entity
 * against a snapshot taken at the end of each initialize method; an empty snapshot always reads as
 * clean.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Supplier;

/// <summary>
/// Satıcı Edit ViewModel'i
/// Bilgiler: Kod, Ad, Vergi No, Vergi Dairesi, Telefon, E-posta, Para Birimi, Kredi Limiti, E-Fatura
/// </summary>
public partial class SupplierEditViewModel : PageViewModel, INavigationGuard
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Resolved once in the constructor, which throws if it is not registered; it is used only to
    /// call GoBack after saving, cancelling or confirming a leave.
    /// </summary>
    private readonly MainViewModel _mainViewModel;

    public override string RequiredPermissionCode => "SUPP.SUPPLIERS.VIEW";

    /// <summary>
    /// Never tracked by any context: loads put a clone here, and Save either adds this instance as
    /// a new row or copies its fields onto a freshly found one.
    /// </summary>
    [ObservableProperty] private BusinessPartner _editingEntity = new();
    [ObservableProperty] private bool _isNewRecord;
    [ObservableProperty] private string? _successMessage;
    [ObservableProperty] private ObservableCollection<Currency> _currencies = new();
    [ObservableProperty] private string? _taxQueryMessage;
    [ObservableProperty] private bool _isQueryingTaxNumber;

    /// <summary>
    /// Holds ten field values keyed by name. Edits to fields outside those ten, such as
    /// PartnerCode, MersisNo, EInvoiceAlias or DefaultEInvoiceScenario, do not make
    /// HasUnsavedChanges true.
    /// </summary>
    private Dictionary<string, object?> _originalSnapshot = new();

    // ===== CONSTRUCTOR =====

    public SupplierEditViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Satıcı Düzenle", "Satıcı bilgilerini doldurunuz", "TruckDelivery")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _mainViewModel = serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel
            ?? throw new System.InvalidOperationException("MainViewModel bulunamadı.");
    }

    // ===== PROPERTIES =====

    public Array EInvoiceScenarios => Enum.GetValues(typeof(EInvoiceScenario));

    /// <summary>
    /// Recomputed from the snapshot comparison on every read rather than stored.
    /// </summary>
    public bool HasUnsavedWork => HasUnsavedChanges();

    // ===== INITIALIZE =====

    public async Task InitializeAsync(int id)
    {
        ClearError();
        SuccessMessage = null;

        // Must run before the new entity is built, because the default CurrencyId is chosen from
        // this list.
        await LoadCurrenciesAsync();

        if (id == 0)
        {
            IsNewRecord = true;
            EditingEntity = new BusinessPartner
            {
                PartnerCode = $"TED{DateTime.Now:yyyyMMddHHmmss}",
                PartnerType = BusinessPartnerType.Supplier,
                CompanyName = string.Empty,
                CurrencyId = Currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? Currencies.FirstOrDefault()?.Id ?? 0,
                IsActive = true
            };
            PageTitle = "Yeni Satıcı";
        }
        else
        {
            IsNewRecord = false;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // AsNoTracking because this context is disposed when the method returns; the row is
            // then cloned for editing.
            var entity = await context.BusinessPartners
                .AsNoTracking()
                .FirstOrDefaultAsync(b => b.Id == id);

            // Returns before CaptureSnapshot, so no new baseline is taken and EditingEntity keeps
            // its previous value.
            if (entity == null)
            {
                SetError("Satıcı bulunamadı!");
                return;
            }

            EditingEntity = CloneForEdit(entity);
            PageTitle = string.IsNullOrWhiteSpace(entity.PartnerCode)
                ? entity.CompanyName
                : $"{entity.PartnerCode} — {entity.CompanyName}";
        }

        // Taken after EditingEntity is assigned, so the baseline equals the loaded values and only
        // later edits count as changes.
        CaptureSnapshot();
    }

    /// <summary>
    /// Yeni satıcı olarak açar; mevcut kaydı kopya olarak hazırlar. Kopyalanan: unvan, vergi dairesi, para birimi,
    /// kredi limiti, e-fatura mükellefiyeti, telefon, e-posta. Boş: vergi no; cari kodu yeni oluşturulur.
    /// </summary>
    public async Task InitializeForDuplicateAsync(BusinessPartner source)
    {
        ClearError();
        SuccessMessage = null;

        // Loaded for the currency picker only; the copied record takes CurrencyId from the source
        // even if that currency is no longer active.
        await LoadCurrenciesAsync();

        IsNewRecord = true;
        // TaxNumber, IsVknDefault, MersisNo, TradeRegistryNo, IsEDespatchUser, scenario and alias
        // stay at their defaults. Because the snapshot follows, closing an untouched copy raises
        // no unsaved-changes prompt.
        EditingEntity = new BusinessPartner
        {
            PartnerCode = $"TED{DateTime.Now:yyyyMMddHHmmss}",
            PartnerType = BusinessPartnerType.Supplier,
            CompanyName = source.CompanyName + " (Kopya)",
            TaxOffice = source.TaxOffice,
            CurrencyId = source.CurrencyId,
            CreditLimit = source.CreditLimit,
            IsEInvoiceUser = source.IsEInvoiceUser,
            Phone = source.Phone,
            Email = source.Email,
            IsActive = true
        };
        PageTitle = "Yeni Satıcı (Kopya)";

        CaptureSnapshot();
    }

    /// <summary>
    /// Copies exactly the scalar fields that SaveAsync writes back. A field added to one list must
    /// be added to the other, or edits to it are either never shown or never stored.
    /// </summary>
    private static BusinessPartner CloneForEdit(BusinessPartner s)
    {
        return new BusinessPartner
        {
            Id = s.Id,
            PartnerCode = s.PartnerCode,
            CompanyName = s.CompanyName,
            TaxNumber = s.TaxNumber,
            IsVknDefault = s.IsVknDefault,
            TaxOffice = s.TaxOffice,
            MersisNo = s.MersisNo,
            TradeRegistryNo = s.TradeRegistryNo,
            PartnerType = s.PartnerType,
            Phone = s.Phone,
            Email = s.Email,
            CurrencyId = s.CurrencyId,
            CreditLimit = s.CreditLimit,
            IsEInvoiceUser = s.IsEInvoiceUser,
            IsEDespatchUser = s.IsEDespatchUser,
            DefaultEInvoiceScenario = s.DefaultEInvoiceScenario,
            EInvoiceAlias = s.EInvoiceAlias,
            IsActive = s.IsActive
        };
    }

    private async Task LoadCurrenciesAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Only active currencies, ordered by code. A new collection replaces the old one instead
        // of being refilled.
        var list = await context.Currencies
            .AsNoTracking()
            .Where(c => c.IsActive)
            .OrderBy(c => c.CurrencyCode)
            .ToListAsync();
        Currencies = new ObservableCollection<Currency>(list);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // These checks run before IsLoading is set. Returning inside the try still runs the
            // finally block, which resets IsLoading.
            if (string.IsNullOrWhiteSpace(EditingEntity.PartnerCode))
            {
                SetError("Satıcı kodu boş olamaz!");
                return;
            }

            if (string.IsNullOrWhiteSpace(EditingEntity.CompanyName))
            {
                SetError("Firma adı boş olamaz!");
                return;
            }

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Excludes the record's own Id, so saving an existing supplier with an unchanged code
            // does not count as a duplicate of itself.
            var existing = await context.BusinessPartners
                .AnyAsync(bp =>
                    bp.PartnerCode == EditingEntity.PartnerCode &&
                    bp.Id != EditingEntity.Id);

            if (existing)
            {
                SetError("Bu satıcı kodu zaten kullanılıyor!");
                return;
            }

            if (IsNewRecord)
            {
                // The detached EditingEntity instance itself is attached and inserted by this
                // context.
                context.BusinessPartners.Add(EditingEntity);
            }
            else
            {
                // FindAsync returns a tracked row. If the row no longer exists, the copy below is
                // skipped and this record contributes nothing to SaveChanges.
                var entity = await context.BusinessPartners
                    .FindAsync(EditingEntity.Id);

                if (entity != null)
                {
                    // Same field list as CloneForEdit.
                    entity.PartnerCode = EditingEntity.PartnerCode;
                    entity.CompanyName = EditingEntity.CompanyName;
                    entity.TaxNumber = EditingEntity.TaxNumber;
                    entity.TaxOffice = EditingEntity.TaxOffice;
                    entity.IsVknDefault = EditingEntity.IsVknDefault;
                    entity.MersisNo = EditingEntity.MersisNo;
                    entity.TradeRegistryNo = EditingEntity.TradeRegistryNo;
                    entity.PartnerType = EditingEntity.PartnerType;
                    entity.Phone = EditingEntity.Phone;
                    entity.Email = EditingEntity.Email;
                    entity.CurrencyId = EditingEntity.CurrencyId;
                    entity.CreditLimit = EditingEntity.CreditLimit;
                    entity.IsEInvoiceUser = EditingEntity.IsEInvoiceUser;
                    entity.IsEDespatchUser = EditingEntity.IsEDespatchUser;
                    entity.DefaultEInvoiceScenario = EditingEntity.DefaultEInvoiceScenario;
                    entity.EInvoiceAlias = EditingEntity.EInvoiceAlias;
                    entity.IsActive = EditingEntity.IsActive;
                }
            }

            // Runs against the same context before SaveChangesAsync, so whatever it changes is
            // committed in the same save as the supplier.
            await Customer.CustomerEditViewModel.VarsayilanVknTekliginiUygulaAsync(context, EditingEntity);
            await context.SaveChangesAsync();

            // Kaydet sonrası geri dön
            _originalSnapshot = new();
            // The snapshot was emptied just above, so HasUnsavedChanges reports false and any
            // leave check on the way back passes without a prompt.
            _mainViewModel.GoBack();
        }
        catch (Exception ex)
        {
            // Any failure, including from SaveChangesAsync, keeps the page open with its snapshot
            // intact, so the user's edits remain flagged as unsaved.
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        // Dirty check - kaydedilmemiş değişiklik varsa uyar
        if (HasUnsavedChanges())
        {
            // Answering No keeps the page and the snapshot unchanged.
            var result = System.Windows.MessageBox.Show(
                "Kaydedilmemiş değişiklikler var. Yine de çıkılsın mı?",
                "Kaydedilmemiş Değişiklik",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes)
                return;
        }

        // Cleared before GoBack so HasUnsavedChanges reports false from here on.
        _originalSnapshot = new();
        _mainViewModel.GoBack();
    }

    /// <summary>
    /// Vergi Numarasını Mükellef Sorgulama - Gartevia.QtoGetTaxpayerInfo
    /// Girilen vergi no Gartevia'ta sorgulanır, e-fatura mükellefiyeti kontrol edilir
    /// </summary>
    [RelayCommand]
    private async Task QueryTaxNumberAsync()
    {
        // Resolved on each query; when no client is registered, only a message is shown.
        var client = _serviceProvider.GetService(typeof(IGarteviaClient)) as IGarteviaClient;
        if (client is null)
        {
            TaxQueryMessage = "Gartevia servisi yapılandırılmamış!";
            return;
        }

        // The trimmed value is used for validation and the query only; the entity's TaxNumber
        // keeps any surrounding spaces.
        var taxNumber = EditingEntity?.TaxNumber?.Trim();
        if (string.IsNullOrWhiteSpace(taxNumber))
        {
            TaxQueryMessage = "Lütfen vergi numarası girin.";
            return;
        }

        // VKN/TCKN format kontrolü
        if (taxNumber.Length < 10 || taxNumber.Length > 11 || !taxNumber.All(char.IsDigit))
        {
            TaxQueryMessage = "Geçersiz vergi numarası formatı! (VKN 10, TCKN 11 hane)";
            return;
        }

        try
        {
            IsQueryingTaxNumber = true;
            TaxQueryMessage = null;
            ClearError();

            // Gartevia'a göre vergi no sorgu
            var result = await client.QueryTaxpayerAsync(taxNumber);

            // The e-invoice flags are always overwritten. CompanyName and TaxOffice change only
            // when the result supplies non-blank values. Because those fields are in the snapshot,
            // a lookup alone can make the form count as unsaved.
            if (result is not null && EditingEntity is not null)
            {
                EditingEntity.IsEInvoiceUser = result.IsEInvoiceUser;
                EditingEntity.IsEDespatchUser = result.IsEDespatchUser;

                if (!string.IsNullOrWhiteSpace(result.Title))
                    EditingEntity.CompanyName = result.Title;

                if (!string.IsNullOrWhiteSpace(result.TaxOffice))
                    EditingEntity.TaxOffice = result.TaxOffice;

                if (result.IsEInvoiceUser)
                {
                    // Default senaryo: Temel Fatura
                    EditingEntity.DefaultEInvoiceScenario = EInvoiceScenario.Temel;

                    // İlk PK etiketini ayarla
                    if (result.Aliases?.Any() == true)
                    {
                        // The first alias in the returned order is used. When the result lists no
                        // aliases, the existing EInvoiceAlias is left as it was.
                        EditingEntity.EInvoiceAlias = result.Aliases.First().Alias;
                    }

                    var despatchText = result.IsEDespatchUser ? " + E-İrsaliye" : string.Empty;
                    // Falls back to the entered tax number when the result has no title.
                    TaxQueryMessage = $"✓ E-Fatura{despatchText} mükellefi: {result.Title ?? taxNumber}";
                }
                else
                {
                    // E-Arşiv senaryosu
                    EditingEntity.DefaultEInvoiceScenario = EInvoiceScenario.EArsiv;
                    // Non-e-invoice users get the e-archive scenario and no alias, replacing
                    // whatever was set before.
                    EditingEntity.EInvoiceAlias = null;

                    TaxQueryMessage = $"ℹ E-Arşiv (e-Fatura mükellefi değil): {result.Title ?? taxNumber}";
                }

                // The properties were set in place on the same instance, so this notification
                // prompts bindings on EditingEntity to re-read them.
                OnPropertyChanged(nameof(EditingEntity));
            }
            else
            {
                // Also reached when EditingEntity is null; nothing on the entity changes.
                TaxQueryMessage = "Mükellef bilgisi bulunamadı veya sorgu boş döndü.";
            }
        }
        catch (Exception ex)
        {
            TaxQueryMessage = $"Sorgu hatası: {ex.Message}";
        }
        finally
        {
            IsQueryingTaxNumber = false;
        }
    }

    // ===== DİRTY CHECK =====

    private void CaptureSnapshot()
    {
        // Values are stored boxed, for example CurrencyId 3 as a boxed int, so HasUnsavedChanges
        // can compare them with object.Equals.
        _originalSnapshot = new Dictionary<string, object?>
        {
            ["CompanyName"] = EditingEntity.CompanyName,
            ["TaxOffice"] = EditingEntity.TaxOffice,
            ["TaxNumber"] = EditingEntity.TaxNumber,
            ["IsVknDefault"] = EditingEntity.IsVknDefault,
            ["Phone"] = EditingEntity.Phone,
            ["Email"] = EditingEntity.Email,
            ["CurrencyId"] = EditingEntity.CurrencyId,
            ["CreditLimit"] = EditingEntity.CreditLimit,
            ["IsEInvoiceUser"] = EditingEntity.IsEInvoiceUser,
            ["IsActive"] = EditingEntity.IsActive
        };
    }

    public bool HasUnsavedChanges()
    {
        // An empty snapshot exists before the first initialize, after a save, cancel or confirmed
        // leave, and after the first load fails. In each of these cases the form reports no
        // changes.
        if (_originalSnapshot.Count == 0) return false;
        // Compares by value through object.Equals. For example, a snapshot CreditLimit of 5000
        // equals a current 5000, but a field that was null and now holds an empty string counts as
        // changed.
        return
            !Equals(_originalSnapshot.GetValueOrDefault("CompanyName"), EditingEntity.CompanyName) ||
            !Equals(_originalSnapshot.GetValueOrDefault("TaxOffice"), EditingEntity.TaxOffice) ||
            !Equals(_originalSnapshot.GetValueOrDefault("TaxNumber"), EditingEntity.TaxNumber) ||
            !Equals(_originalSnapshot.GetValueOrDefault("IsVknDefault"), EditingEntity.IsVknDefault) ||
            !Equals(_originalSnapshot.GetValueOrDefault("Phone"), EditingEntity.Phone) ||
            !Equals(_originalSnapshot.GetValueOrDefault("Email"), EditingEntity.Email) ||
            !Equals(_originalSnapshot.GetValueOrDefault("CurrencyId"), EditingEntity.CurrencyId) ||
            !Equals(_originalSnapshot.GetValueOrDefault("CreditLimit"), EditingEntity.CreditLimit) ||
            !Equals(_originalSnapshot.GetValueOrDefault("IsEInvoiceUser"), EditingEntity.IsEInvoiceUser) ||
            !Equals(_originalSnapshot.GetValueOrDefault("IsActive"), EditingEntity.IsActive);
    }

    /// <summary>
    /// When the form is clean, the callback runs at once. On Yes, the snapshot is cleared first so
    /// later checks pass. On No, the callback is never called and the page stays open.
    /// </summary>
    public void RequestLeave(Action onConfirmLeave)
    {
        if (!HasUnsavedChanges())
        {
            onConfirmLeave();
            return;
        }

        var result = MessageBox.Show(
            "Kaydedilmemiş değişiklikler var. Yine de çıkılsın mı?",
            "Kaydedilmemiş Değişiklik",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Yes)
        {
            _originalSnapshot = new();
            onConfirmLeave();
        }
    }
}
