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
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Detail sayfasından mı açıldı? True olsa: Kaydet/Vazgeç detail'a geri döner.
    /// </summary>
    private bool _returnToDetail;
    private int _returnProductId;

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

    // ═══════ 🆕 6.14.11.2d — KDV + Muhasebe dropdown data ═══════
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
    [ObservableProperty] private PackageDefinitionRow? _selectedPackageDefinition;

    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = new();

    /// <summary>Kayıtlı olup listeden çıkarılan ambalaj tanımlarının kimlikleri.</summary>
    private readonly List<int> _deletedPackageDefinitionIds = new();
    private int _tempPackageRowId;

    /// <summary>
    /// Makes save and cancel return to this product's detail page instead of the default
    /// navigation.
    /// </summary>
    public void SetReturnToDetail(int productId)
    {
        _returnToDetail = true;
        _returnProductId = productId;
    }

    /// <summary>
    /// Maps the three-option selection to a nullable flag: index 1 is true, index 2 is false, and
    /// anything else, including null, is read as null. The setter writes back the matching option
    /// text.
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
        // Temporary ids count down from zero, so unsaved rows never clash with saved ids, which
        // are positive.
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
        RefreshPackageParentOptions();
    }

    [RelayCommand]
    private void RemovePackageDefinition(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        // A row that is another row's parent cannot be removed; the child link must be cleared
        // first.
        if (PackageDefinitions.Any(r => ReferenceEquals(r.ParentRow, row)))
        {
            SetError("Bu tanım başka bir tanımın üst ambalajı — önce o bağı kaldırın.");
            return;
        }
        // Only saved rows (positive id) are queued for deletion on save; temporary rows are simply
        // dropped.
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
            if (dialog.ShowDialog() != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0)
                return;

            var picked = dialogVm.PickedProducts[0];
            row.PackagingMaterialProductId = picked.ProductId;
            row.PackagingMaterialDisplay = $"{picked.ProductCode} - {picked.ProductName}";
        }
        catch (Exception ex)
        {
            SetError($"Ambalaj ürünü seçilirken hata: {ex.Message}");
        }
    }

    [RelayCommand]
    private void ClearPackageMaterial(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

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
            // A product cannot be its own packaging result.
            if (picked.ProductId == EditingProductId)
            {
                SetError("Sonuç ürünü, ürünün KENDİSİ olamaz.");
                return;
            }
            // The output product must differ from the consumed packaging material of the same row.
            if (picked.ProductId == row.PackagingMaterialProductId)
            {
                SetError("Sonuç ürünü, tüketilen BOŞ ambalaj malzemesi olamaz (o GİRDİ, bu ÇIKTI).");
                return;
            }
            row.ResultProductId = picked.ProductId;
            row.ResultProductDisplay = $"{picked.ProductCode} — {picked.ProductName}";
            // A link type the user already chose is kept; only None is replaced with
            // PackagedProduct.
            if (row.ResultLinkType == ResultLinkType.None)
                row.ResultLinkType = ResultLinkType.PackagedProduct;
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
        // The link type is reset together with the product so no link type remains without a
        // result.
        row.ResultLinkType = ResultLinkType.None;
    }

    [RelayCommand]
    private async Task GeneratePackageBarcodeAsync(PackageDefinitionRow? row)
    {
        row ??= SelectedPackageDefinition;
        if (row == null) return;

        // Barcodes need the saved definition id, so rows with a zero or negative temporary id are
        // rejected.
        if (row.Id <= 0)
        {
            SetError("Barkod üretmek için önce ürünü KAYDEDİN — barkod ambalaj tanımının kimliğine bağlanır, o da kayıtla oluşur.");
            return;
        }
        // The service is resolved optionally, so a missing registration shows a message instead of
        // throwing.
        if (_serviceProvider.GetService(typeof(IPackageBarcodeService)) is not IPackageBarcodeService barcodeService)
        {
            SetError("Ambalaj barkod servisi bulunamadı.");
            return;
        }

        try
        {
            IsLoading = true;
            // The false argument and the token are passed as-is; if the barcode already exists,
            // ZatenVardi reports it and the existing one is shown.
            var result = await barcodeService.EnsureBarcodeAsync(row.Id, false, CancellationToken.None);
            if (!result.Basarili)
            {
                SetError(result.Mesaj ?? "Barkod üretilemedi.");
                return;
            }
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

        row.ParentRow = null;
    }

    internal void OnPackageRowChanged(PackageDefinitionRow changed, bool defaultChanged)
    {
        // When a row becomes default, other defaults of the same package type are cleared so each
        // type keeps a single default.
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
        // Runs after every row change because parent options depend on the types and defaults of
        // all rows.
        RefreshPackageParentOptions();
    }

    internal void RefreshPackageParentOptions()
    {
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

    // ═══════════════════ GRUP YONETIMI (§23.5) ═══════════════════
    /// <summary>Alternatif uye eklenip cikarilabilir mi: kayitli ve bir gruba bagli olmayan
    /// urun kendi grubunu yonetir.</summary>
    public bool CanManageChildren => !IsNewRecord && !HasMaster;

    /// <summary>Kaydetmeden yapilan uye ekle/cikar — IsPendingAdd/Remove satirlar bekler,
    /// Vazgec'te degisiklik yok.</summary>
    private readonly HashSet<int> _pendingChildLinks = new();
    private readonly HashSet<int> _pendingChildUnlinks = new();

    [RelayCommand]
    private async Task AddAlternativeChildAsync()
    {
        var query = await Views.Shared.ProductAltSearchDialog.AskInlineAsync("grubuna eklenecek");
        if (query == null) return;

        using var ctx = _contextFactory.CreateDbContext();
        var q = query.Trim();
        var existingIds = AlternativeSiblings.Select(s => s.ProductId).ToList();
        // Products already listed are excluded, so the same product cannot be added twice; at most
        // 30 matches, ordered by code, are offered.
        var results = await ctx.Products.AsNoTracking()
            .Where(p => p.IsActive && p.ParentProductId == null && !p.IsMaster && p.Id != EditingProductId
                && !existingIds.Contains(p.Id)
                && (EF.Functions.Like(p.ProductCode!, $"%{q}%")
                    || EF.Functions.Like(p.ProductName!, $"%{q}%")))
            .OrderBy(p => p.ProductCode)
            .Take(30)
            .Select(p => new AlternativeSiblingRow { ProductId = p.Id, ProductCode = p.ProductCode, ProductName = p.ProductName })
            .ToListAsync();

        if (results.Count == 0)
        {
            MessageBox.Show($"«{query}» için eklenebilir ürün bulunamadı.\n(Zaten bir gruba bağlı olanlar çıkmaz.)",
                "Alternatif ürün — sonuç yok", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialogVm = new ProductAltSearchDialogViewModel();
        dialogVm.Initialize("Alternatif eklenecek (birden fazla seçilebilir — Ctrl+tıklama):", results);
        var dialog = new Views.Shared.ProductAltSearchDialog
        {
            DataContext = dialogVm,
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        if (dialog.ShowDialog() == true && dialogVm.IsConfirmed)
        {
            foreach (var p in dialogVm.SelectedProducts)
            {
                // The link is only recorded as pending; nothing is written until save.
                _pendingChildLinks.Add(p.ProductId);
                AlternativeSiblings.Add(new AlternativeSiblingRow
                {
                    ProductId = p.ProductId,
                    ProductCode = p.ProductCode,
                    ProductName = p.ProductName,
                    IsPendingAdd = true,
                });
            }
        }
    }

    [RelayCommand]
    private void RemoveAlternativeChild(AlternativeSiblingRow? row)
    {
        // Ignored for new records and for products that are members of another group.
        if (row == null || !CanManageChildren) return;

        // A pending add has never been saved, so removing it just drops the row and its pending
        // link.
        if (row.IsPendingAdd) // henuz yazilmamis → sadece listeden sil
        {
            _pendingChildLinks.Remove(row.ProductId);
            AlternativeSiblings.Remove(row);
            return;
        }
        // The anchor row cannot be removed from the group.
        if (row.IsAnchor) return;

        // A second remove on the same row undoes the pending removal, so the command toggles.
        if (row.IsPendingRemoval) // cikarma bekleyende geri al
        {
            _pendingChildUnlinks.Remove(row.ProductId);
            row.IsPendingRemoval = false;
            return;
        }
        _pendingChildUnlinks.Add(row.ProductId);
        row.IsPendingRemoval = true;
    }

    /// <summary>
    /// Child sibling listesi + pin marker pill text yukleme. UI'da row.PinKombinasyonText NULL
    /// kalirsa bos pill gorunur.
    /// </summary>
    private async Task LoadSiblingsAsync(int masterId)
    {
        using var ctx = _contextFactory.CreateDbContext();

        var master = await ctx.Products.AsNoTracking()
            .Where(p => p.Id == masterId)
            .Select(p => new { p.ProductCode, p.ProductName, p.ParentProductId, p.IsMaster })
            .FirstOrDefaultAsync();
        if (master != null)
        {
            MasterProductId = masterId;
            MasterProductDisplay = $"{master.ProductCode} — {master.ProductName}";
        }

        // Bekleyen eklemeler ezilmez; ayni urun iki kez eklenmez (kaydedilmis olan + bekleyen).
        var results = new List<AlternativeSiblingRow>();

        // Members are loaded only when the given id is itself a group master; otherwise only the
        // master display fields are set and the list is left untouched.
        if (master?.IsMaster == true)
        {
            // Grup uyeleri parcalar halinde yuklenir; her turda UI thread'i nefes alir.
            var childIds = await ctx.Products.AsNoTracking()
                .Where(p => p.ParentProductId == masterId && p.Id != EditingProductId)
                .Select(p => p.Id).ToListAsync();
            // Ids are queried in batches of 2000 so each Contains list stays bounded in size;
            // every batch is awaited separately and followed by a short delay that lets the UI
            // thread process messages.
            foreach (var part in childIds.Chunk(2000))
            {
                var partial = await ctx.Products.AsNoTracking()
                    .Where(p => part.Contains(p.Id))
                    .OrderBy(p => p.ProductCode)
                    .Select(p => new { p.Id, p.ProductCode, p.ProductName, p.SiblingNotu, p.PinMarkerId, p.CikisMarkerId, p.IsHammadde })
                    .ToListAsync();
                // Legacy kimlik C# tarafinda cikarilir.
                var extracted = partial.Select(r => new
                {
                    r.Id, r.ProductCode, r.ProductName, r.SiblingNotu, LegacyId = ExtractLegacyId(r.PinMarkerId ?? r.CikisMarkerId ?? ""), r.IsHammadde,
                }).ToList();
                var legacyIds = extracted.Select(x => x.LegacyId).Where(id => id != null).Distinct().ToList();
                // With no legacy ids the configuration table is not queried at all and every row
                // gets the fallback pill text.
                var markerTexts = legacyIds.Count == 0 ? new Dictionary<string, string>()
                    : await ctx.Set<Domain.Entities.Admin.AppConfiguration>().AsNoTracking()
                        .Where(c => legacyIds.Contains(c.ConfigurationKey))
                        .Select(c => new { c.ConfigurationKey, c.SettingValue })
                        .ToDictionaryAsync(c => c.ConfigurationKey, c => c.SettingValue);

                results.AddRange(extracted.Select(r => new AlternativeSiblingRow
                {
                    ProductId = r.Id,
                    ProductCode = r.ProductCode,
                    ProductName = r.ProductName,
                    SiblingNotu = r.SiblingNotu,
                    PinKombinasyonText = r.LegacyId != null && markerTexts.TryGetValue(r.LegacyId, out var txt)
                        ? (r.IsHammadde == true ? $"{txt}  [HM]" : txt)
                        : (r.IsHammadde == true ? "[HM] Hammadde" : "Standart"),
                }));

                await Task.Delay(1);
            }

            // Mevcut satirlar (bekleyen eklemeler dahil) korunur, yeni yuklenenlerle birlestirilir.
            var lookup = AlternativeSiblings.Concat(results).DistinctBy(r => r.ProductId).ToDictionary(r => r.ProductId);
            AlternativeSiblings.Clear();
            // Anchor rows are listed first, then the rest by product code.
            foreach (var row in lookup.Values.OrderByDescending(r => r.IsAnchor).ThenBy(r => r.ProductCode))
                AlternativeSiblings.Add(row);

            await Task.Delay(1); // UI nefes
        }
    }

    /// <summary>
    /// Returns the text after the rightmost '_' whose next character is a digit, or null for blank
    /// input or when no such '_' exists.
    /// </summary>
    private static string? ExtractLegacyId(string marker)
    {
        if (string.IsNullOrWhiteSpace(marker)) return null;
        // Searches from the last character, so a marker ending in '_' yields an empty tail that is
        // skipped by the length check below.
        var idx = marker.LastIndexOf('_', marker.Length - 1);
        // _ sonrasi rakamla baslamiyorsa bir onceki _'a bakilir
        while (idx >= 0)
        {
            // Example: "PIN_A_12" gives tail "12" at the last '_'; "PIN_12_AB" first gives "AB",
            // which starts with a letter, so the loop steps back and returns "12_AB".
            var tail = marker[(idx + 1)..];
            if (tail.Length > 0 && char.IsDigit(tail[0])) return tail;
            // At index 0 there is no earlier '_' to search from, so the loop ends instead of
            // calling LastIndexOf with -1.
            idx = idx > 0 ? marker.LastIndexOf('_', idx - 1) : -1;
        }
        return null;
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
    private int _duplicateSourceId;
    private int? _duplicateMasterId; // Kaynagin master'i (varsa)

    private Dictionary<string, object>? _originalSnapshot;

    [ObservableProperty] private string? _gtinDurumMesaji;
    [ObservableProperty] private bool? _gtinGecerli;
    [ObservableProperty] private string? _caseGtinDurumMesaji;

    /// <summary>Banner text — duplicate modunda kaynak label'ı</summary>
    public string? DuplicateBannerText => LinkAsAlternative
        ? $"Bu kart «{DuplicateSourceDisplay}» kartından kopyalanıyor ve onun YERİNE KULLANILABİLİR ürünü olarak bağlanacak."
        : $"Bu kart «{DuplicateSourceDisplay}» kartından kopyalanıyor. Grup bağı kurulmayacak — bağımsız ürün olacak.";

    /// <summary>
    /// Arama dialog ile aday bul; secilenler bekleyen satir olarak listeye eklenir.
    /// </summary>
    [RelayCommand]
    private async Task LinkToMasterAsync()
    {
        var query = await Views.Shared.ProductAltSearchDialog.AskInlineAsync("ALT ÜRÜN");
        if (query == null) return;

        using var ctx = _contextFactory.CreateDbContext();
        var q = query.Trim();

        // No ordering is applied before Take(30), so which 30 matches appear is not fixed when
        // more exist.
        var results = await ctx.Products.AsNoTracking()
            .Where(p => p.IsActive
                // Yalniz bagimsiz urunler aday olur (master ya da bir gruba bagli olanlar degil).
                && !p.IsMaster && p.ParentProductId == null && p.Id != EditingProductId
                && (EF.Functions.Like(p.ProductCode!, $"%{q}%")
                    || EF.Functions.Like(p.ProductName!, $"%{q}%")))
            .Take(30)
            .Select(p => new AlternativeSiblingRow { ProductId = p.Id, ProductCode = p.ProductCode, ProductName = p.ProductName })
            .ToListAsync();

        if (results.Count == 0)
        {
            MessageBox.Show($"«{query}» için eklenebilir üst ürün bulunamadı.", "Üst olarak bağla",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var dialogVm = new ProductAltSearchDialogViewModel();
        dialogVm.Initialize("Üst eklenecek (birden fazla seçilebilir — Ctrl+tıklama):", results);
        var dialog = new Views.Shared.ProductAltSearchDialog
        {
            DataContext = dialogVm,
            Owner = System.Windows.Application.Current?.MainWindow,
        };
        if (dialog.ShowDialog() == true && dialogVm.IsConfirmed)
        {
            int? firstLink = null;
            foreach (var p in dialogVm.SelectedProducts)
            {
                firstLink ??= p.ProductId;
                AlternativeSiblings.Add(new AlternativeSiblingRow
                {
                    ProductId = p.ProductId,
                    ProductCode = p.ProductCode,
                    ProductName = p.ProductName,
                    IsPendingAdd = true,
                });
            }
            // Uses the first selected product only; if it already belongs to a group, that group's
            // members are merged into the list. Find goes through the context, which is still open
            // because of the using declaration.
            if (firstLink is { } f) { var b2 = ctx.Products.Find(f); if (b2?.ParentProductId is { } bag) await LoadSiblingsAsync(bag); }
        }
    }

    [RelayCommand]
    private void UnlinkMaster()
    {
        MasterProductId = null;
        MasterProductDisplay = null;
        // A fresh collection replaces the list, which also drops pending rows from the view. The
        // pending link sets are not cleared here.
        AlternativeSiblings = new();
        // In duplicate mode, unlinking also turns off linking the copy as an alternative.
        if (IsDuplicateMode) LinkAsAlternative = false;
    }
}
