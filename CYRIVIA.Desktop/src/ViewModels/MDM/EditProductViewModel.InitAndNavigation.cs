/*
 * Sets up the product edit page, either blank for a new product or filled from the database for an
 * existing one, and handles leaving it. Both initializers load the lookup lists first, then set
 * every field, then clear errors and take a snapshot. Cancel compares the form against that
 * snapshot through HasUnsavedChanges to decide whether to ask before leaving. Brand suggestion
 * checks the loaded Brands against the product code prefix first and the product name second.
 * NavigateBack picks where to go from its detail flag, _returnToDetail and the product id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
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

        // Lookups must be loaded before the defaults below, because SelectedCurrency is picked
        // from Currencies.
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
        // Prefers the currency flagged IsDefault, else the first in the list; if Currencies is
        // empty this stays null.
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
        // The snapshot is taken last, after every field is set, so these defaults count as the
        // unchanged state and Cancel does not prompt on an untouched new form.
        _originalSnapshot = CreateSnapshot();
    }

    public async Task InitializeForEditAsync(int productId)
    {
        IsNewRecord = false;
        EditingProductId = productId;

        await LoadLookupsAsync();
        // ExecuteLoadAsync must finish before the titles are built, so that ProductCode holds the
        // loaded value rather than the previous one.
        await ExecuteLoadAsync(productId);
        await LoadProductPricesAsync(productId);

        PageTitle = $"Ürün Düzenle - {ProductCode}";
        Title = $"Ürün Düzenle - {ProductCode}";
        ClearError();
        _originalSnapshot = CreateSnapshot();
    }

    /// <summary>Fiyat listesi kalemlerini yükler.</summary>
    private async Task LoadProductPricesAsync(int productId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Keeps only active, non-deleted items whose price list is also active and
            // non-deleted, sorted by list type and then by list code. Tracking is off because the
            // context is disposed as soon as the query ends.
            var items = await context.PriceListItems
                .AsNoTracking()
                .Include(i => i.PriceList).ThenInclude(pl => pl!.CustomerOwner)
                .Include(i => i.Tax)
                .Include(i => i.Product).ThenInclude(p => p!.Tax)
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
        // A null suggestion leaves the current brand selection as it was.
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
            // A code match needs the brand code plus a hyphen, so "ABC-100" matches the brand code
            // "ABC" but not "ABCD". The first matching brand in list order wins, and any code
            // match beats a name match.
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
            // Stores the chosen local file path in ImageUrl.
            ImageUrl = dialog.FileName;
        }
    }

    #region Save/Cancel

    [RelayCommand]
    private void Cancel()
    {
        // With no changes the page closes at once; with changes, any answer but Yes keeps the user
        // on the page.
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
        // The detail flag is false here, so the page returns to the previous view only when
        // _returnToDetail is set and the id is positive. A new record has id 0 and goes to the
        // products list.
        NavigateBack(EditingProductId, false);
    }

    [RelayCommand]
    private void GoBack()
    {
        // Shares Cancel's unsaved-changes prompt, so both exits behave the same way.
        Cancel();
    }

    private void NavigateBack(int savedProductId = 0, bool detayaGit = false)
    {
        // If no MainViewModel can be resolved, the call does nothing and the page stays open.
        if (_serviceProvider.GetService(typeof(MainViewModel)) is not MainViewModel mainViewModel)
            return;

        // The first branch opens the saved product's detail page directly and needs a positive id.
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

        // Fallback: returns to an open products list, or opens one if none is open.
        mainViewModel.GoBackToOrNavigate(typeof(ProductsViewModel));
    }

    #endregion
}
