/*
 * View model for a product add/edit page. It keeps the product card's editable fields, lookup
 * lists and selections as observable properties. Packaging definitions are edited as in-memory
 * rows: unsaved rows get non-positive temporary ids, and saved rows removed from the list have
 * their ids queued for deletion. Changes to alternative-group members are held in pending link and
 * unlink sets, and duplicate mode has its own banner state. Commands open the shared product
 * picker dialog, and barcodes come from a package barcode service resolved from the service
 * provider at the moment one is requested.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Helpers;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Urun Ekleme/Duzenleme - Sayfa ViewModel
/// </summary>
public partial class EditProductViewModel : PageViewModel
{
    /// <summary>
    /// Context factory handed to each product picker dialog view model that the commands create.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Used only to look up IPackageBarcodeService when a barcode is requested; if no service is
    /// registered the lookup yields null and an error message is shown.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Detail sayfasından mı açıldı? True olsa: Kaydet/Vazgeç detail'a geri döner.
    /// </summary>
    private bool _returnToDetail;
    /// <summary>
    /// Product id stored by SetReturnToDetail together with the _returnToDetail flag.
    /// </summary>
    private int _returnProductId;

    /// <summary>
    /// Only stores the two dependencies; every lookup list and selection starts empty or default.
    /// </summary>
    public EditProductViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Ürün Düzenle", "Ürün kartı bilgilerini doldurunuz", "PackageVariant")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
    }

    // Identity
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanManageChildren))]
    private bool _isNewRecord;

    [ObservableProperty] private int _editingProductId;

    [ObservableProperty] private string? _productCode;
    [ObservableProperty] private string? _productName;
    [ObservableProperty] private string? _productType;
    [ObservableProperty] private string? _productClass;
    [ObservableProperty] private string? _gtin;
    [ObservableProperty] private string? _gtipCode;
    [ObservableProperty] private string? _legacyCode;
    [ObservableProperty] private bool _isActive;

    // ÜRÜN SINIFI lookup — kullanici listeden secer.
    [ObservableProperty]
    private ObservableCollection<string> _productClasses = new();

    /// <summary>
    /// Ürün görsel URL — file:// katalog yolu. Boş olabilir.
    /// </summary>
    [ObservableProperty]
    private string? _imageUrl;

    /// <summary>
    /// ImageUrl dolu VE dosya diskte varsa true. XAML Image.Visibility bind.
    /// </summary>
    [ObservableProperty]
    private bool _hasValidImage;

    // Hierarchy
    [ObservableProperty] private ObservableCollection<ProductCategory> _categories = new();
    [ObservableProperty] private ProductCategory? _selectedCategory;
    [ObservableProperty] private ObservableCollection<Brand> _brands = new();
    [ObservableProperty] private Brand? _selectedBrand;
    [ObservableProperty] private ObservableCollection<Unit> _units = new();
    [ObservableProperty] private Unit? _selectedUnit;
    private List<ProductCategory> _parentCategories = new();

    // Finance
    [ObservableProperty] private ObservableCollection<Currency> _currencies = new();
    [ObservableProperty] private Currency? _selectedCurrency;
    [ObservableProperty] private decimal? _listPrice;
    [ObservableProperty] private decimal? _standardCost;
    // Salt-okunur: bu urunun satildigi fiyat listeleri/fiyati (PriceListItem).
    [ObservableProperty] private ObservableCollection<PriceListItem> _productPriceListItems = new();

    // ═══════ KDV + Muhasebe dropdown data ═══════
    [ObservableProperty] private ObservableCollection<Tax> _taxes = new();
    [ObservableProperty] private ObservableCollection<AccountingGroup> _accountingGroups = new();
    [ObservableProperty] private Tax? _selectedTax;
    [ObservableProperty] private AccountingGroup? _selectedAccountingGroup;

    // ═══════ 🆕 Paketleme & Depolama (Tam Tanım) ═══════
    [ObservableProperty] private decimal? _netWeight;
    [ObservableProperty] private decimal? _grossWeight;
    [ObservableProperty] private int? _shelfLifeDays;
    [ObservableProperty] private string? _shelfLifeDescription;
    [ObservableProperty] private int? _packQuantity;
    [ObservableProperty] private int? _innerPackQuantity;
    [ObservableProperty] private int? _casesPerPallet;
    [ObservableProperty] private string? _caseGTIN;

    // ═══════ 🆕 Kalite & Depolama (QC kısayolu + Sıcaklık) ═══════
    /// <summary>
    /// Bu ürün giriş (satın alma) denetimine tabi mi. Kullanıcı için üç seçenek:
    /// "ÜRÜN AYARINA GÖRE" / "DENETİM YAPILSIN" / "DENETİM YAPILMAYACAK". RequiresIncomingQC
    /// alanına (null/true/false) direkt eşlenir.
    /// </summary>
    [ObservableProperty] private string? _incomingQcSelection;

    [ObservableProperty] private bool _requiresLotTracking;
    [ObservableProperty] private bool _requiresExpiryDate;
    [ObservableProperty] private bool _requiresTemperatureControl;
    [ObservableProperty] private decimal? _minTemperature;
    [ObservableProperty] private decimal? _maxTemperature;

    // ═══════ 🆕 Alerjen & Sertifika (Tam Tanım) ═══════
    [ObservableProperty] private bool _containsGluten;
    [ObservableProperty] private bool _isHalalCertified;
    [ObservableProperty] private bool _isOrganicCertified;
    [ObservableProperty] private bool _isDiscountExempt;
    [ObservableProperty] private string? _certificationNumber;
    [ObservableProperty] private string? _halalCertificateNumber;
    [ObservableProperty] private string? _productionLicenseNumber;

    // ═══════ 🆕 Notlar (Tam Tanım) ═══════
    [ObservableProperty] private string? _targetMarkets;
    [ObservableProperty] private string? _salesChannels;

    // ═══════ 🆕 Ambalaj Tanımları (MULTI-PACKAGING) ═══════
    // Bir ÜRÜNÜN "kutulama" tanımı TEK DEĞİLDİR (12'likte 10'lu+2'li karışık kutu, kolide 20-24
    // kutu gibi ayrışmalar).
    /// <summary>Ambalaj tipi birimleri (PackageType grubu).</summary>
    [ObservableProperty] private ObservableCollection<Unit> _packageTypeUnits = new();

    /// <summary>Bu ürünün ambalaj tanımları (her satır bir ambalaj seçeneği — "aynı ürün, aynı koli, aynı palet").</summary>
    [ObservableProperty] private ObservableCollection<PackageDefinitionRow> _packageDefinitions = new();
    /// <summary>
    /// Row that every package command falls back to when it is invoked without a row parameter.
    /// </summary>
    [ObservableProperty] private PackageDefinitionRow? _selectedPackageDefinition;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = new();

    /// <summary>Kayıtlı olup listeden çıkarılan ambalaj tanımlarının kimlikleri.</summary>
    private readonly List<int> _deletedPackageDefinitionIds = new();
    /// <summary>
    /// Source of temporary ids for unsaved rows. It is read and then decremented, so the first new
    /// row gets 0, the next -1, then -2, and none of them can clash with a positive database id.
    /// </summary>
    private int _tempPackageRowId;

    /// <summary>
    /// Sets both return fields together, so the return flag always has a product id beside it.
    /// </summary>
    public void SetReturnToDetail(int productId)
    {
        _returnToDetail = true;
        _returnProductId = productId;
    }

    /// <summary>
    /// Maps the three-way selection to bool?: option index 1 gives true, index 2 gives false, and
    /// anything else (index 0, null or unknown text) gives null. The setter maps back, so null
    /// selects index 0. For example, choosing the second option reads as true.
    /// </summary>
    public bool? RequiresIncomingQC
    {
        get => IncomingQcSelection == IncomingQcOptions[1] ? true
             : IncomingQcSelection == IncomingQcOptions[2] ? false
             : null;
        set => IncomingQcSelection = value switch
        {
            true => IncomingQcOptions[1],
            false => IncomingQcOptions[2],
            null => IncomingQcOptions[0],
        };
    }

    [RelayCommand]
    private void AddPackageDefinition()
    {
        // The new row takes the unit coded "KOL" if there is one, otherwise the first package type
        // unit, or null when that list is empty. Both quantities start at 1 and the row starts
        // active.
        var row = new PackageDefinitionRow(this)
        {
            TempId = _tempPackageRowId--,
            PackageTypeUnit = PackageTypeUnits.FirstOrDefault(u => u.UnitCode == "KOL") ?? PackageTypeUnits.FirstOrDefault(),
            ContentQuantity = 1m,
            MaterialQuantity = 1m,
            IsActive = true,
        };
        // Ayni ambalaj tipinde aktif tanim yoksa yeni satir varsayilan olur.
        row.SetDefaultSilent(!PackageDefinitions.Any(r => r.PackageTypeUnit?.Id == row.PackageTypeUnit?.Id && r.IsActive));
        PackageDefinitions.Add(row);
        SelectedPackageDefinition = row;
        // Every row's parent choices are rebuilt so that the existing rows can pick the new row as
        // a parent.
        RefreshPackageParentOptions();
    }

    [RelayCommand]
    private void RemovePackageDefinition(PackageDefinitionRow? row)
    {
        // The argument comes from a row-level binding; without one, the selected row is used.
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        // Removal is refused while another row points to this one as its ParentRow, because that
        // row would otherwise keep a link to a definition that is gone.
        if (PackageDefinitions.Any(r => ReferenceEquals(r.ParentRow, row)))
        {
            SetError("Bu tanım başka bir tanımın üst ambalajı — önce o bağı kaldırın.");
            return;
        }
        // Only saved rows (Id > 0) are queued for deletion; temporary rows with ids of 0 or below
        // are just dropped from the list.
        if (row.Id > 0)
            _deletedPackageDefinitionIds.Add(row.Id);

        PackageDefinitions.Remove(row);
        RefreshPackageParentOptions();
    }

    [RelayCommand]
    private async Task PickPackageMaterialAsync(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        try
        {
            var dialogVm = new ProductPickerDialogViewModel(_contextFactory, null);
            await dialogVm.InitializeAsync(null, false);
            var dialog = new Views.Shared.ProductPickerDialog
            {
                DataContext = dialogVm,
                Owner = System.Windows.Application.Current?.MainWindow,
            };
            // Cancel, an unsuccessful dialog or an empty pick all leave the row unchanged; when
            // several products are picked, only the first is used.
            if (dialog.ShowDialog() != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0)
                return;

            var picked = dialogVm.PickedProducts[0];
            row.PackagingMaterialProductId = picked.ProductId;
            row.PackagingMaterialDisplay = $"{picked.ProductCode} - {picked.ProductName}";
        }
        catch (Exception ex)
        {
            // Errors are shown through SetError and not rethrown, so a failing picker never breaks
            // the page.
            SetError($"Ambalaj ürünü seçilirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ClearPackageMaterial(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        // Id and display text are cleared together so the row never shows a material it no longer
        // references.
        row.PackagingMaterialProductId = null;
        row.PackagingMaterialDisplay = null;
    }

    public IReadOnlyList<ResultLinkType> ResultLinkTypes { get; }

    [RelayCommand]
    private async Task PickPackageResultAsync(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        try
        {
            var dialogVm = new ProductPickerDialogViewModel(_contextFactory, null);
            await dialogVm.InitializeAsync(null, false);
            var dialog = new Views.Shared.ProductPickerDialog
            {
                DataContext = dialogVm,
                Owner = System.Windows.Application.Current?.MainWindow,
            };
            if (dialog.ShowDialog() != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0)
                return;

            var picked = dialogVm.PickedProducts[0];
            // The result product can be neither the product being edited nor the empty packaging
            // material the row consumes, since the material is the input and the result is the
            // output.
            if (picked.ProductId == EditingProductId)
            {
                SetError("Sonuç ürünü, ürünün KENDİSİ olamaz.");
                return;
            }
            if (picked.ProductId == row.PackagingMaterialProductId)
            {
                SetError("Sonuç ürünü, tüketilen BOŞ ambalaj malzemesi olamaz (o GİRDİ, bu ÇIKTI).");
                return;
            }
            row.ResultProductId = picked.ProductId;
            row.ResultProductDisplay = $"{picked.ProductCode} — {picked.ProductName}";
            // Picking a result while the link type is still Yok switches it to StokIkizi; any
            // other link type already chosen is kept.
            if (row.ResultLinkType == ResultLinkType.Yok)
                row.ResultLinkType = ResultLinkType.StokIkizi;
        }
        catch (Exception ex)
        {
            SetError($"Sonuç ürünü seçilirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ClearPackageResult(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        row.ResultProductId = null;
        row.ResultProductDisplay = null;
        // Resets the link type to Yok as well, which undoes the automatic switch made when a
        // result was picked.
        row.ResultLinkType = ResultLinkType.Yok;
    }

    [RelayCommand]
    private async Task GeneratePackageBarcodeAsync(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        // Barcodes are tied to the saved definition's id, so rows with temporary ids (0 or below)
        // must be saved first.
        if (row.Id <= 0)
        {
            SetError("Barkod üretmek için önce ürünü KAYDEDİN — barkod ambalaj tanımının kimliğine bağlanır, o da kayıtla oluşur.");
            return;
        }
        // GetService returns null for an unregistered type; the pattern match turns that case into
        // an error message instead of a null reference.
        if (_serviceProvider.GetService(typeof(IPackageBarcodeService)) is not IPackageBarcodeService barcodeService)
        {
            SetError("Ambalaj barkod servisi bulunamadı.");
            return;
        }

        try
        {
            // The loading flag is cleared in finally, so it resets on success, on the early return
            // for a failed result and on an exception.
            IsLoading = true;
            var result = await barcodeService.EnsureBarcodeAsync(row.Id, false, CancellationToken.None);
            if (!result.Basarili)
            {
                SetError(result.Mesaj ?? "Barkod üretilemedi.");
                return;
            }
            // The barcode is written to the row. The message says whether the barcode already
            // existed and, for a newly made one, appends the service's extra message when one is
            // present.
            row.Barcode = result.Barkod;
            SetSuccess(result.ZatenVardi
                ? $"Bu ambalajın barkodu zaten vardı: {result.Barkod}"
                : $"Barkod üretildi: {result.Barkod}" + (result.Mesaj != null ? $" — {result.Mesaj}" : ""));
        }
        catch (Exception ex)
        {
            SetError($"Barkod üretim hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ClearPackageParent(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        // Only the parent link is cleared; the row itself and its other fields stay as they are.
        row.ParentRow = null;
    }

    /// <summary>
    /// When a row has just become default, every other default row with the same package type id is
    /// cleared, so each type keeps at most one default. Called with defaultChanged false, it only
    /// rebuilds the parent options.
    /// </summary>
    internal void OnPackageRowChanged(PackageDefinitionRow changed, bool defaultChanged = false)
    {
        if (defaultChanged && changed.IsDefault)
        {
            // Ayni ambalaj tipinde tek varsayilan tanim kalir.
            foreach (var other in PackageDefinitions.Where(r => !ReferenceEquals(r, changed)
                         && r.PackageTypeUnit?.Id == changed.PackageTypeUnit?.Id
                         && r.IsDefault))
            {
                other.SetDefaultSilent(false);
            }
        }
        RefreshPackageParentOptions();
    }

    internal void RefreshPackageParentOptions()
    {
        // Each row gets the full current list, so its parent choices reflect additions, removals
        // and type changes.
        foreach (var row in PackageDefinitions)
            row.RefreshParentOptions(PackageDefinitions);
    }

    // ═══════════════════ UPR SIBLING BAGI (TARIH 14) ═══════════════════
    /// <summary>
    /// Bu urunun bagli oldugu grup master'i. Null = bagimsiz veya master.
    /// </summary>
    [ObservableProperty] private int? _masterProductId;
    [ObservableProperty] private string? _masterProductDisplay;
    [ObservableProperty] private ObservableCollection<AlternativeSiblingRow> _alternativeSiblings = new();

    /// <summary>HasMaster — XAML binding kolayligi icin.</summary>
    public bool HasMaster => MasterProductId.HasValue;

    // ═══════════════════ GRUP YONETIMI ═══════════════════
    /// <summary>Alternatif uye eklenip cikarilabilir mi: kayitli ve bir gruba bagli olmayan
    /// urun kendi grubunu yonetir.</summary>
    public bool CanManageChildren => !IsNewRecord && !HasMaster;

    /// <summary>Kaydetmeden yapilan uye ekle/cikar — IsPendingAdd/Remove satirlar bekler,
    /// Vazgec'te degisiklik yok.</summary>
    private readonly HashSet<int> _pendingChildLinks = new();
    /// <summary>
    /// Product ids waiting to be linked or unlinked on save. Until then only the row flags change,
    /// so cancelling leaves the group as stored.
    /// </summary>
    private readonly HashSet<int> _pendingChildUnlinks = new();

    [RelayCommand]
    private void RemoveAlternativeChild(AlternativeSiblingRow? row)
    {
        // Acts as a toggle. A pending-add row is dropped outright, an anchor row is ignored, a
        // pending-removal row is restored, and any other row is marked for removal. Clicking a
        // normal row twice first queues its id and then takes it out of the queue again.
        if (row == null || !CanManageChildren) return;

        // Checked before IsAnchor, so a row that was never saved is always removable.
        if (row.IsPendingAdd) // henuz yazilmamis → sadece listeden sil
        {
            _pendingChildLinks.Remove(row.ProductId);
            AlternativeSiblings.Remove(row);
            return;
        }
        if (row.IsAnchor) return;

        if (row.IsPendingRemoval) // cikarma bekleyende geri al
        {
            _pendingChildUnlinks.Remove(row.ProductId);
            row.IsPendingRemoval = false;
            return;
        }
        _pendingChildUnlinks.Add(row.ProductId);
        row.IsPendingRemoval = true;
    }

    // ═══════════════════ DUPLICATE MODE ═══════════════════
    /// <summary>
    /// Duplicate modunda acildiginda dolu. Banner'da kaynak goster, "Yerine gecer" checkbox'i
    /// MasterProductId'i kaynagin masterina bagla.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DuplicateBannerText))]
    private bool _linkAsAlternative;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DuplicateBannerText))]
    private string? _duplicateSourceDisplay;
    [ObservableProperty] private bool _isDuplicateMode;
    /// <summary>
    /// Id of the product being copied in duplicate mode.
    /// </summary>
    private int _duplicateSourceId;
    /// <summary>
    /// Null when the copied product belongs to no group.
    /// </summary>
    private int? _duplicateMasterId; // Kaynagin master'i (varsa)

    private Dictionary<string, object>? _originalSnapshot;

    [ObservableProperty] private string? _gtinDurumMesaji;
    [ObservableProperty] private bool? _gtinGecerli;
    [ObservableProperty] private string? _caseGtinDurumMesaji;

    /// <summary>Banner text — duplicate modunda kaynak label'ı</summary>
    public string? DuplicateBannerText => LinkAsAlternative
        ? $"Bu kart «{DuplicateSourceDisplay}» kartından kopyalanıyor ve onun YERİNE KULLANILABİLİR ürünü olarak bağlanacak."
        : $"Bu kart «{DuplicateSourceDisplay}» kartından kopyalanıyor. Grup bağı kurulmayacak — bağımsız ürün olacak.";

    [RelayCommand]
    private void UnlinkMaster()
    {
        // The master id and its display text are cleared together.
        MasterProductId = null;
        MasterProductDisplay = null;
        // A fresh empty collection is assigned instead of clearing the old one, so the property
        // change notification fires for the bound list.
        AlternativeSiblings = new();
        // In duplicate mode the alternative link is turned off too, which switches the banner to
        // its independent-product text.
        if (IsDuplicateMode) LinkAsAlternative = false;
    }
}
