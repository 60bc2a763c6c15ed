using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Services.MDM;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.MDM;

/// <summary>
/// Edit product view model for full modal page with Save/Cancel buttons
/// </summary>
public partial class EditProductViewModel : PageViewModel
{
    public async Task InitializeForNewAsync()
    {
        IsNewRecord = true;
        EditingProductId = 0;
        PageTitle = "Yeni Urun";
        Title = "Yeni Urun";

        await LoadLookupsAsync();

        ProductCode = string.Empty;
        ProductName = string.Empty;
        ProductType = string.Empty;
        ProductClass = "Stok";
        Gtin = null;
        GtipCode = null;
        LegacyCode = null;
        ImageUrl = null;
        IsActive = true;
        RequiresLotTracking = true;
        RequiresExpiryDate = true;
        ContainsGluten = true;
        SelectedCategory = null;
        SelectedBrand = null;
        SelectedUnit = null;
        // Prefers the currency flagged IsDefault, then the first in the list; it stays null only
        // when Currencies is empty.
        SelectedCurrency = Currencies.FirstOrDefault(c => c.IsDefault) ?? Currencies.FirstOrDefault();
        SelectedTax = null;
        SelectedAccountingGroup = null;
        NetWeight = null;
        GrossWeight = null;
        ShelfLifeDays = null;
        ShelfLifeDescription = null;
        PackQuantity = null;
        InnerPackQuantity = null;
        CasesPerPallet = null;
        CaseGTIN = null;
        ListPrice = null;
        StandardCost = null;
        RequiresTemperatureControl = false;
        MinTemperature = null;
        MaxTemperature = null;
        IsHalalCertified = false;
        IsOrganicCertified = false;
        IsDiscountExempt = false;
        CertificationNumber = null;
        HalalCertificateNumber = null;
        ProductionLicenseNumber = null;
        TargetMarkets = null;
        SalesChannels = null;
        // Temporary package rows get negative ids counting down from -1, so they can never collide
        // with stored ids, which are positive.
        PackageDefinitions = new ObservableCollection<PackageDefinitionRow>();
        _deletedPackageDefinitionIds.Clear();
        _tempPackageRowId = -1;

        // Varyant/Alternatif alanlarini sifirla
        MasterProductId = null;
        MasterProductDisplay = null;
        AlternativeSiblings = new ObservableCollection<AlternativeSiblingRow>();
        _pendingChildLinks.Clear();
        _pendingChildUnlinks.Clear();
        IsDuplicateMode = false;
        LinkAsAlternative = false;
        _duplicateSourceId = 0;
        _duplicateMasterId = null;

        ClearError();
        // The baseline for HasUnsavedChanges is taken after all defaults have been applied.
        _originalSnapshot = CreateSnapshot();
    }

    public async Task InitializeForEditAsync(int productId)
    {
        IsNewRecord = false;
        EditingProductId = productId;

        await LoadLookupsAsync();
        await LoadProductAsync(productId);
        await LoadProductPricesAsync(productId);

        PageTitle = $"Ürün Düzenle - {ProductCode}";
        Title = $"Ürün Düzenle - {ProductCode}";
        ClearError();
        _originalSnapshot = CreateSnapshot();
    }

    public async Task InitializeForDuplicateAsync(int productId)
    {
        var result = await _productService.GetDuplicateFormDataAsync(productId);
        // A failed or empty result stops before any field is touched, so the form keeps its
        // previous state and only shows the error.
        if (result.IsFailure || result.Data is null)
        {
            SetError(result.Message ?? "Urun kopyalanamadi.");
            return;
        }

        var d = result.Data;
        var catName = d.CategoryId is null ? string.Empty
            : Categories.FirstOrDefault(c => c.CategoryId == d.CategoryId)?.CategoryFullPath ?? string.Empty;

        IsDuplicateMode = true;
        _duplicateSourceId = d.SourceProductId;
        _duplicateMasterId = d.MasterProductId;
        LinkAsAlternative = d.LinkAsAlternative;

        // Appends "-1" to the source code, so "ABC-100" becomes "ABC-100-1". No uniqueness check
        // is made here.
        ProductCode = $"{d.SourceProductCode}-1";
        ProductName = d.ProductName;
        ProductType = d.ProductType ?? string.Empty;
        ProductClass = d.ProductClass ?? "Stok";
        GtipCode = d.GtipCode;
        LegacyCode = d.LegacyCode;
        ImageUrl = d.ImageUrl;
        IsActive = d.IsActive;
        RequiresLotTracking = d.RequiresLotTracking;
        RequiresExpiryDate = d.RequiresExpiryDate;
        ContainsGluten = d.ContainsGluten;
        NetWeight = d.NetWeight;
        GrossWeight = d.GrossWeight;
        ShelfLifeDays = d.ShelfLifeDays;
        ShelfLifeDescription = d.ShelfLifeDescription;
        PackQuantity = d.PackQuantity;
        InnerPackQuantity = d.InnerPackQuantity;
        CasesPerPallet = d.CasesPerPallet;
        ListPrice = d.ListPrice;
        StandardCost = d.StandardCost;
        RequiresTemperatureControl = d.RequiresTemperatureControl;
        MinTemperature = d.MinTemperature;
        MaxTemperature = d.MaxTemperature;
        IsHalalCertified = d.IsHalalCertified;
        IsOrganicCertified = d.IsOrganicCertified;
        IsDiscountExempt = d.IsDiscountExempt;
        CertificationNumber = d.CertificationNumber;
        HalalCertificateNumber = d.HalalCertificateNumber;
        ProductionLicenseNumber = d.ProductionLicenseNumber;
        TargetMarkets = d.TargetMarkets;
        SalesChannels = d.SalesChannels;
        SelectedCategory = string.IsNullOrEmpty(catName)
            ? null
            : Categories.FirstOrDefault(c => string.Equals(c.CategoryFullPath, catName, StringComparison.OrdinalIgnoreCase));

        // Lookups are loaded only here, so the category lookup just above runs against whatever
        // Categories held before; if the list is still empty, SelectedCategory stays null until
        // LoadProductAsync picks it again from the source product.
        await LoadLookupsAsync();
        // Loads every field from the source product, which overwrites the values just copied from
        // the duplicate form data, including ProductCode. The code shown in the title therefore
        // comes from the source record, not the "-1" suffix set earlier.
        await LoadProductAsync(d.SourceProductId);
        // Price list entries shown for a copy are the source product's entries; the new product
        // has none until it is saved and priced.
        await LoadProductPricesAsync(d.SourceProductId);

        if (d.MasterProductId.HasValue)
        {
            var master = await _productService.GetProductDetailAsync(d.MasterProductId.Value);
            if (master is not null)
                MasterProductDisplay = string.IsNullOrWhiteSpace(master.ProductCode) ? master.ProductName : $"{master.ProductCode} - {master.ProductName}";
        }

        // KRITIK: Kopya olarak acildiginda tek seferlik operasyonlari sifirla
        // Aksi takdirde bu urun "Alternatifler" listesine yanlislikla eklenir ve kaydedilince
        // alttaki urunun (hedef) varyantlari kaybolur (sayfaya girip cikmakla geri gelmesinin sebebi)
        AlternativeSiblings = new ObservableCollection<AlternativeSiblingRow>();
        // Pending link and unlink operations belong to the source product; clearing them keeps
        // SyncAlternativesAsync from replaying them against the new record.
        _pendingChildLinks.Clear();
        _pendingChildUnlinks.Clear();
        // IsNewRecord and EditingProductId must be reset after LoadProductAsync, because the save
        // path branches on IsNewRecord and would otherwise update the source product instead of
        // creating a new one.
        IsNewRecord = true;
        EditingProductId = 0;

        PageTitle = $"Kopyadan Yeni Urun ({d.SourceProductCode} > {ProductCode})";
        Title = PageTitle;
        ClearError();
        // The snapshot is taken last, after every field has been filled in, so that opening a copy
        // without touching it does not count as an unsaved change in Cancel.
        _originalSnapshot = CreateSnapshot();
    }

    private async Task LoadProductAsync(int productId)
    {
        var product = await _productService.GetProductDetailAsync(productId);
        if (product == null)
        {
            SetError("Urun bulunamadi.");
            return;
        }

        // Map properties
        ProductCode = product.ProductCode;
        ProductName = product.ProductName;
        ProductType = product.ProductType ?? string.Empty;
        ProductClass = product.ProductClass ?? "Stok";
        Gtin = product.Gtin;
        GtipCode = product.GtipCode;
        LegacyCode = product.LegacyCode;
        ImageUrl = product.ImageUrl;
        IsActive = product.IsActive;
        RequiresLotTracking = product.RequiresLotTracking;
        RequiresExpiryDate = product.RequiresExpiryDate;
        ContainsGluten = product.ContainsGluten;

        // Extended fields
        NetWeight = product.NetWeight;
        GrossWeight = product.GrossWeight;
        ShelfLifeDays = product.ShelfLifeDays;
        ShelfLifeDescription = product.ShelfLifeDescription;
        PackQuantity = product.PackQuantity;
        InnerPackQuantity = product.InnerPackQuantity;
        CasesPerPallet = product.CasesPerPallet;
        ListPrice = product.ListPrice;
        StandardCost = product.StandardCost;

        // Calisma kosullari
        RequiresTemperatureControl = product.RequiresTemperatureControl;
        MinTemperature = product.MinTemperature;
        MaxTemperature = product.MaxTemperature;

        // Sertifikalar
        IsHalalCertified = product.IsHalalCertified;
        IsOrganicCertified = product.IsOrganicCertified;
        IsDiscountExempt = product.IsDiscountExempt;
        CertificationNumber = product.CertificationNumber;
        HalalCertificateNumber = product.HalalCertificateNumber;
        ProductionLicenseNumber = product.ProductionLicenseNumber;
        TargetMarkets = product.TargetMarkets;
        SalesChannels = product.SalesChannels;

        // Lookups - Find existing items
        if (product.CategoryId.HasValue)
        {
            SelectedCategory = Categories.FirstOrDefault(c => c.CategoryId == product.CategoryId);
        }

        if (product.BrandId.HasValue)
        {
            SelectedBrand = Brands.FirstOrDefault(b => b.BrandId == product.BrandId);
        }

        if (product.UnitId.HasValue)
        {
            SelectedUnit = Units.FirstOrDefault(u => u.UnitId == product.UnitId);
        }

        if (product.CurrencyId.HasValue)
        {
            // If the stored CurrencyId is not in Currencies, this sets the selection to null and
            // drops the default.
            SelectedCurrency = Currencies.FirstOrDefault(c => c.CurrencyId == product.CurrencyId);
        }

        // Load package definitions
        var packageDefinitions = await _productService.GetPackageDefinitionsAsync(productId);
        PackageDefinitions = new ObservableCollection<PackageDefinitionRow>(
            packageDefinitions.Select(p => new PackageDefinitionRow
            {
                PackageDefinitionId = p.PackageDefinitionId,
                PackageType = p.PackageType,
                PackageCode = p.PackageCode,
                PackageName = p.PackageName,
                Gtin = p.Gtin,
                PackagingMaterial = p.PackagingMaterial,
                Length = p.Length,
                LengthUnit = p.LengthUnit ?? "mm",
                Width = p.Width,
                WidthUnit = p.WidthUnit ?? "mm",
                Height = p.Height,
                HeightUnit = p.HeightUnit ?? "mm",
                GrossWeight = p.GrossWeight,
                MaxStackHeight = p.MaxStackHeight,
                MaxStackWeight = p.MaxStackWeight,
                MaxLayerCount = p.MaxLayerCount,
                ItemCount = p.ItemCount,
                QuantityPerPackage = p.QuantityPerPackage,
                PackageMaterial = p.PackageMaterial,
                RequiredAccessories = p.RequiredAccessories,
                LabelFormatCode = p.LabelFormatCode,
                IsDefaultPackageDefinition = p.IsDefaultPackageDefinition
            }));

        // Master urun — bagli ise goster
        if (product.MasterProductId.HasValue)
        {
            // MasterProductDisplay is set only when the navigation property is loaded. Otherwise
            // it keeps its previous value while MasterProductId changes.
            MasterProductId = product.MasterProductId.Value;
            if (product.MasterProduct != null)
            {
                MasterProductDisplay = string.IsNullOrWhiteSpace(product.MasterProduct.ProductCode)
                    ? product.MasterProduct.ProductName
                    : $"{product.MasterProduct.ProductCode} - {product.MasterProduct.ProductName}";
            }
        }

        // Bu urunun altindaki alternatifler (cocuklar)
        var childrenResult = await _productService.GetProductChildrenAsync(productId);
        if (childrenResult.IsSuccess && childrenResult.Data != null)
        {
            // AlternativeSiblings is replaced only when the children query succeeds; on failure it
            // keeps its previous contents, which may be the empty list set by an earlier
            // initialization.
            AlternativeSiblings = new ObservableCollection<AlternativeSiblingRow>(
                childrenResult.Data.Select(c => new AlternativeSiblingRow
                {
                    ProductId = c.ProductId,
                    Code = c.ProductCode,
                    Name = c.ProductName,
                    IsActive = c.IsActive
                }));
        }
    }

    /// <summary>Fiyat listesi kalemlerini yükler.</summary>
    private async Task LoadProductPricesAsync(int productId)
    {
        // Any failure while loading prices is swallowed and ProductPriceListItems keeps its
        // previous value, so a broken price query never blocks opening the form.
        try
        {
            // Uses a short-lived context from the factory, so this read-only query does not share
            // tracking state with the product service.
            await using var context = await _contextFactory.CreateDbContextAsync();
            var items = await context.PriceListItems
                .AsNoTracking()
                .Include(i => i.PriceList).ThenInclude(pl => pl!.CustomerOwner)
                .Include(i => i.Tax)
                .Include(i => i.Currency)
                .Where(i => i.ProductId == productId && i.IsActive && !i.IsDeleted
                    && i.PriceList!.IsActive && !i.PriceList.IsDeleted)
                .OrderBy(i => i.PriceList!.ListType)
                .ThenBy(i => i.PriceList!.Code)
                .ToListAsync();

            ProductPriceListItems = new ObservableCollection<PriceListItem>(items);
        }
        catch
        {
            // Sessizce geç — fiyat yükleme hatası formu engellemesin
        }
    }

    #region Brand Suggestion

    /// <summary>
    /// Urun kodundan veya urun adindan otomatik marka atar.
    /// </summary>
    [RelayCommand]
    private void AutoAssignBrand()
    {
        var suggested = SuggestBrand(ProductCode, ProductName);
        // With no match, the brand the user already picked is kept rather than cleared.
        if (suggested != null)
        {
            SelectedBrand = suggested;
        }
    }

    private Brand? SuggestBrand(string? productCode, string? productName)
    {
        // 1. Kod pattern'inden tespit: {markaKod}-... → kod marka koduyla basliyorsa
        foreach (var b in Brands)
        {
            if (!string.IsNullOrEmpty(productCode) && productCode.StartsWith(b.BrandCode + "-", StringComparison.OrdinalIgnoreCase))
                return b;
        }

        // 2. Ad icinden tespit: urun adinin icinde marka adi geciyorsa
        foreach (var b in Brands.OrderByDescending(b => b.BrandName.Length))
        {
            if (!string.IsNullOrEmpty(productName) && productName.Contains(b.BrandName, StringComparison.OrdinalIgnoreCase))
                return b;
        }

        return null;
    }

    #endregion

    [RelayCommand]
    private void BrowseImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Ürün Görseli Seç",
            Filter = "Gorsel Dosyalari|*.jpg;*.jpeg;*.png;*.webp;*.bmp|Tum Dosyalar|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog() == true)
        {
            // Stores the local file path picked by the user; no file is copied here.
            ImageUrl = dialog.FileName;
        }
    }

    #region Save/Cancel

    [RelayCommand]
    private async Task SaveAsync()
    {
        System.Diagnostics.Debug.WriteLine("[EditProductVM] SaveAsync called");
        // On failed validation, IsBusy is never set and nothing is sent.
        if (!Validate())
        {
            System.Diagnostics.Debug.WriteLine("[EditProductVM] Validation failed");
            ShowWarning("Lutfen zorunlu alanlari doldurun:\n- Urun Kodu\n- Urun Adi", "Eksik Bilgi");
            return;
        }

        IsBusy = true;
        ClearError();


        try
        {
            var service = _productService;

            // Build package definitions from UI
            var packageDefinitions = PackageDefinitions.Select(p => new PackageDefinition
            {
                PackageDefinitionId = p.PackageDefinitionId,
                ProductId = EditingProductId,
                PackageType = p.PackageType,
                PackageCode = p.PackageCode,
                PackageName = p.PackageName,
                Gtin = p.Gtin,
                PackagingMaterial = p.PackagingMaterial,
                Length = p.Length,
                LengthUnit = p.LengthUnit ?? "mm",
                Width = p.Width,
                WidthUnit = p.WidthUnit ?? "mm",
                Height = p.Height,
                HeightUnit = p.HeightUnit ?? "mm",
                GrossWeight = p.GrossWeight,
                MaxStackHeight = p.MaxStackHeight,
                MaxStackWeight = p.MaxStackWeight,
                MaxLayerCount = p.MaxLayerCount,
                ItemCount = p.ItemCount,
                QuantityPerPackage = p.QuantityPerPackage,
                PackageMaterial = p.PackageMaterial,
                RequiredAccessories = p.RequiredAccessories,
                LabelFormatCode = p.LabelFormatCode,
                IsDefaultPackageDefinition = p.IsDefaultPackageDefinition,
                IsActive = true
            }).ToList();

            if (IsNewRecord)
            {
                var payload = new CreateProductWithPackageDefinitionsRequest
                {
                    Product = new CreateProductRequest
                    {
                        ProductCode = ProductCode,
                        ProductName = ProductName,
                        ProductType = ProductType,
                        ProductClass = ProductClass,
                        Gtin = Gtin,
                        GtipCode = GtipCode,
                        LegacyCode = LegacyCode,
                        ImageUrl = ImageUrl,
                        IsActive = IsActive,
                        RequiresLotTracking = RequiresLotTracking,
                        RequiresExpiryDate = RequiresExpiryDate,
                        ContainsGluten = ContainsGluten,
                        NetWeight = NetWeight,
                        GrossWeight = GrossWeight,
                        ShelfLifeDays = ShelfLifeDays,
                        ShelfLifeDescription = ShelfLifeDescription,
                        PackQuantity = PackQuantity,
                        InnerPackQuantity = InnerPackQuantity,
                        CasesPerPallet = CasesPerPallet,
                        ListPrice = ListPrice,
                        StandardCost = StandardCost,
                        CategoryId = SelectedCategory?.CategoryId,
                        BrandId = SelectedBrand?.BrandId,
                        UnitId = SelectedUnit?.UnitId,
                        CurrencyId = SelectedCurrency?.CurrencyId,
                        RequiresTemperatureControl = RequiresTemperatureControl,
                        MinTemperature = MinTemperature,
                        MaxTemperature = MaxTemperature,
                        IsHalalCertified = IsHalalCertified,
                        IsOrganicCertified = IsOrganicCertified,
                        IsDiscountExempt = IsDiscountExempt,
                        CertificationNumber = CertificationNumber,
                        HalalCertificateNumber = HalalCertificateNumber,
                        ProductionLicenseNumber = ProductionLicenseNumber,
                        TargetMarkets = TargetMarkets,
                        SalesChannels = SalesChannels,
                        MasterProductId = MasterProductId
                    },
                    PackageDefinitions = packageDefinitions
                };

                var createResult = await service.CreateProductWithPackageDefinitionsAsync(payload);

                if (createResult.IsFailure)
                {
                    SetError(createResult.Message ?? "Urun olusturulamadi.");
                    return;
                }

                EditingProductId = createResult.Data;

                // _duplicateSourceId is set only by InitializeForDuplicateAsync and reset to 0 for
                // a blank new record, so costing relations are copied only when the record started
                // as a copy. This runs after the create call because it needs the new id.
                if (_duplicateSourceId > 0)
                {
                    await service.CopyProductCostingRelationsAsync(
                        _duplicateSourceId,
                        EditingProductId,
                        _duplicateMasterId,
                        LinkAsAlternative,
                        CurrentUserId);
                }

                // Runs after the create call so that pending alternative links point at the new
                // product id rather than at 0.
                await SyncAlternativesAsync(EditingProductId);

                // Read once into a local so the value used for navigation is the one in effect
                // when the save finished.
                var detayaGit = _returnToDetail;
                NavigateBack(EditingProductId, detayaGit);
            }
            else
            {
                var request = new UpdateProductRequest
                {
                    ProductCode = ProductCode,
                    ProductName = ProductName,
                    ProductType = ProductType,
                    ProductClass = ProductClass,
                    Gtin = Gtin,
                    GtipCode = GtipCode,
                    LegacyCode = LegacyCode,
                    ImageUrl = ImageUrl,
                    IsActive = IsActive,
                    RequiresLotTracking = RequiresLotTracking,
                    RequiresExpiryDate = RequiresExpiryDate,
                    ContainsGluten = ContainsGluten,
                    NetWeight = NetWeight,
                    GrossWeight = GrossWeight,
                    ShelfLifeDays = ShelfLifeDays,
                    ShelfLifeDescription = ShelfLifeDescription,
                    PackQuantity = PackQuantity,
                    InnerPackQuantity = InnerPackQuantity,
                    CasesPerPallet = CasesPerPallet,
                    ListPrice = ListPrice,
                    StandardCost = StandardCost,
                    CategoryId = SelectedCategory?.CategoryId,
                    BrandId = SelectedBrand?.BrandId,
                    UnitId = SelectedUnit?.UnitId,
                    CurrencyId = SelectedCurrency?.CurrencyId,
                    RequiresTemperatureControl = RequiresTemperatureControl,
                    MinTemperature = MinTemperature,
                    MaxTemperature = MaxTemperature,
                    IsHalalCertified = IsHalalCertified,
                    IsOrganicCertified = IsOrganicCertified,
                    IsDiscountExempt = IsDiscountExempt,
                    CertificationNumber = CertificationNumber,
                    HalalCertificateNumber = HalalCertificateNumber,
                    ProductionLicenseNumber = ProductionLicenseNumber,
                    TargetMarkets = TargetMarkets,
                    SalesChannels = SalesChannels,
                    MasterProductId = MasterProductId
                };

                var updateResult = await service.UpdateProductAsync(EditingProductId, request);

                if (updateResult.IsFailure)
                {
                    SetError(updateResult.Message ?? "Urun guncellenemedi.");
                    return;
                }

                // Bu urunun deneme/varyant olmasini isaretle (hangi alttan geldigine bakmaksizin)
                // Kopyaya isaretli ozellikler (ambalaj, mukellef, alerjen, nutrition vb.) alternatif urunlere uygulanir
                await service.MarkAsAlternativeWithDescendantsAsync(EditingProductId, CurrentUserId);

                // Varyant senkronizasyonu: ekle/kaldir
                await SyncAlternativesAsync(EditingProductId);

                var detayaGit = _returnToDetail;
                NavigateBack(EditingProductId, detayaGit);
            }
        }
        catch (Exception ex)
        {
            // Exceptions both set the inline error and show a dialog. The finally block clears
            // IsBusy on every path, including the early returns after a failed service call.
            SetError(ex.Message);
            ShowError($"Kaydetme hatasi: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel()
    {
        if (HasUnsavedChanges())
        {
            var result = MessageBox.Show(
                "Kaydedilmemis degisiklikler var. Cikmak istediginizden emin misiniz?",
                "Kaydedilmemis Degisiklikler",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;
        }
        // EditingProductId is passed, but detayaGit is false, so the only way to reach the detail
        // page is through the _returnToDetail branch in NavigateBack.
        NavigateBack(EditingProductId, false);
    }

    [RelayCommand]
    private void GoBack()
    {
        // Back goes through the same unsaved-changes prompt as Cancel.
        Cancel();
    }

    private void NavigateBack(int savedProductId = 0, bool detayaGit = false)
    {
        // If MainViewModel cannot be resolved, navigation silently does nothing and the form stays
        // open.
        if (_serviceProvider.GetService(typeof(MainViewModel)) is not MainViewModel mainViewModel)
            return;

        // Order matters here: an explicit request for the detail page wins, and a plain back only
        // happens when _returnToDetail is set and an id exists. Every other case, including new
        // records that were cancelled (id 0), goes to the product list.
        if (detayaGit && savedProductId > 0)
        {
            mainViewModel.NavigateToProductDetail(savedProductId);
            return;
        }

        if (_returnToDetail && savedProductId > 0)
        {
            mainViewModel.GoBack();
            return;
        }

        mainViewModel.GoBackToOrNavigate(typeof(ProductsViewModel));
    }

    #endregion
}
