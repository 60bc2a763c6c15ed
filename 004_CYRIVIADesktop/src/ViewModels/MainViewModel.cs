using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Models;
using CYRIVIA.Domain.Entities.Notification;
using CYRIVIA.Desktop.ViewModels.HR;
using CYRIVIA.Desktop.ViewModels.Quality;
using CYRIVIA.Desktop.ViewModels.Mt;
using CYRIVIA.Desktop.ViewModels.Crm;
using CYRIVIA.Desktop.ViewModels.Srm;
using CYRIVIA.Desktop.ViewModels.Definition;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Desktop.ViewModels.Integrator;
using CYRIVIA.Desktop.ViewModels.Finance;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Desktop.ViewModels.Logistics;
using CYRIVIA.Desktop.ViewModels.Payroll;
using CYRIVIA.Desktop.ViewModels.Inventory;
using CYRIVIA.Desktop.ViewModels.Admin;
using CYRIVIA.Desktop.ViewModels.Reporting;
using CYRIVIA.Desktop.ViewModels.Documents;
using CYRIVIA.Desktop.ViewModels.Notifications;
using CYRIVIA.Application.Common.Interfaces.Notifications;
using CYRIVIA.Application.Common.Authorization;

namespace CYRIVIA.Desktop.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Shell view model for the main window. It holds the sidebar, search and favourites state and
    /// the theme flag, and offers one command per menu entry that hands a string key to the
    /// navigation service. Every key must match a key the navigation service and MenuItemKeyMapper
    /// know, or the command leads nowhere.
    /// </summary>
    private readonly INavigationService _navigationService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ThemeService _themeService;
    private readonly IAuthService _authService;
    /// <summary>
    /// Qualified with Services so it binds to the desktop interface and not to a same-named type
    /// from the other imported namespaces, such as the Application authorization namespace.
    /// </summary>
    private readonly Services.IAuthorizationService _authorizationService;
    private readonly IUserMenuFavoritesService _favoritesService;

    /// <summary>
    /// Notification clicks check this value and reuse the list view model when that list is already
    /// on screen.
    /// </summary>
    [ObservableProperty]
    private BaseViewModel _currentViewModel;

    [ObservableProperty]
    private bool _isDarkTheme;

    [ObservableProperty]
    private bool _isSidebarCollapsed;

    [ObservableProperty]
    private bool _isMenuSearchOpen;

    [ObservableProperty]
    private string? _menuSectionToExpand;

    /// <summary>
    /// Recomputed from the favourites service after each toggle or removal, not tracked locally, so
    /// it always matches the stored list. For example, removing the last favourite gives a count of
    /// 0 and makes this false.
    /// </summary>
    [ObservableProperty]
    private bool _hasFavorites;

    // PendingPaymentReceipt - POS'tan gelen ödeme mutabakatı için context
    private CreatePaymentReceiptViewModel? _pendingPaymentReceiptForm;

    /// <summary>
    /// Each [RelayCommand] method produces a generated command named after the method, with an
    /// "Async" suffix dropped. ToggleSidebar becomes ToggleSidebarCommand and ToggleFavoriteAsync
    /// becomes ToggleFavoriteCommand. Renaming a method renames the command that the XAML binds to.
    /// </summary>
    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
    }

    [RelayCommand]
    private void SelectMenuItem(MenuItemInfo? menuItem)
    {
        // A null item or an empty key is ignored. Section headers or placeholders that carry no
        // key never start a navigation.
        if (menuItem == null || string.IsNullOrEmpty(menuItem.Key))
            return;

        // Navigate to the view directly using the menu item's associated ContentControl
        // The expansion will happen automatically in MainWindow.OnSelectionChanged event handler
        _ = _navigationService.NavigateTo(menuItem.Key, menuItem.AssociatedContentControl);
    }

    [RelayCommand]
    private void NavigateToFavorite(string? menuItemKey)
    {
        // An empty key can come from a favourite chip whose key was never filled in, and it
        // navigates nowhere.
        if (string.IsNullOrEmpty(menuItemKey))
            return;

        // Toggle off search (so sections are expanded for navigation)
        if (IsMenuSearchOpen)
        {
            IsMenuSearchOpen = false;
        }

        // Navigate - the MenuItemKeyMapper will handle scrolling and selection
        _ = _navigationService.NavigateTo(menuItemKey, null);
    }

    /// <summary>
    /// The favourite state itself lives in the favourites service. This view model only reads it
    /// back to refresh its flags.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFavoriteAsync(string? menuItemKey)
    {
        if (string.IsNullOrEmpty(menuItemKey))
            return;

        // Look up menu item title for display on chip
        var menuInfo = MenuItemKeyMapper.GetInfo(menuItemKey);
        // The title is null when MenuItemKeyMapper does not know the key. It is passed through as
        // is, and the service receives the key either way.
        var title = menuInfo?.DisplayName;

        // The service toggles by key, so the same key added twice does not make two entries here.
        // A second call removes the favourite again.
        await _favoritesService.ToggleFavoriteAsync(menuItemKey, title);

        // Force re-evaluation of all IsFavorite bindings
        OnPropertyChanged(nameof(IsMenuSearchOpen));

        // Update HasFavorites
        var favorites = await _favoritesService.GetFavoritesAsync();
        // The service is read only after the toggle has finished, so the count already includes
        // the item just added or removed.
        HasFavorites = favorites.Count > 0;
    }

    /// <summary>
    /// Moving an entry reorders it inside the service. HasFavorites is not touched because a move
    /// never changes the count.
    /// </summary>
    [RelayCommand]
    private async Task MoveFavoriteUp(FavoriteMenuItem? favorite)
    {
        // A null favourite comes from a binding with no data context and is ignored.
        if (favorite == null) return;
        await _favoritesService.MoveFavoriteUpAsync(favorite.MenuItemKey);
    }

    [RelayCommand]
    private async Task MoveFavoriteDown(FavoriteMenuItem? favorite)
    {
        if (favorite == null) return;
        await _favoritesService.MoveFavoriteDownAsync(favorite.MenuItemKey);
    }

    [RelayCommand]
    private async Task RemoveFavorite(FavoriteMenuItem? favorite)
    {
        // A null favourite is ignored, the same as in the move commands.
        if (favorite == null) return;

        // Remove the favorite
        await _favoritesService.RemoveFavoriteAsync(favorite.MenuItemKey);

        // Update HasFavorites
        var favorites = await _favoritesService.GetFavoritesAsync();
        // As with the toggle, the count is read after the removal has finished.
        HasFavorites = favorites.Count > 0;

        // If no favorites left, close the search panel
        if (!HasFavorites)
        {
            IsMenuSearchOpen = false;
        }
    }

    [RelayCommand]
    private async Task Logout()
    {
        // The session is ended before the login screen is shown, so the login view never appears
        // while the old user is still signed in.
        await _authService.LogoutAsync();

        // Navigate to LoginView
        var loginViewModel = _serviceProvider.GetRequiredService<LoginViewModel>();
        await _navigationService.NavigateToAsync(loginViewModel);
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // The flag flips first and the applied theme comes from it, so the bound toggle and the
        // actual theme always agree. For example, true gives Dark and false gives Light.
        IsDarkTheme = !IsDarkTheme;
        _themeService.SetTheme(IsDarkTheme ? ThemeType.Dark : ThemeType.Light);
    }

    [RelayCommand]
    private void NavigateToDashboard()
    {
        // The plain navigation commands below differ only in their key. The returned task is
        // discarded, so the command returns at once and its outcome is not observed here.
        _ = _navigationService.NavigateTo("Dashboard");
    }

    [RelayCommand]
    private void NavigateToProcessGuide()
    {
        _ = _navigationService.NavigateTo("ProcessGuide");
    }

    [RelayCommand]
    private void NavigateToUsers()
    {
        _ = _navigationService.NavigateTo("Users");
    }

    [RelayCommand]
    private void NavigateToRoles()
    {
        _ = _navigationService.NavigateTo("Roles");
    }

    [RelayCommand]
    private void NavigateToPermissions()
    {
        _ = _navigationService.NavigateTo("Permissions");
    }

    [RelayCommand]
    private void NavigateToSystemSettings()
    {
        _ = _navigationService.NavigateTo("SystemSettings");
    }

    [RelayCommand]
    private void NavigateToCompanies()
    {
        _ = _navigationService.NavigateTo("Companies");
    }

    [RelayCommand]
    private void NavigateToBranches()
    {
        _ = _navigationService.NavigateTo("Branches");
    }

    [RelayCommand]
    private void NavigateToAuditLogs()
    {
        // Keys with a prefix such as "Security." or "SRM." must be passed with the prefix, exactly
        // as the navigation service registers them.
        _ = _navigationService.NavigateTo("Security.AuditLogs");
    }

    [RelayCommand]
    private void NavigateToCodeSequences()
    {
        _ = _navigationService.NavigateTo("CodeBuilder");
    }

    [RelayCommand]
    private void NavigateToDocumentTypes()
    {
        _ = _navigationService.NavigateTo("DocumentTypesManagement");
    }

    [RelayCommand]
    private void NavigateToDataMigration()
    {
        _ = _navigationService.NavigateTo("DataMigration");
    }

    [RelayCommand]
    private void NavigateToDataReset()
    {
        _ = _navigationService.NavigateTo("DataReset");
    }

    [RelayCommand]
    private void NavigateToMenuManagement()
    {
        _ = _navigationService.NavigateTo("MenuManagement");
    }

    [RelayCommand]
    private void NavigateToVersionUpdate()
    {
        _ = _navigationService.NavigateTo("VersionUpdate");
    }

    [RelayCommand]
    private void NavigateToClients()
    {
        _ = _navigationService.NavigateTo("Clients");
    }

    [RelayCommand]
    private void NavigateToSunucuYonetimi()
    {
        _ = _navigationService.NavigateTo("ServerManagement");
    }

    [RelayCommand]
    private void NavigateToVpnYonetimi()
    {
        _ = _navigationService.NavigateTo("VpnManagement");
    }

    [RelayCommand]
    private void NavigateToAddressResolution()
    {
        _ = _navigationService.NavigateTo("AddressResolution");
    }

    [RelayCommand]
    private void NavigateToProducts()
    {
        _ = _navigationService.NavigateTo("Products");
    }

    [RelayCommand]
    private void NavigateToPackageDefinitionWizard()
    {
        _ = _navigationService.NavigateTo("PackageDefinitionWizard");
    }

    [RelayCommand]
    private void NavigateToPalletLoadPlanner()
    {
        _ = _navigationService.NavigateTo("PalletLoadPlanner");
    }

    [RelayCommand]
    private void NavigateToPalletLoadPlans()
    {
        _ = _navigationService.NavigateTo("PalletLoadPlans");
    }

    [RelayCommand]
    private void NavigateToPalletTypes()
    {
        _ = _navigationService.NavigateTo("PalletTypes");
    }

    [RelayCommand]
    private void NavigateToProductCategories()
    {
        _ = _navigationService.NavigateTo("ProductCategories");
    }

    [RelayCommand]
    private void NavigateToUnits()
    {
        _ = _navigationService.NavigateTo("Units");
    }

    [RelayCommand]
    private void NavigateToBanks()
    {
        _ = _navigationService.NavigateTo("Banks");
    }

    [RelayCommand]
    private void NavigateToBrands()
    {
        _ = _navigationService.NavigateTo("Brands");
    }

    [RelayCommand]
    private void NavigateToCurrencies()
    {
        _ = _navigationService.NavigateTo("Currencies");
    }

    [RelayCommand]
    private void NavigateToCountries()
    {
        _ = _navigationService.NavigateTo("Countries");
    }

    [RelayCommand]
    private void NavigateToCities()
    {
        _ = _navigationService.NavigateTo("Cities");
    }

    [RelayCommand]
    private void NavigateToDistricts()
    {
        _ = _navigationService.NavigateTo("Districts");
    }

    [RelayCommand]
    private void NavigateToTaxes()
    {
        _ = _navigationService.NavigateTo("Taxes");
    }

    [RelayCommand]
    private void NavigateToPaymentTerms()
    {
        _ = _navigationService.NavigateTo("PaymentTerms");
    }

    [RelayCommand]
    private void NavigateToAccountingGroups()
    {
        _ = _navigationService.NavigateTo("AccountingGroups");
    }

    [RelayCommand]
    private void NavigateToGeneralLedgerAccounts()
    {
        _ = _navigationService.NavigateTo("GeneralLedgerAccounts");
    }

    [RelayCommand]
    private void NavigateToAllergens()
    {
        _ = _navigationService.NavigateTo("Allergens");
    }

    [RelayCommand]
    private void NavigateToPriceLists()
    {
        _ = _navigationService.NavigateTo("PriceLists");
    }

    [RelayCommand]
    private void NavigateToProductListManagement()
    {
        _ = _navigationService.NavigateTo("ProductListManagement");
    }

    [RelayCommand]
    private void NavigateToProductBarcodes()
    {
        _ = _navigationService.NavigateTo("ProductBarcodes");
    }

    [RelayCommand]
    private void NavigateToProductPackaging()
    {
        _ = _navigationService.NavigateTo("ProductPackaging");
    }

    [RelayCommand]
    private void NavigateToProductUnitConversions()
    {
        _ = _navigationService.NavigateTo("ProductUnitConversions");
    }

    [RelayCommand]
    private void NavigateToProductOPP()
    {
        _ = _navigationService.NavigateTo("ProductOPP");
    }

    [RelayCommand]
    private void NavigateToProductCosts()
    {
        _ = _navigationService.NavigateTo("ProductCosts");
    }

    [RelayCommand]
    private void NavigateToDeliveryZones()
    {
        _ = _navigationService.NavigateTo("DeliveryZones");
    }

    [RelayCommand]
    private void NavigateToBarcodePrefixes()
    {
        _ = _navigationService.NavigateTo("BarcodePrefixes");
    }

    [RelayCommand]
    private void NavigateToBrandBarcodeConfig()
    {
        _ = _navigationService.NavigateTo("BrandBarcodeConfig");
    }

    [RelayCommand]
    private void NavigateToBarcodeAudit()
    {
        _ = _navigationService.NavigateTo("BarcodeAudit");
    }

    [RelayCommand]
    private void NavigateToEmployees()
    {
        _ = _navigationService.NavigateTo("Employees");
    }

    [RelayCommand]
    private void NavigateToDepartments()
    {
        _ = _navigationService.NavigateTo("Departments");
    }

    [RelayCommand]
    private void NavigateToPositions()
    {
        _ = _navigationService.NavigateTo("Positions");
    }

    [RelayCommand]
    private void NavigateToShiftDefinitions()
    {
        _ = _navigationService.NavigateTo("ShiftDefinitions");
    }

    [RelayCommand]
    private void NavigateToAttendance()
    {
        // The command name and the key differ here: Attendance maps to "Attendances". The key
        // string decides which screen opens, not the method name.
        _ = _navigationService.NavigateTo("Attendances");
    }

    [RelayCommand]
    private void NavigateToPayroll()
    {
        // Payroll maps to the plural key "Payrolls".
        _ = _navigationService.NavigateTo("Payrolls");
    }

    [RelayCommand]
    private void NavigateToLeaveManagement()
    {
        // Leave management opens the "LeaveRequests" screen.
        _ = _navigationService.NavigateTo("LeaveRequests");
    }

    [RelayCommand]
    private void NavigateToShiftSchedule()
    {
        _ = _navigationService.NavigateTo("ShiftSchedule");
    }

    [RelayCommand]
    private void NavigateToPublicHolidays()
    {
        _ = _navigationService.NavigateTo("PublicHolidays");
    }

    [RelayCommand]
    private void NavigateToCustomers()
    {
        _ = _navigationService.NavigateTo("Customers");
    }

    [RelayCommand]
    private void NavigateToCustomerContacts()
    {
        _ = _navigationService.NavigateTo("CustomerContacts");
    }

    [RelayCommand]
    private void NavigateToCustomerCredit()
    {
        _ = _navigationService.NavigateTo("CustomerCredit");
    }

    [RelayCommand]
    private void NavigateToCustomerPaymentTerms()
    {
        _ = _navigationService.NavigateTo("CustomerPaymentTerms");
    }

    [RelayCommand]
    private void NavigateToCustomerNotes()
    {
        _ = _navigationService.NavigateTo("CustomerNotes");
    }

    [RelayCommand]
    private void NavigateToCustomerAddresses()
    {
        _ = _navigationService.NavigateTo("CustomerAddresses");
    }

    [RelayCommand]
    private void NavigateToCustomerEInvoice()
    {
        _ = _navigationService.NavigateTo("CustomerEInvoice");
    }

    [RelayCommand]
    private void NavigateToProductLists()
    {
        // Despite the generic command name, this opens the customer-specific
        // "CustomerProductLists" screen, not "ProductListManagement".
        _ = _navigationService.NavigateTo("CustomerProductLists");
    }

    [RelayCommand]
    private void NavigateToCustomerBranches()
    {
        _ = _navigationService.NavigateTo("CustomerBranches");
    }

    [RelayCommand]
    private void NavigateToCustomerCodeManagement()
    {
        _ = _navigationService.NavigateTo("CustomerCodeManagement");
    }

    [RelayCommand]
    private void NavigateToSuppliers()
    {
        _ = _navigationService.NavigateTo("Suppliers");
    }

    [RelayCommand]
    private void NavigateToSupplierEvaluations()
    {
        _ = _navigationService.NavigateTo("SupplierEvaluations");
    }

    [RelayCommand]
    private void NavigateToSupplierPerformance()
    {
        _ = _navigationService.NavigateTo("SupplierPerformance");
    }

    [RelayCommand]
    private void NavigateToSupplierContacts()
    {
        _ = _navigationService.NavigateTo("SupplierContacts");
    }

    [RelayCommand]
    private void NavigateToSupplierAddresses()
    {
        _ = _navigationService.NavigateTo("SupplierAddresses");
    }

    [RelayCommand]
    private void NavigateToSupplierNotes()
    {
        _ = _navigationService.NavigateTo("SupplierNotes");
    }

    [RelayCommand]
    private void NavigateToSupplierEInvoice()
    {
        _ = _navigationService.NavigateTo("SupplierEInvoice");
    }

    [RelayCommand]
    private void NavigateToSupplierCredit()
    {
        _ = _navigationService.NavigateTo("SupplierCredit");
    }

    [RelayCommand]
    private void NavigateToInventory()
    {
        _ = _navigationService.NavigateTo("Inventory");
    }

    [RelayCommand]
    private void NavigateToWarehouses()
    {
        _ = _navigationService.NavigateTo("Warehouses");
    }

    [RelayCommand]
    private void NavigateToWarehouseLocations()
    {
        _ = _navigationService.NavigateTo("WarehouseLocations");
    }

    [RelayCommand]
    private void NavigateToInventoryTransactions()
    {
        _ = _navigationService.NavigateTo("InventoryTransactions");
    }

    [RelayCommand]
    private void NavigateToStockCounts()
    {
        _ = _navigationService.NavigateTo("StockCounts");
    }

    [RelayCommand]
    private void NavigateToStockTransfers()
    {
        _ = _navigationService.NavigateTo("StockTransfers");
    }

    [RelayCommand]
    private void NavigateToDispatchPreparation()
    {
        _ = _navigationService.NavigateTo("DispatchPreparation");
    }

    [RelayCommand]
    private void NavigateToProductionTransferRequests()
    {
        _ = _navigationService.NavigateTo("ProductionTransferRequests");
    }

    [RelayCommand]
    private void NavigateToLotManagement()
    {
        _ = _navigationService.NavigateTo("LotManagement");
    }

    [RelayCommand]
    private void NavigateToShelfLife()
    {
        _ = _navigationService.NavigateTo("ShelfLifeManagement");
    }

    [RelayCommand]
    private void NavigateToBarcodeOperations()
    {
        _ = _navigationService.NavigateTo("BarcodeOperations");
    }

    [RelayCommand]
    private void NavigateToProductionReceiving()
    {
        _ = _navigationService.NavigateTo("ProductionReceiving");
    }

    [RelayCommand]
    private void NavigateToIadeMalKabulu()
    {
        _ = _navigationService.NavigateTo("IadeMalKabulu");
    }

    [RelayCommand]
    private void NavigateToPurchaseOrders()
    {
        _ = _navigationService.NavigateTo("PurchaseOrders");
    }

    [RelayCommand]
    private void NavigateToPurchaseRequests()
    {
        _ = _navigationService.NavigateTo("PurchaseRequests");
    }

    [RelayCommand]
    private async Task NavigateToPurchaseQuotationsAsync()
    {
        // This opens the list screen, the same as the synchronous commands. Any creation happens
        // from that screen.
        _ = _navigationService.NavigateTo("PurchaseQuotations");
    }

    [RelayCommand]
    private void NavigateToGoodsReceipts()
    {
        _ = _navigationService.NavigateTo("GoodsReceipts");
    }

    [RelayCommand]
    private async Task NavigateToCreateGoodsReceiptAsync()
    {
        // This shares the "GoodsReceipts" key with NavigateToGoodsReceipts, so both commands open
        // the same screen.
        _ = _navigationService.NavigateTo("GoodsReceipts");
    }

    [RelayCommand]
    private void NavigateToPurchaseInvoices()
    {
        _ = _navigationService.NavigateTo("PurchaseInvoices");
    }

    [RelayCommand]
    private void NavigateToSalesOrders()
    {
        _ = _navigationService.NavigateTo("SalesOrders");
    }

    [RelayCommand]
    private async Task NavigateToCreateSalesOrderAsync()
    {
        // This shares the "SalesOrders" key with NavigateToSalesOrders.
        _ = _navigationService.NavigateTo("SalesOrders");
    }

    [RelayCommand]
    private void NavigateToSalesQuotations()
    {
        _ = _navigationService.NavigateTo("SalesQuotations");
    }

    [RelayCommand]
    private void NavigateToSalesInvoices()
    {
        _ = _navigationService.NavigateTo("SalesInvoices");
    }

    [RelayCommand]
    private void NavigateToDeliveryNotes()
    {
        _ = _navigationService.NavigateTo("DeliveryNotes");
    }

    [RelayCommand]
    private void NavigateToDispatchLists()
    {
        _ = _navigationService.NavigateTo("DispatchLists");
    }

    [RelayCommand]
    private void NavigateToCustomerDiscounts()
    {
        _ = _navigationService.NavigateTo("CustomerDiscounts");
    }

    [RelayCommand]
    private void NavigateToCustomerBankAccounts()
    {
        _ = _navigationService.NavigateTo("CustomerBankAccounts");
    }

    [RelayCommand]
    private void NavigateToSupplierBankAccounts()
    {
        _ = _navigationService.NavigateTo("SupplierBankAccounts");
    }

    [RelayCommand]
    private void NavigateToVehicles()
    {
        _ = _navigationService.NavigateTo("Vehicles");
    }

    [RelayCommand]
    private void NavigateToDrivers()
    {
        _ = _navigationService.NavigateTo("Drivers");
    }

    [RelayCommand]
    private void NavigateToProductionLines()
    {
        _ = _navigationService.NavigateTo("ProductionLines");
    }

    [RelayCommand]
    private void NavigateToBillOfMaterials()
    {
        _ = _navigationService.NavigateTo("BillOfMaterials");
    }

    [RelayCommand]
    private void NavigateToProductionOrders()
    {
        _ = _navigationService.NavigateTo("ProductionOrders");
    }

    [RelayCommand]
    private void NavigateToProductionGroups()
    {
        _ = _navigationService.NavigateTo("ProductionGroups");
    }

    [RelayCommand]
    private void NavigateToProductionBatches()
    {
        _ = _navigationService.NavigateTo("ProductionBatches");
    }

    [RelayCommand]
    private void NavigateToProductionPlan()
    {
        _ = _navigationService.NavigateTo("ProductionPlan");
    }

    [RelayCommand]
    private void NavigateToProductionTracking()
    {
        _ = _navigationService.NavigateTo("ProductionTracking");
    }

    [RelayCommand]
    private void NavigateToShiftControlPanel()
    {
        _ = _navigationService.NavigateTo("ShiftControlPanel");
    }

    [RelayCommand]
    private void NavigateToPlanMaterialRequirements()
    {
        _ = _navigationService.NavigateTo("PlanMaterialRequirements");
    }

    [RelayCommand]
    private void NavigateToWorkCenters()
    {
        _ = _navigationService.NavigateTo("WorkCenters");
    }

    [RelayCommand]
    private void NavigateToRoutings()
    {
        _ = _navigationService.NavigateTo("Routings");
    }

    [RelayCommand]
    private void NavigateToOEEDashboard()
    {
        _ = _navigationService.NavigateTo("OEEDashboard");
    }

    [RelayCommand]
    private void NavigateToOEERecords()
    {
        _ = _navigationService.NavigateTo("OEERecords");
    }

    [RelayCommand]
    private void NavigateToPackagingOrders()
    {
        _ = _navigationService.NavigateTo("PackagingOrders");
    }

    [RelayCommand]
    private void NavigateToQualityInspections()
    {
        _ = _navigationService.NavigateTo("QualityInspections");
    }

    [RelayCommand]
    private void NavigateToNonConformances()
    {
        _ = _navigationService.NavigateTo("NonConformances");
    }

    [RelayCommand]
    private void NavigateToCAPAs()
    {
        _ = _navigationService.NavigateTo("CAPAs");
    }

    [RelayCommand]
    private void NavigateToQualityControl()
    {
        _ = _navigationService.NavigateTo("QualityControl");
    }

    [RelayCommand]
    private void NavigateToInspectionOrders()
    {
        _ = _navigationService.NavigateTo("InspectionOrders");
    }

    [RelayCommand]
    private void NavigateToInspectionPlans()
    {
        _ = _navigationService.NavigateTo("InspectionPlans");
    }

    [RelayCommand]
    private void NavigateToQualityCalls()
    {
        _ = _navigationService.NavigateTo("QualityCalls");
    }

    [RelayCommand]
    private void NavigateToCertificates()
    {
        _ = _navigationService.NavigateTo("Certificates");
    }

    [RelayCommand]
    private void NavigateToRecall()
    {
        _ = _navigationService.NavigateTo("Recall");
    }

    [RelayCommand]
    private void NavigateToPackagingQuality()
    {
        _ = _navigationService.NavigateTo("PackagingQuality");
    }

    [RelayCommand]
    private void NavigateToProductionQuality()
    {
        _ = _navigationService.NavigateTo("ProductionQuality");
    }

    [RelayCommand]
    private void NavigateToLeads()
    {
        _ = _navigationService.NavigateTo("Leads");
    }

    [RelayCommand]
    private void NavigateToOpportunities()
    {
        _ = _navigationService.NavigateTo("Opportunities");
    }

    [RelayCommand]
    private void NavigateToCampaigns()
    {
        _ = _navigationService.NavigateTo("Campaigns");
    }

    [RelayCommand]
    private void NavigateToActivities()
    {
        _ = _navigationService.NavigateTo("Activities");
    }

    [RelayCommand]
    private void NavigateToProjects()
    {
        _ = _navigationService.NavigateTo("Projects");
    }

    [RelayCommand]
    private void NavigateToProjectTasks()
    {
        _ = _navigationService.NavigateTo("ProjectTasks");
    }

    [RelayCommand]
    private void NavigateToExternalSystems()
    {
        _ = _navigationService.NavigateTo("SRM.ExternalSystems");
    }

    [RelayCommand]
    private void NavigateToSyncJobs()
    {
        _ = _navigationService.NavigateTo("SRM.SyncJobs");
    }

    [RelayCommand]
    private void NavigateToEquipment()
    {
        _ = _navigationService.NavigateTo("Equipment");
    }

    [RelayCommand]
    private void NavigateToWorkOrders()
    {
        _ = _navigationService.NavigateTo("WorkOrders");
    }

    [RelayCommand]
    private void NavigateToMaintenancePlansList()
    {
        // NavigateToMaintenancePlansList and NavigateToMaintenancePlans both use the
        // "MaintenancePlans" key. Changing one key leaves the other pointing at the old screen.
        _ = _navigationService.NavigateTo("MaintenancePlans");
    }

    [RelayCommand]
    private void NavigateToMaintenancePlans()
    {
        _ = _navigationService.NavigateTo("MaintenancePlans");
    }

    [RelayCommand]
    private void NavigateToMaintenanceOrders()
    {
        _ = _navigationService.NavigateTo("MaintenanceOrders");
    }

    [RelayCommand]
    private void NavigateToMachines()
    {
        _ = _navigationService.NavigateTo("Machines");
    }

    [RelayCommand]
    private void NavigateToBankAccounts()
    {
        _ = _navigationService.NavigateTo("BankAccounts");
    }

    [RelayCommand]
    private void NavigateToCustomerTransactions()
    {
        _ = _navigationService.NavigateTo("CustomerTransactions");
    }

    [RelayCommand]
    private void NavigateToSupplierTransactions()
    {
        _ = _navigationService.NavigateTo("SupplierTransactions");
    }

    [RelayCommand]
    private void NavigateToCustomerStatement()
    {
        _ = _navigationService.NavigateTo("CustomerStatement");
    }

    [RelayCommand]
    private void NavigateToSupplierStatement()
    {
        _ = _navigationService.NavigateTo("SupplierStatement");
    }

    [RelayCommand]
    private void NavigateToCashFlow()
    {
        _ = _navigationService.NavigateTo("CashFlow");
    }

    [RelayCommand]
    private void NavigateToChecks()
    {
        _ = _navigationService.NavigateTo("Checks");
    }

    [RelayCommand]
    private void NavigateToExchangeRates()
    {
        _ = _navigationService.NavigateTo("ExchangeRates");
    }

    [RelayCommand]
    private void NavigateToCashRegister()
    {
        // The command is singular but the key is "CashRegisters". The statement command below
        // opens "CashRegisterMovements".
        _ = _navigationService.NavigateTo("CashRegisters");
    }

    [RelayCommand]
    private void NavigateToCashStatement()
    {
        _ = _navigationService.NavigateTo("CashRegisterMovements");
    }

    [RelayCommand]
    private void NavigateToPaymentReceipts()
    {
        // The payment receipt list, the create command and the pending POS receipts command all
        // open the single "TahsilatMakbuzu" screen.
        _ = _navigationService.NavigateTo("TahsilatMakbuzu");
    }

    [RelayCommand]
    private async Task NavigateToCreatePaymentReceiptAsync()
    {
        _ = _navigationService.NavigateTo("TahsilatMakbuzu");
    }

    [RelayCommand]
    private async Task NavigateToPendingPosReceiptsAsync()
    {
        _ = _navigationService.NavigateTo("TahsilatMakbuzu");
    }

    [RelayCommand]
    private void NavigateToTransfers()
    {
        _ = _navigationService.NavigateTo("TransferReceipts");
    }

    [RelayCommand]
    private void NavigateToBankTransactions()
    {
        _ = _navigationService.NavigateTo("BankTransactions");
    }

    [RelayCommand]
    private void NavigateToBankStatement()
    {
        // The key is "BankAccountStatement", not "BankStatement".
        _ = _navigationService.NavigateTo("BankAccountStatement");
    }

    [RelayCommand]
    private void NavigateToExpenseVouchers()
    {
        _ = _navigationService.NavigateTo("ExpenseVouchers");
    }

    [RelayCommand]
    private void NavigateToChartOfAccounts()
    {
        // The chart of accounts opens the same "GeneralLedgerAccounts" screen as
        // NavigateToGeneralLedgerAccounts.
        _ = _navigationService.NavigateTo("GeneralLedgerAccounts");
    }

    [RelayCommand]
    private void NavigateToJournalEntries()
    {
        _ = _navigationService.NavigateTo("JournalEntries");
    }

    [RelayCommand]
    private void NavigateToGeneralLedger()
    {
        // The general ledger opens the report screen "GeneralLedgerReport", not the accounts list.
        _ = _navigationService.NavigateTo("GeneralLedgerReport");
    }

    [RelayCommand]
    private void NavigateToCostCenters()
    {
        _ = _navigationService.NavigateTo("CostCenters");
    }

    [RelayCommand]
    private void NavigateToLedgerAccounts()
    {
        _ = _navigationService.NavigateTo("LedgerAccounts");
    }

    [RelayCommand]
    private void NavigateToLedgerTransactions()
    {
        _ = _navigationService.NavigateTo("LedgerTransactions");
    }

    [RelayCommand]
    private void NavigateToTrialBalance()
    {
        _ = _navigationService.NavigateTo("TrialBalance");
    }

    [RelayCommand]
    private void NavigateToIncomeStatement()
    {
        _ = _navigationService.NavigateTo("IncomeStatement");
    }

    [RelayCommand]
    private void NavigateToBalanceSheet()
    {
        _ = _navigationService.NavigateTo("BalanceSheet");
    }

    [RelayCommand]
    private void NavigateToAgingReport()
    {
        _ = _navigationService.NavigateTo("AgingReport");
    }

    [RelayCommand]
    private void NavigateToJournalIntegrity()
    {
        _ = _navigationService.NavigateTo("JournalIntegrityReport");
    }

    [RelayCommand]
    private void NavigateToSubLedgerReconciliation()
    {
        _ = _navigationService.NavigateTo("SubLedgerReconciliation");
    }

    [RelayCommand]
    private void NavigateToRevenueCostMatch()
    {
        _ = _navigationService.NavigateTo("RevenueCostMatch");
    }

    [RelayCommand]
    private void NavigateToPendingPosting()
    {
        _ = _navigationService.NavigateTo("PendingPosting");
    }

    [RelayCommand]
    private void NavigateToVatSummary()
    {
        _ = _navigationService.NavigateTo("VatSummary");
    }

    [RelayCommand]
    private void NavigateToPosting()
    {
        _ = _navigationService.NavigateTo("Posting");
    }

    [RelayCommand]
    private void NavigateToProductionCostRates()
    {
        _ = _navigationService.NavigateTo("ProductionCostRates");
    }

    [RelayCommand]
    private void NavigateToAccountingPeriods()
    {
        _ = _navigationService.NavigateTo("AccountingPeriods");
    }

    [RelayCommand]
    private void NavigateToAccountLedgerStatement()
    {
        _ = _navigationService.NavigateTo("AccountLedgerStatement");
    }

    [RelayCommand]
    private void NavigateToSubLedger()
    {
        _ = _navigationService.NavigateTo("SubLedger");
    }

    [RelayCommand]
    private void NavigateToDocuments()
    {
        _ = _navigationService.NavigateTo("Documents");
    }

    [RelayCommand]
    private void NavigateToDocumentCategories()
    {
        _ = _navigationService.NavigateTo("DocumentCategories");
    }

    [RelayCommand]
    private void NavigateToDocumentTemplates()
    {
        _ = _navigationService.NavigateTo("DocumentTemplates");
    }

    [RelayCommand]
    private void NavigateToUserNotifications()
    {
        // Both NavigateToUserNotifications and NavigateToNotifications use the "UserNotifications"
        // key.
        _ = _navigationService.NavigateTo("UserNotifications");
    }

    [RelayCommand]
    private void NavigateToMessages()
    {
        _ = _navigationService.NavigateTo("Messages");
    }

    [RelayCommand]
    private void NavigateToUserTasks()
    {
        _ = _navigationService.NavigateTo("UserTasks");
    }

    [RelayCommand]
    private void NavigateToNotifications()
    {
        _ = _navigationService.NavigateTo("UserNotifications");
    }

    [RelayCommand]
    private void ShowAllNotifications()
    {
        // GetRequiredService throws when the type is not registered and otherwise returns an
        // instance. The pattern only names that result.
        if (_serviceProvider.GetRequiredService<NotificationListViewModel>() is { } listVm)
        {
            // The recipient scope is set before navigating, so the list is already tenant-wide
            // when it opens.
            listVm.Recipients = NotificationRecipients.AllForTenant;
            _navigationService.NavigateToAsync(listVm);
        }
    }

    [RelayCommand]
    private async Task NotificationClickedAsync(UserNotification? notification)
    {
        if (notification is null) return;

        // The dispatcher is resolved for each click rather than held in a field, and it is handed
        // to the list view model that acts on the click.
        var dispatcher = _serviceProvider.GetRequiredService<INotificationDispatcher>();
        // When the notification list is already the current screen, that same instance handles the
        // click, so its state and filters stay in place. Otherwise a new one is resolved from the
        // container.
        var vm = CurrentViewModel as NotificationListViewModel
                 ?? _serviceProvider.GetRequiredService<NotificationListViewModel>();
        // The scope is forced to tenant-wide on both paths, so a reused list that showed another
        // scope is switched before it handles the click.
        vm.Recipients = NotificationRecipients.AllForTenant;

        // The list view model receives the navigation service, so any screen the notification
        // points to opens through the same service as menu navigation.
        await vm.HandleClickAsync(notification, dispatcher, _navigationService);
    }

    [RelayCommand]
    private void NavigateToInventoryReports()
    {
        // Inventory reports open the "StockCardReport" screen.
        _ = _navigationService.NavigateTo("StockCardReport");
    }

    [RelayCommand]
    private void NavigateToSalesReports()
    {
        _ = _navigationService.NavigateTo("SalesReports");
    }

    [RelayCommand]
    private void NavigateToProductionReports()
    {
        _ = _navigationService.NavigateTo("ProductionReports");
    }

    [RelayCommand]
    private void NavigateToSubstitutionReport()
    {
        _ = _navigationService.NavigateTo("SubstitutionReport");
    }

    [RelayCommand]
    private void NavigateToFinanceReports()
    {
        _ = _navigationService.NavigateTo("FinanceReports");
    }

    [RelayCommand]
    private void NavigateToExecutiveDashboard()
    {
        _ = _navigationService.NavigateTo("ExecutiveDashboard");
    }

    [RelayCommand]
    private void NavigateToEInvoices()
    {
        _ = _navigationService.NavigateTo("EInvoices");
    }

    [RelayCommand]
    private void NavigateToEDeliveryNotes()
    {
        _ = _navigationService.NavigateTo("EDeliveryNotes");
    }

    [RelayCommand]
    private void NavigateToIntegrations()
    {
        // NavigateToIntegrations and NavigateToIntegratorSettings both open "IntegratorSettings".
        _ = _navigationService.NavigateTo("IntegratorSettings");
    }

    [RelayCommand]
    private void NavigateToApiLogs()
    {
        _ = _navigationService.NavigateTo("ApiLogs");
    }

    [RelayCommand]
    private void NavigateToIntegratorSettings()
    {
        _ = _navigationService.NavigateTo("IntegratorSettings");
    }

    [RelayCommand]
    private void NavigateToInboxEInvoices()
    {
        _ = _navigationService.NavigateTo("InboxEInvoices");
    }

    [RelayCommand]
    private void NavigateToEDocumentProductMatches()
    {
        _ = _navigationService.NavigateTo("EDocumentProductMatches");
    }

    [RelayCommand]
    private void NavigateToInboxEDespatches()
    {
        _ = _navigationService.NavigateTo("InboxEDespatches");
    }

    [RelayCommand]
    private void NavigateToOutboxEInvoices()
    {
        _ = _navigationService.NavigateTo("OutboxEInvoices");
    }

    [RelayCommand]
    private void NavigateToOutboxEDespatches()
    {
        _ = _navigationService.NavigateTo("OutboxEDespatches");
    }

    [RelayCommand]
    private void NavigateToOutboxSync()
    {
        // The key names the e-invoice outbox sync, "OutboxEInvoiceSync". The despatch variant
        // below uses "OutboxEDespatchSync".
        _ = _navigationService.NavigateTo("OutboxEInvoiceSync");
    }

    [RelayCommand]
    private void NavigateToOutboxDespatchSync()
    {
        _ = _navigationService.NavigateTo("OutboxEDespatchSync");
    }

    [RelayCommand]
    private void NavigateToValretor2013Sync()
    {
        // The command name leaves out the direction, but the key is "Valretor2013GidenSync". The next
        // command opens "Valretor2013GelenSync".
        _ = _navigationService.NavigateTo("Valretor2013GidenSync");
    }

    [RelayCommand]
    private void NavigateToValretor2013GelenSync()
    {
        _ = _navigationService.NavigateTo("Valretor2013GelenSync");
    }
}
