/*
 * Backs the system permissions screen. It loads Permission rows through a short-lived DbContext
 * from the factory, narrows them by module, risk level and search text, and regroups the loaded
 * Items by module for display. On startup the module list loads before the data. Each later data
 * load recomputes the risk counts and the grouped view from the same Items, so all three stay in
 * step. When a record is opened for editing, a cloned snapshot is kept so unsaved changes can be
 * detected and listed field by field. A command seeds a fixed catalogue of 69 default permissions,
 * inserting only codes that are not stored yet.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>
/// Sistem Yetkileri ViewModel
/// Enterprise seviye - Rol bazlı yetki tanımları
/// </summary>
public partial class PermissionsViewModel : CrudViewModel<Permission>
{
    #region Properties

    /// <summary>
    /// Options for the module filter, filled by LoadModuleNamesAsync from the distinct module names
    /// of active permissions only, so a module whose permissions are all inactive does not appear
    /// here.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _moduleNames = new();

    /// <summary>
    /// Fixed choices for the risk filter; these are the same exact strings that UpdateStatistics
    /// counts and that the default catalogue uses.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _riskLevels = new() { "LOW", "MEDIUM", "HIGH", "CRITICAL" };

    /// <summary>
    /// Null or empty means no module filter in GetBaseQuery. Any change fires
    /// OnSelectedModuleFilterChanged, which starts a new search.
    /// </summary>
    [ObservableProperty]
    private string? _selectedModuleFilter;

    /// <summary>
    /// Null or empty means no risk filter. A change starts a search in the same way as the module
    /// filter.
    /// </summary>
    [ObservableProperty]
    private string? _selectedRiskFilter;

    /// <summary>
    /// Items regrouped by module. The collection is replaced as a whole on each load rather than
    /// edited in place.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<PermissionGroup> _permissionGroups = new();

    // İstatistikler
    [ObservableProperty]
    private int _criticalCount;

    /// <summary>
    /// Counts only rows whose RiskLevel is exactly "HIGH"; CRITICAL rows are counted separately,
    /// not here.
    /// </summary>
    [ObservableProperty]
    private int _highRiskCount;

    /// <summary>
    /// Number of distinct module names among the loaded Items, not among all stored permissions.
    /// </summary>
    [ObservableProperty]
    private int _distinctModuleCount;

    #endregion

    /// <summary>
    /// The factory is kept by the base class as _contextFactory. Each load or save here opens and
    /// disposes its own context from it.
    /// </summary>
    public PermissionsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base(contextFactory, "Yetkiler", "Sistem yetki tanimlari", "ShieldAccount")
    {
        // Started without awaiting, so the constructor returns before any data is loaded and the
        // collections start out empty.
        _ = InitializeAsync();
    }

    public override async Task InitializeAsync()
    {
        // Module names come first so the filter list is filled before the permission rows arrive.
        // This method never sets a module filter itself.
        await LoadModuleNamesAsync();
        await LoadDataAsync();
        // LoadDataAsync has already grouped Items; this call builds the grouping again from the
        // same Items.
        GroupPermissionsByModule();
    }

    #region Data Loading

    /// <summary>
    /// Modül listesini yükle
    /// </summary>
    private async Task LoadModuleNamesAsync()
    {
        try
        {
            // A new context is used for each call and disposed when the try block ends, so no
            // tracked entities carry over between loads.
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Modül isimlerini doğrudan değiştir, "Tümü" ekleme
            var modules = await context.Permissions
                .Where(p => p.IsActive)
                .Select(p => p.ModuleName)
                .Distinct()
                .OrderBy(m => m)
                .ToListAsync();

            // Replacing the whole collection raises a property change for ModuleNames, so bound
            // controls pick up the new list.
            ModuleNames = new ObservableCollection<string>(modules);
        }
        catch (Exception ex)
        {
            // A failure leaves the previous ModuleNames unchanged and only reports the message;
            // the caller still goes on to load data.
            SetError($"Modul listesi yuklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Yetkileri modüle göre grupla
    /// </summary>
    private void GroupPermissionsByModule()
    {
        // Grouping runs in memory over Items, so it reflects whatever the last load brought in,
        // filters included. Groups are sorted by module name and each group's permissions by code,
        // so for example SYS.ROLES.VIEW comes before SYS.USERS.VIEW.
        var groups = Items
            .GroupBy(p => p.ModuleName)
            .OrderBy(g => g.Key)
            .Select(g => new PermissionGroup
            {
                ModuleName = g.Key,
                Permissions = new ObservableCollection<Permission>(g.OrderBy(p => p.PermissionCode))
            })
            .ToList();

        // Replacing the collection, rather than clearing it, sends a single change notification
        // for the whole regrouped view.
        PermissionGroups = new ObservableCollection<PermissionGroup>(groups);
    }

    protected override IQueryable<Permission> GetBaseQuery(CyriviaDbContext context)
    {
        // Filters are added one after another, so when both are set a row must match both the
        // module and the risk level.
        var query = context.Permissions.AsQueryable();

        // An empty string is treated like null here, so clearing a combo box to "" removes the
        // filter.
        if (!string.IsNullOrEmpty(SelectedModuleFilter))
        {
            // SelectedModuleFilter is read inside the expression, so the query uses its value at
            // the time the query runs.
            query = query.Where(p => p.ModuleName == SelectedModuleFilter);
        }

        if (!string.IsNullOrEmpty(SelectedRiskFilter))
        {
            query = query.Where(p => p.RiskLevel == SelectedRiskFilter);
        }

        return query;
    }

    /// <summary>
    /// A row matches when the search text appears anywhere in its code or in its name, for example
    /// "USERS" matches SYS.USERS.VIEW and SYS.USERS.DELETE.
    /// </summary>
    protected override IQueryable<Permission> ApplySearchFilter(IQueryable<Permission> query, string searchText)
        => query.Where(p => p.PermissionCode.Contains(searchText) || p.PermissionName.Contains(searchText));

    protected override System.Linq.Expressions.Expression<Func<Permission, object>> GetDefaultOrderExpression()
    {
        // Default order is by module name only. Order within a module comes from
        // GroupPermissionsByModule, which sorts by code.
        return p => p.ModuleName;
    }

    protected override async Task LoadDataAsync()
    {
        // The base load fills Items first, because both steps below read Items.
        await base.LoadDataAsync();
        // Statistics come before grouping, but both read the same Items and do not depend on each
        // other.
        UpdateStatistics();
        GroupPermissionsByModule();
    }

    private void UpdateStatistics()
    {
        // Comparison is exact and case-sensitive, so a stored "critical" would not be counted. For
        // example, Items with risks CRITICAL, HIGH, HIGH, LOW give CriticalCount 1 and
        // HighRiskCount 2.
        CriticalCount = Items.Count(p => p.RiskLevel == "CRITICAL");
        HighRiskCount = Items.Count(p => p.RiskLevel == "HIGH");
        // A null module name counts as one more distinct value, the same as any other name.
        DistinctModuleCount = Items.Select(p => p.ModuleName).Distinct().Count();
    }

    #endregion

    #region CRUD Operations

    /// <summary>
    /// Yetki değişiklik takibi - orijinal değerleri sakla
    /// </summary>
    private Permission? _originalSnapshot;

    /// <summary>
    /// The snapshot is taken from the fresh entity built by CreateNewEntity, so for a new record
    /// HasUnsavedChanges compares the form against those defaults.
    /// </summary>
    protected override void NewRecord()
    {
        base.NewRecord();
        // CloneEntity builds a separate object, so later edits to EditingItem do not change the
        // snapshot.
        _originalSnapshot = CloneEntity(EditingItem);
    }

    protected override void EditRecord()
    {
        // With nothing selected, the method returns before the base runs, and any snapshot from an
        // earlier edit is kept.
        if (SelectedItem == null) return;
        base.EditRecord();
        _originalSnapshot = CloneEntity(EditingItem);
    }

    /// <summary>
    /// Kaydedilmemiş değişiklik var mı kontrol et
    /// </summary>
    public bool HasUnsavedChanges()
    {
        if (_originalSnapshot == null) return false;
        return (EditingItem.PermissionCode ?? "") != (_originalSnapshot.PermissionCode ?? "") ||
               (EditingItem.PermissionName ?? "") != (_originalSnapshot.PermissionName ?? "") ||
               (EditingItem.ModuleName ?? "") != (_originalSnapshot.ModuleName ?? "") ||
               (EditingItem.ResourceType ?? "") != (_originalSnapshot.ResourceType ?? "") ||
               (EditingItem.Description ?? "") != (_originalSnapshot.Description ?? "") ||
               (EditingItem.RiskLevel ?? "") != (_originalSnapshot.RiskLevel ?? "") ||
               EditingItem.IsActive != _originalSnapshot.IsActive;
    }

    /// <summary>
    /// Değişiklik detayları
    /// </summary>
    public List<ChangeDetail> GetChangeDetails()
    {
        var changes = new List<ChangeDetail>();
        if (_originalSnapshot == null) return changes;

        CompareAndAdd(changes, "Yetki Kodu", _originalSnapshot.PermissionCode, EditingItem.PermissionCode);
        CompareAndAdd(changes, "Yetki Adi", _originalSnapshot.PermissionName, EditingItem.PermissionName);
        CompareAndAdd(changes, "Modul", _originalSnapshot.ModuleName, EditingItem.ModuleName);
        CompareAndAdd(changes, "Kaynak Tipi", _originalSnapshot.ResourceType, EditingItem.ResourceType);
        CompareAndAdd(changes, "Aciklama", _originalSnapshot.Description, EditingItem.Description);
        CompareAndAdd(changes, "Risk Seviyesi", _originalSnapshot.RiskLevel, EditingItem.RiskLevel);
        // IsActive is shown as "Aktif" or "Pasif" rather than true or false. For example,
        // deactivating a record adds ("Durum", "Aktif", "Pasif").
        if (EditingItem.IsActive != _originalSnapshot.IsActive)
            changes.Add(new ChangeDetail("Durum", _originalSnapshot.IsActive ? "Aktif" : "Pasif", EditingItem.IsActive ? "Aktif" : "Pasif"));

        return changes;
    }

    /// <summary>
    /// Adds an entry only when the texts differ after null is folded to "". An empty old value is
    /// shown as "(bos)" while an empty new value stays "". For example, a Description going from
    /// null to "x" gives ("Aciklama", "(bos)", "x").
    /// </summary>
    private static void CompareAndAdd(List<ChangeDetail> changes, string field, string? oldVal, string? newVal)
    {
        var oldText = oldVal ?? "";
        var newText = newVal ?? "";
        if (oldText != newText)
            changes.Add(new ChangeDetail(field, string.IsNullOrEmpty(oldText) ? "(bos)" : oldText, newText));
    }

    #endregion

    #region Commands

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        // Setting each filter to null fires its change handler, which starts a search of its own
        // before the explicit reload below.
        SelectedModuleFilter = null;
        SelectedRiskFilter = null;
        SearchText = string.Empty;
        // Paging goes back to page 1 so the reload does not ask for a page beyond the unfiltered
        // result.
        CurrentPage = 1;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task GenerateDefaultPermissionsAsync()
    {
        // The user must confirm first; any answer other than Yes leaves the database untouched.
        var result = MessageBox.Show(
            "Varsayilan yetkiler olusturulacak. Mevcut ayni kodlu yetkiler guncellenmeyecektir.\n\nDevam etmek istiyor musunuz?",
            "Varsayilan Yetkiler",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var defaultPermissions = GetDefaultPermissions();

            // Mevcut yetkileri kontrol et
            var existingCodes = await context.Permissions.Select(p => p.PermissionCode).ToListAsync();
            // Only codes that are missing get inserted, and existing rows are not updated. For
            // example, if 60 of the 69 default codes already exist, 9 rows are added.
            var newPermissions = defaultPermissions.Where(p => !existingCodes.Contains(p.PermissionCode)).ToList();

            if (newPermissions.Any())
            {
                context.Permissions.AddRange(newPermissions);

                // The Denetle entry is added on the same context before SaveChangesAsync, and it
                // carries the count of new permissions.
                context.Denetle(
                    "Sistem",
                    "Create",
                    "Permission",
                    null,
                    $"Varsayılan yetkiler oluşturuldu: {newPermissions.Count} yeni yetki tanımı",
                    onem: "CRITICAL"
                );

                // One SaveChangesAsync call writes the new rows. If it throws, the catch reports
                // the error and the lists below are not reloaded.
                await context.SaveChangesAsync();

                MessageBox.Show($"{newPermissions.Count} adet yeni yetki olusturuldu.",
                    "Basarili", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Tum varsayilan yetkiler zaten mevcut.",
                    "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Module names are reloaded too, since the seeded rows can add modules that were not
            // in the filter list before.
            await LoadModuleNamesAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Varsayilan yetkiler olusturulurken hata: {ex.Message}");
        }
        finally
        {
            // IsLoading is reset in finally, so the busy state ends on success, on failure and
            // when nothing was added.
            IsLoading = false;
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Builds the fixed default catalogue: 69 active permissions across nine modules, each with a
    /// unique code written as module prefix, resource and action. A new list is built on each call,
    /// so the entities passed to AddRange are always fresh, untracked objects.
    /// </summary>
    private static List<Permission> GetDefaultPermissions()
    {
        return new List<Permission>
        {
            // Sistem Yönetimi
            new() { PermissionCode = "SYS.USERS.VIEW", PermissionName = "Kullanicilari Goruntule", ModuleName = "Sistem Yonetimi", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "SYS.USERS.CREATE", PermissionName = "Kullanici Olustur", ModuleName = "Sistem Yonetimi", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "SYS.USERS.EDIT", PermissionName = "Kullanici Duzenle", ModuleName = "Sistem Yonetimi", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "SYS.USERS.DELETE", PermissionName = "Kullanici Sil", ModuleName = "Sistem Yonetimi", RiskLevel = "CRITICAL", IsActive = true },
            new() { PermissionCode = "SYS.ROLES.VIEW", PermissionName = "Rolleri Goruntule", ModuleName = "Sistem Yonetimi", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "SYS.ROLES.MANAGE", PermissionName = "Rolleri Yonet", ModuleName = "Sistem Yonetimi", RiskLevel = "CRITICAL", IsActive = true },
            new() { PermissionCode = "SYS.PERMISSIONS.VIEW", PermissionName = "Yetkileri Goruntule", ModuleName = "Sistem Yonetimi", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "SYS.PERMISSIONS.MANAGE", PermissionName = "Yetkileri Yonet", ModuleName = "Sistem Yonetimi", RiskLevel = "CRITICAL", IsActive = true },
            new() { PermissionCode = "SYS.SETTINGS.VIEW", PermissionName = "Ayarlari Goruntule", ModuleName = "Sistem Yonetimi", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "SYS.SETTINGS.EDIT", PermissionName = "Ayarlari Duzenle", ModuleName = "Sistem Yonetimi", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "SYS.COMPANIES.VIEW", PermissionName = "Firmalari Goruntule", ModuleName = "Sistem Yonetimi", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "SYS.COMPANIES.MANAGE", PermissionName = "Firmalari Yonet", ModuleName = "Sistem Yonetimi", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "SYS.AUDIT.VIEW", PermissionName = "Denetim Loglarini Goruntule", ModuleName = "Sistem Yonetimi", RiskLevel = "MEDIUM", IsActive = true },

            // Ana Veri
            new() { PermissionCode = "MDM.PRODUCTS.VIEW", PermissionName = "Ürünleri Görüntüle", ModuleName = "Ana Veri", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "MDM.PRODUCTS.CREATE", PermissionName = "Ürün Oluştur", ModuleName = "Ana Veri", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "MDM.PRODUCTS.EDIT", PermissionName = "Ürün Düzenle", ModuleName = "Ana Veri", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "MDM.PRODUCTS.DELETE", PermissionName = "Ürün Sil", ModuleName = "Ana Veri", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "MDM.CATEGORIES.MANAGE", PermissionName = "Kategorileri Yonet", ModuleName = "Ana Veri", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "MDM.UNITS.MANAGE", PermissionName = "Birimleri Yonet", ModuleName = "Ana Veri", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "MDM.BRANDS.MANAGE", PermissionName = "Markalari Yonet", ModuleName = "Ana Veri", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "MDM.PARTNERS.VIEW", PermissionName = "Is Ortaklarini Goruntule", ModuleName = "Ana Veri", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "MDM.PARTNERS.MANAGE", PermissionName = "Is Ortaklarini Yonet", ModuleName = "Ana Veri", RiskLevel = "MEDIUM", IsActive = true },

            // Satış
            new() { PermissionCode = "SALES.ORDERS.VIEW", PermissionName = "Satis Siparislerini Goruntule", ModuleName = "Satis", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "SALES.ORDERS.CREATE", PermissionName = "Satis Siparisi Olustur", ModuleName = "Satis", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "SALES.ORDERS.APPROVE", PermissionName = "Satis Siparisi Onayla", ModuleName = "Satis", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "SALES.INVOICES.VIEW", PermissionName = "Satis Faturalarini Goruntule", ModuleName = "Satis", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "SALES.INVOICES.CREATE", PermissionName = "Satis Faturasi Olustur", ModuleName = "Satis", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "SALES.PRICES.VIEW", PermissionName = "Fiyatlari Goruntule", ModuleName = "Satis", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "SALES.PRICES.EDIT", PermissionName = "Fiyatlari Duzenle", ModuleName = "Satis", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "SALES.DISCOUNTS.APPLY", PermissionName = "Indirim Uygula", ModuleName = "Satis", RiskLevel = "HIGH", IsActive = true },

            // Satın Alma
            new() { PermissionCode = "PURCH.REQUISITIONS.VIEW", PermissionName = "Satin Alma Taleplerini Goruntule", ModuleName = "Satin Alma", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "PURCH.ORDERS.VIEW", PermissionName = "Satin Alma Siparislerini Goruntule", ModuleName = "Satin Alma", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "PURCH.ORDERS.CREATE", PermissionName = "Satin Alma Siparisi Olustur", ModuleName = "Satin Alma", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "PURCH.ORDERS.APPROVE", PermissionName = "Satin Alma Siparisi Onayla", ModuleName = "Satin Alma", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "PURCH.RECEIPTS.VIEW", PermissionName = "Mal Kabullerini Goruntule", ModuleName = "Satin Alma", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "PURCH.RECEIPTS.CREATE", PermissionName = "Mal Kabul Olustur", ModuleName = "Satin Alma", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "PURCH.INVOICES.VIEW", PermissionName = "Alis Faturalarini Goruntule", ModuleName = "Satin Alma", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "PURCH.INVOICES.CREATE", PermissionName = "Alis Faturasi Olustur", ModuleName = "Satin Alma", RiskLevel = "MEDIUM", IsActive = true },

            // Depo
            new() { PermissionCode = "WH.INVENTORY.VIEW", PermissionName = "Stok Goruntule", ModuleName = "Depo", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "WH.TRANSACTIONS.VIEW", PermissionName = "Stok Hareketlerini Goruntule", ModuleName = "Depo", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "WH.TRANSACTIONS.CREATE", PermissionName = "Stok Hareketi Olustur", ModuleName = "Depo", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "WH.TRANSFER.CREATE", PermissionName = "Transfer Olustur", ModuleName = "Depo", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "WH.COUNT.VIEW", PermissionName = "Sayim Goruntule", ModuleName = "Depo", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "WH.COUNT.CREATE", PermissionName = "Sayim Olustur", ModuleName = "Depo", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "WH.COUNT.APPROVE", PermissionName = "Sayim Onayla", ModuleName = "Depo", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "WH.ADJUSTMENT.CREATE", PermissionName = "Stok Duzeltme Olustur", ModuleName = "Depo", RiskLevel = "HIGH", IsActive = true },

            // Üretim
            new() { PermissionCode = "PROD.ORDERS.VIEW", PermissionName = "Uretim Emirlerini Goruntule", ModuleName = "Uretim", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "PROD.ORDERS.CREATE", PermissionName = "Uretim Emri Olustur", ModuleName = "Uretim", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "PROD.ORDERS.START", PermissionName = "Uretim Baslat", ModuleName = "Uretim", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "PROD.ORDERS.COMPLETE", PermissionName = "Uretim Tamamla", ModuleName = "Uretim", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "PROD.BOM.VIEW", PermissionName = "Receteleri Goruntule", ModuleName = "Uretim", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "PROD.BOM.MANAGE", PermissionName = "Receteleri Yonet", ModuleName = "Uretim", RiskLevel = "MEDIUM", IsActive = true },

            // Kalite
            new() { PermissionCode = "QC.INSPECTION.VIEW", PermissionName = "Muayeneleri Goruntule", ModuleName = "Kalite", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "QC.INSPECTION.CREATE", PermissionName = "Muayene Olustur", ModuleName = "Kalite", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "QC.INSPECTION.APPROVE", PermissionName = "Muayene Onayla", ModuleName = "Kalite", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "QC.NC.VIEW", PermissionName = "Uygunsuzluklari Goruntule", ModuleName = "Kalite", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "QC.NC.MANAGE", PermissionName = "Uygunsuzluklari Yonet", ModuleName = "Kalite", RiskLevel = "MEDIUM", IsActive = true },

            // Finans
            new() { PermissionCode = "FIN.BANK.VIEW", PermissionName = "Banka Hesaplarini Goruntule", ModuleName = "Finans", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "FIN.BANK.MANAGE", PermissionName = "Banka Hesaplarini Yonet", ModuleName = "Finans", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "FIN.PAYMENTS.VIEW", PermissionName = "Odemeleri Goruntule", ModuleName = "Finans", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "FIN.PAYMENTS.CREATE", PermissionName = "Odeme Olustur", ModuleName = "Finans", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "FIN.PAYMENTS.APPROVE", PermissionName = "Odeme Onayla", ModuleName = "Finans", RiskLevel = "CRITICAL", IsActive = true },
            new() { PermissionCode = "FIN.CHECKS.VIEW", PermissionName = "Cek/Senet Goruntule", ModuleName = "Finans", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "FIN.CHECKS.MANAGE", PermissionName = "Cek/Senet Yonet", ModuleName = "Finans", RiskLevel = "HIGH", IsActive = true },

            // Raporlar
            new() { PermissionCode = "RPT.SALES.VIEW", PermissionName = "Satis Raporlarini Goruntule", ModuleName = "Raporlar", RiskLevel = "MEDIUM", IsActive = true },
            new() { PermissionCode = "RPT.INVENTORY.VIEW", PermissionName = "Stok Raporlarini Goruntule", ModuleName = "Raporlar", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "RPT.PRODUCTION.VIEW", PermissionName = "Uretim Raporlarini Goruntule", ModuleName = "Raporlar", RiskLevel = "LOW", IsActive = true },
            new() { PermissionCode = "RPT.FINANCE.VIEW", PermissionName = "Finans Raporlarini Goruntule", ModuleName = "Raporlar", RiskLevel = "HIGH", IsActive = true },
            new() { PermissionCode = "RPT.EXPORT", PermissionName = "Rapor Aktar", ModuleName = "Raporlar", RiskLevel = "MEDIUM", IsActive = true }
        };
    }

    #endregion

    /// <summary>
    /// The code required to open this screen, which is also one of the seeded defaults.
    /// </summary>
    public override string RequiredPermissionCode => "SYS.PERMISSIONS.VIEW";
    public override bool SupportsDuplicate => true;

    #region Factory Methods & Validation

    /// <summary>
    /// A new record starts active and LOW risk. Its module is the current module filter or, when
    /// none is chosen, "Sistem", which is a different string from the seeded "Sistem Yonetimi" and
    /// so forms its own group.
    /// </summary>
    protected override Permission CreateNewEntity()
    {
        return new Permission
        {
            IsActive = true,
            RiskLevel = "LOW",
            ModuleName = SelectedModuleFilter ?? "Sistem"
        };
    }

    /// <summary>
    /// Copies Id and the seven fields that HasUnsavedChanges and GetChangeDetails compare. It is
    /// used for the edit snapshots and, through the base class, wherever a copy is needed.
    /// </summary>
    protected override Permission CloneEntity(Permission source)
    {
        return new Permission
        {
            Id = source.Id,
            PermissionCode = source.PermissionCode,
            PermissionName = source.PermissionName,
            ModuleName = source.ModuleName,
            ResourceType = source.ResourceType,
            Description = source.Description,
            RiskLevel = source.RiskLevel,
            IsActive = source.IsActive
        };
    }

    /// <summary>
    /// Stops at the first failing rule and reports one message through SetError. Whitespace-only
    /// text counts as empty. RiskLevel, ResourceType and Description are not checked.
    /// </summary>
    protected override bool ValidateEntity(Permission entity)
    {
        if (string.IsNullOrWhiteSpace(entity.PermissionCode))
        {
            SetError("Yetki kodu bos olamaz.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(entity.PermissionName))
        {
            SetError("Yetki adi bos olamaz.");
            return false;
        }
        if (string.IsNullOrWhiteSpace(entity.ModuleName))
        {
            SetError("Modul adi bos olamaz.");
            return false;
        }
        return true;
    }

    #endregion

    /// <summary>
    /// Runs whenever SelectedModuleFilter changes and starts a search without awaiting it, so a
    /// burst of quick changes can start overlapping searches.
    /// </summary>
    partial void OnSelectedModuleFilterChanged(string? value)
    {
        _ = SearchAsync();
    }

    /// <summary>
    /// Same as the module filter: any change to the risk filter, including a reset to null, starts
    /// a new search.
    /// </summary>
    partial void OnSelectedRiskFilterChanged(string? value)
    {
        _ = SearchAsync();
    }
}
