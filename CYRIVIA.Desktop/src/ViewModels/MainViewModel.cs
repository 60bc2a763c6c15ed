/*
 * Shell view model of the main window: it holds the shown screen, the sidebar, theme, menu search
 * and favourites state, and one relay command per menu entry that hands a string key to
 * INavigationService. The constructor builds the menu index; after login StartSessionAsync sets
 * the user name, derives the CanView and CanSee flags from menu permissions by reflection, loads
 * favourites and opens the dashboard, and ResetSession drops this state at logout. ShowPageAsync
 * refuses pages the user lacks permission for, lets a screen with unsaved work hold the user, and
 * pushes the current screen onto a history stack for sub pages or clears it for menu screens;
 * GoBack pops it.
 */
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
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Desktop.ViewModels.Finance;
using CYRIVIA.Desktop.ViewModels.Sales;
using CYRIVIA.Desktop.ViewModels.Logistics;
using CYRIVIA.Desktop.ViewModels.Communication;

namespace CYRIVIA.Desktop.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    /// <summary>
    /// Two kinds of navigation go through this service: the menu commands pass a string key (with
    /// an optional ContentControl), while Logout and the notification commands pass a view model
    /// instance to NavigateToAsync.
    /// </summary>
    private readonly INavigationService _navigationService;
    /// <summary>
    /// Resolves screen view models by type, the navigation context and the DbContext factory.
    /// OpenSubPageAsync and NavigateTo(Type) use GetService, which yields null for an unregistered
    /// type and leads to an error message; the login and notification paths use GetRequiredService,
    /// which throws instead.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Read once in the constructor to seed IsDarkTheme, and told the new theme by ToggleTheme.
    /// </summary>
    private readonly ThemeService _themeService;
    /// <summary>
    /// Supplies the signed-in user for CurrentUserDisplayName and CurrentUserId, and ends the
    /// session in Logout.
    /// </summary>
    private readonly IAuthService _authService;
    /// <summary>
    /// Answers IsAdmin and HasPermission for menu visibility (CanSeeMenuItem), for the search
    /// results and for the page check in ShowPageAsync.
    /// </summary>
    private readonly Services.IAuthorizationService _authorizationService;
    /// <summary>
    /// Owns the favourites collection that FavoriteMenuItems points at; after each change that can
    /// alter the count, the code re-reads the list to set HasFavorites.
    /// </summary>
    private readonly IUserMenuFavoritesService _favoritesService;

    /// <summary>
    /// The screen in the content area. The toolkit generates CurrentViewModel and calls
    /// OnCurrentViewModelChanged on each change, which refreshes the title and breadcrumb. It is
    /// null until the first navigation and again after ResetSession, which is why StartSessionAsync
    /// tests it.
    /// </summary>
    [ObservableProperty]
    private BaseViewModel _currentViewModel;

    /// <summary>
    /// Seeded from the theme service in the constructor and flipped only by ToggleTheme, which then
    /// applies it.
    /// </summary>
    [ObservableProperty]
    private bool _isDarkTheme;

    [ObservableProperty]
    private bool _isSidebarCollapsed;

    /// <summary>
    /// Opened by OnMenuSearchTextChanged when a search has hits; closed when the text becomes
    /// empty, a result is confirmed, a favourite is opened or the last favourite is removed.
    /// ToggleFavoriteAsync raises its change notification without changing the value.
    /// </summary>
    [ObservableProperty]
    private bool _isMenuSearchOpen;

    [ObservableProperty]
    private string? _menuSectionToExpand;

    /// <summary>
    /// Recomputed from the favourites count after loading, toggling and removing; moving a
    /// favourite keeps the count, so the move commands leave it alone.
    /// </summary>
    [ObservableProperty]
    private bool _hasFavorites;

    // PendingPaymentReceipt - POS'tan gelen ödeme mutabakatı için context
    private CreatePaymentReceiptViewModel? _pendingPaymentReceiptForm;

    [RelayCommand]
    private void ToggleSidebar()
    {
        IsSidebarCollapsed = !IsSidebarCollapsed;
    }

    /// <summary>
    /// Bound as SelectMenuItemCommand and also run by ConfirmSearchSelection. An item that is null
    /// or has an empty key does nothing; otherwise the key and the item's ContentControl go to the
    /// navigation service and the returned value is discarded.
    /// </summary>
    [RelayCommand]
    private void SelectMenuItem(MenuItemInfo? menuItem)
    {
        if (menuItem == null || string.IsNullOrEmpty(menuItem.Key))
            return;

        // Navigate to the view directly using the menu item's associated ContentControl
        // The expansion will happen automatically in MainWindow.OnSelectionChanged event handler
        _ = _navigationService.NavigateTo(menuItem.Key, menuItem.AssociatedContentControl);
    }

    /// <summary>
    /// Used for a favourite, which carries only its key, so no ContentControl is passed, unlike
    /// SelectMenuItem.
    /// </summary>
    [RelayCommand]
    private void NavigateToFavorite(string? menuItemKey)
    {
        if (string.IsNullOrEmpty(menuItemKey))
            return;

        // Toggle off search (so sections are expanded for navigation)
        if (IsMenuSearchOpen)
        {
            // The search panel is closed before navigating, so the regular menu sections are what
            // the navigation works against.
            IsMenuSearchOpen = false;
        }

        // Navigate - the MenuItemKeyMapper will handle scrolling and selection
        _ = _navigationService.NavigateTo(menuItemKey, null);
    }

    /// <summary>
    /// The toolkit names this command ToggleFavoriteCommand, dropping the Async suffix, and runs it
    /// as an async command.
    /// </summary>
    [RelayCommand]
    private async Task ToggleFavoriteAsync(string? menuItemKey)
    {
        if (string.IsNullOrEmpty(menuItemKey))
            return;

        // Look up menu item title for display on chip
        var menuInfo = MenuItemKeyMapper.GetInfo(menuItemKey);
        // A key the mapper does not know gives null info, so the favourite is stored with a null
        // title.
        var title = menuInfo?.DisplayName;

        await _favoritesService.ToggleFavoriteAsync(menuItemKey, title);

        // Force re-evaluation of all IsFavorite bindings
        OnPropertyChanged(nameof(IsMenuSearchOpen));

        // Update HasFavorites
        var favorites = await _favoritesService.GetFavoritesAsync();
        // Read back after the toggle so the flag follows the real count: with one favourite left
        // it stays true; when the toggle removes the only one, the count is 0 and it turns false.
        HasFavorites = favorites.Count > 0;
    }

    /// <summary>
    /// Only reorders by key; the count is unchanged, so neither HasFavorites nor the search panel
    /// is touched. A null favourite does nothing.
    /// </summary>
    [RelayCommand]
    private async Task MoveFavoriteUp(FavoriteMenuItem? favorite)
    {
        if (favorite == null) return;
        await _favoritesService.MoveFavoriteUpAsync(favorite.MenuItemKey);
    }

    /// <summary>
    /// Counterpart of MoveFavoriteUp, moving the favourite one place the other way through the
    /// service.
    /// </summary>
    [RelayCommand]
    private async Task MoveFavoriteDown(FavoriteMenuItem? favorite)
    {
        if (favorite == null) return;
        await _favoritesService.MoveFavoriteDownAsync(favorite.MenuItemKey);
    }

    /// <summary>
    /// Unlike ToggleFavoriteAsync, removing the last favourite here also closes the search panel; a
    /// null favourite does nothing.
    /// </summary>
    [RelayCommand]
    private async Task RemoveFavorite(FavoriteMenuItem? favorite)
    {
        if (favorite == null) return;

        // Remove the favorite
        await _favoritesService.RemoveFavoriteAsync(favorite.MenuItemKey);

        // Update HasFavorites
        var favorites = await _favoritesService.GetFavoritesAsync();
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
        // The logout is awaited before the login screen is resolved, so the login view model is
        // taken from the container only once the session has ended.
        await _authService.LogoutAsync();

        // Navigate to LoginView
        var loginViewModel = _serviceProvider.GetRequiredService<LoginViewModel>();
        await _navigationService.NavigateToAsync(loginViewModel);
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        // The flag flips first and the service gets the theme from the new value: a dark shell
        // becomes Light, a light one becomes Dark.
        IsDarkTheme = !IsDarkTheme;
        _themeService.SetTheme(IsDarkTheme ? ThemeType.Dark : ThemeType.Light);
    }

    [RelayCommand]
    private void NavigateToDashboard()
    {
        // Also the fallback used by StartSessionAsync when no screen is shown and by GoBack when
        // the history is empty.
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
        // The key carries the "Security." prefix, which the command name leaves out.
        _ = _navigationService.NavigateTo("Security.AuditLogs");
    }

    [RelayCommand]
    private void NavigateToCodeSequences()
    {
        // The code sequence command opens the key "CodeBuilder", not a key named after the
        // command.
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

    /// <summary>
    /// The command itself checks no role. The admin-only rule lives in CanSeeMenuItem, which hides
    /// the menu entry DataResetViewModel from non-admins in search results and in the CanView flags
    /// derived from it.
    /// </summary>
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
        // The key is "ServerManagement", which differs from the command's name.
        _ = _navigationService.NavigateTo("ServerManagement");
    }

    [RelayCommand]
    private void NavigateToVpnYonetimi()
    {
        // The key is "VpnManagement"; the menu entry VpnYonetimiViewModel is one of the admin-only
        // keys that CanSeeMenuItem shows only to admins.
        _ = _navigationService.NavigateTo("VpnManagement");
    }

    [RelayCommand]
    private void NavigateToAddressResolution()
    {
        // AddressResolutionViewModel is also an admin-only menu entry in AdminOnlyMenuKeys, though
        // this command sends its key without a role check.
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
        // The command name is singular, but the key is the plural "Attendances".
        _ = _navigationService.NavigateTo("Attendances");
    }

    [RelayCommand]
    private void NavigateToPayroll()
    {
        // The key is the plural "Payrolls".
        _ = _navigationService.NavigateTo("Payrolls");
    }

    [RelayCommand]
    private void NavigateToLeaveManagement()
    {
        // Leave management opens the key "LeaveRequests".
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
    private void NavigateToPdksAttendance()
    {
        _ = _navigationService.NavigateTo("PdksAttendance");
    }

    [RelayCommand]
    private void NavigateToPdksManagement()
    {
        _ = _navigationService.NavigateTo("PdksManagement");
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
        // Opens "CustomerProductLists"; the similarly named NavigateToProductListManagement opens
        // "ProductListManagement".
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
        // The key is "ShelfLifeManagement".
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

    /// <summary>
    /// Generated as NavigateToPurchaseQuotationsCommand; the body only starts the key navigation
    /// and awaits nothing, so it behaves like the synchronous commands.
    /// </summary>
    [RelayCommand]
    private async Task NavigateToPurchaseQuotationsAsync()
    {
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
        // Opens the GoodsReceipts key, the same screen as NavigateToGoodsReceipts; no create form
        // is opened here.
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
        // Opens the SalesOrders key, the same as NavigateToSalesOrders.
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

    /// <summary>
    /// Public, so code can call it directly as well as through NavigateToDispatchListsCommand.
    /// </summary>
    [RelayCommand]
    public void NavigateToDispatchLists()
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
        // Both SRM commands use keys with the "SRM." prefix.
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
        // This and NavigateToMaintenancePlans open the same "MaintenancePlans" key.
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
        // The key is the plural "CashRegisters".
        _ = _navigationService.NavigateTo("CashRegisters");
    }

    [RelayCommand]
    private void NavigateToCashStatement()
    {
        // The cash statement opens the key "CashRegisterMovements".
        _ = _navigationService.NavigateTo("CashRegisterMovements");
    }

    [RelayCommand]
    public void NavigateToPaymentReceipts()
    {
        // Public like NavigateToDispatchLists; the key "TahsilatMakbuzu" is also the one opened by
        // the two commands that follow.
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
        // Opens the same key as the receipt list; NavigateToPendingPosReceiptsForm further down
        // shows PendingPosReceiptsViewModel by instance instead.
        _ = _navigationService.NavigateTo("TahsilatMakbuzu");
    }

    [RelayCommand]
    private void NavigateToTransfers()
    {
        // The key is "TransferReceipts".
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
        // The key is "BankAccountStatement".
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
        // The chart of accounts uses the "GeneralLedgerAccounts" key, the same one
        // NavigateToGeneralLedgerAccounts opens.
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
        // The general ledger opens the report key "GeneralLedgerReport", not the account list.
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
        // The key is "JournalIntegrityReport".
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
        // Opens the same "UserNotifications" key as NavigateToUserNotifications.
        _ = _navigationService.NavigateTo("UserNotifications");
    }

    [RelayCommand]
    private void ShowAllNotifications()
    {
        // The notification list opens as a screen of its own, taken from the container.
        if (_serviceProvider.GetRequiredService<UserNotificationsViewModel>() is { } listVm)
        {
            // Unlike NavigateToUserNotifications, this passes a new list instance from the
            // container to NavigateToAsync instead of a string key.
            _navigationService.NavigateToAsync(listVm);
        }
    }

    [RelayCommand]
    private async Task NotificationClickedAsync(UserNotification? notification)
    {
        // A null notification does nothing.
        if (notification is null) return;

        var vm = CurrentViewModel as UserNotificationsViewModel
                 ?? _serviceProvider.GetRequiredService<UserNotificationsViewModel>();
        // Navigation happens only when the list was freshly resolved; the reused current list
        // needs none.
        if (!ReferenceEquals(vm, CurrentViewModel))
            await _navigationService.NavigateToAsync(vm);

        // The clicked notification is marked read and shown selected in the list.
        await vm.MarkAsReadCommand.ExecuteAsync(notification);
        // The selection is set only after MarkAsReadCommand has been awaited on the same list
        // instance.
        vm.SelectedNotification = notification;
    }

    [RelayCommand]
    private void NavigateToInventoryReports()
    {
        // Inventory reports open the "StockCardReport" key.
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
        // Integrations and NavigateToIntegratorSettings open the same "IntegratorSettings" key.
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
        // The key is "OutboxEInvoiceSync"; the despatch variant below uses "OutboxEDespatchSync".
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

    // ---------- Shell: start, session, permissions, menu search, favourites, screens ----------

    private List<MenuItemInfo> _allMenuItems = new();
    /// <summary>
    /// Lookup of menu entries by key with the default, case-sensitive string comparer.
    /// ApplyPermissions and IsKnownMenuKey read it, and the constructor hands it to
    /// MenuItemKeyMapper.Register.
    /// </summary>
    private Dictionary<string, MenuItemInfo> _menuItemsByKey = new();

    /// <summary>Screens left for a sub page, newest on top; GoBack returns to them.</summary>
    private readonly Stack<BaseViewModel> _history = new();

    /// <summary>Menu entries of the administration that only ADMIN members see.</summary>
    private static readonly HashSet<string> AdminOnlyMenuKeys = new(StringComparer.Ordinal)
    {
        "DataResetViewModel",
        "VpnYonetimiViewModel",
        "AddressResolutionViewModel",
    };

    /// <summary>CanView flags not named after one menu entry: the entries they follow.</summary>
    private static readonly Dictionary<string, string[]> FlagMenuKeys = new(StringComparer.Ordinal)
    {
        ["Geography"] = new[] { "CountriesViewModel", "CitiesViewModel", "DistrictsViewModel" },
        ["Gs1Prefixes"] = new[] { "BarcodePrefixesViewModel" },
    };

    /// <summary>CanSee flags: the menu section each one shows.</summary>
    private static readonly Dictionary<string, string> SectionFlags = new(StringComparer.Ordinal)
    {
        ["Production"] = "ÜRETİM",
        ["Quality"] = "KALİTE",
        ["Maintenance"] = "BAKIM",
        ["Finance"] = "FİNANS",
        ["Accounting"] = "MUHASEBE",
        ["Documents"] = "DOKÜMAN",
        ["Notifications"] = "BİLDİRİMLER",
        ["Reports"] = "RAPORLAR",
        ["Integration"] = "ENTEGRASYON",
    };

    /// <summary>
    /// Set only by OnCurrentViewModelChanged.
    /// </summary>
    [ObservableProperty]
    private string _currentPageTitle = string.Empty;

    /// <summary>
    /// Set by OnCurrentViewModelChanged, then overwritten by NavigateTo(Type) or OpenSubPageAsync
    /// when they are given a breadcrumb and the page was shown.
    /// </summary>
    [ObservableProperty]
    private string _currentPageBreadcrumb = string.Empty;

    /// <summary>
    /// Filled in StartSessionAsync from the signed-in user.
    /// </summary>
    [ObservableProperty]
    private string _currentUserDisplayName = string.Empty;

    /// <summary>
    /// Resolved from the container with the shell services. It builds the menu index and registers
    /// it, but reads no user data; names, permissions and favourites wait for StartSessionAsync
    /// after login.
    /// </summary>
    public MainViewModel(
        INavigationService navigationService,
        IServiceProvider serviceProvider,
        ThemeService themeService,
        IAuthService authService,
        Services.IAuthorizationService authorizationService,
        IUserMenuFavoritesService favoritesService)
    {
        _navigationService = navigationService;
        _serviceProvider = serviceProvider;
        _themeService = themeService;
        _authService = authService;
        _authorizationService = authorizationService;
        _favoritesService = favoritesService;
        // Null until the first navigation; the null-forgiving value only satisfies the
        // non-nullable field type.
        _currentViewModel = null!;
        // Backing fields are written directly, so no generated change handler runs during
        // construction; through the property, OnMenuSearchTextChanged would run before
        // InitializeMenuSearch.
        _menuSearchText = string.Empty;
        _filteredMenuItems = new();
        // The field is set without a change notification; StartSessionAsync assigns it again
        // through the property after loading, which notifies the bindings.
        _favoriteMenuItems = favoritesService.Favorites;
        // The shell's own title, which OnCurrentViewModelChanged also falls back to for screens
        // that are not PageViewModels.
        Title = "CYRIVIA ERP";

        // The menu search is initialised before Register is called, so the dictionary passed to
        // MenuItemKeyMapper is already filled at that point.
        InitializeMenuSearch();
        MenuItemKeyMapper.Register(_menuItemsByKey);
        // The toggle starts in step with whatever theme is already active.
        _isDarkTheme = themeService.CurrentTheme == ThemeType.Dark;
    }

    /// <summary>
    /// A computed property with no notification of its own, so StartSessionAsync raises
    /// PropertyChanged for it by name.
    /// </summary>
    public int? CurrentUserId => _authService.CurrentUser?.Id;

    /// <summary>
    /// Runs when the main window appears after a login: the user's name, the menu flags from the
    /// permissions App loaded, the user's favourites, and the dashboard as the first screen.
    /// </summary>
    public async Task StartSessionAsync()
    {
        var user = _authService.CurrentUser;
        // The full name wins when it has any non-space text; otherwise the username, and with no
        // user at all an empty string. Example: full name "  " and username "user1" give "user1".
        CurrentUserDisplayName = string.IsNullOrWhiteSpace(user?.FullName) ? user?.Username ?? string.Empty : user!.FullName;
        OnPropertyChanged(nameof(CurrentUserId));
        // Permissions are applied before the favourites load, so the menu flags are set even if
        // loading the favourites throws.
        ApplyPermissions();

        await _favoritesService.LoadAsync();
        // Reassigned through the property once LoadAsync has finished, which notifies the bindings
        // and lets HasFavorites read the loaded count.
        FavoriteMenuItems = _favoritesService.Favorites;
        HasFavorites = FavoriteMenuItems.Count > 0;

        // A screen already in place is kept; only an empty content area gets the dashboard.
        if (CurrentViewModel == null) NavigateToDashboard();
    }

    /// <summary>Forgets the screens of the session that ends at logout.</summary>
    public void ResetSession()
    {
        // Cleared first so GoBack cannot return to a screen of the ended session.
        _history.Clear();
        // Null runs OnCurrentViewModelChanged with null, leaving an empty title and the breadcrumb
        // "Ana Sayfa", and makes StartSessionAsync open the dashboard for the next user. No
        // unsaved-work guard is consulted here.
        CurrentViewModel = null!;
        // Clearing the text runs OnMenuSearchTextChanged, which empties the results and closes the
        // panel; the next line closes it explicitly as well.
        MenuSearchText = string.Empty;
        IsMenuSearchOpen = false;
    }

    /// <summary>
    /// Admin-only keys ignore permission codes: a non-admin never sees them, an admin always does.
    /// Other entries show when they need no code or the user holds it; a null key is treated as
    /// empty and so is never admin-only.
    /// </summary>
    private bool CanSeeMenuItem(MenuItemInfo item)
    {
        if (AdminOnlyMenuKeys.Contains(item.Key ?? string.Empty)) return _authorizationService.IsAdmin;
        return string.IsNullOrEmpty(item.RequiredPermissionCode) || _authorizationService.HasPermission(item.RequiredPermissionCode);
    }

    /// <summary>
    /// Sets each CanViewX flag from the permission of the menu entry XViewModel, and each CanSee
    /// flag from whether its section holds an entry the user may open.
    /// </summary>
    private void ApplyPermissions()
    {
        // Reflection walks the class's public properties and touches only writable bool ones whose
        // names start with CanView or CanSee.
        foreach (var prop in GetType().GetProperties())
        {
            if (prop.PropertyType != typeof(bool) || !prop.CanWrite) continue;
            // Null means the property is not a recognised flag and keeps its current value.
            bool? visible = null;
            if (prop.Name.StartsWith("CanView", StringComparison.Ordinal))
            {
                // Example: CanViewProducts gives "Products" and looks up "ProductsViewModel";
                // CanViewGeography uses the three entries in FlagMenuKeys, and any one visible
                // turns the flag on.
                var name = prop.Name["CanView".Length..];
                var keys = FlagMenuKeys.TryGetValue(name, out var k) ? k : new[] { name + "ViewModel" };
                // A key with no menu entry counts as not visible, so a flag without a matching
                // entry ends up false.
                visible = keys.Any(key => _menuItemsByKey.TryGetValue(key, out var item) && CanSeeMenuItem(item));
            }
            else if (prop.Name.StartsWith("CanSee", StringComparison.Ordinal)
                     && SectionFlags.TryGetValue(prop.Name["CanSee".Length..], out var section))
            {
                // Example: CanSeeFinance maps to the section "FİNANS" and is true when any entry
                // of that section passes CanSeeMenuItem. A CanSee name missing from SectionFlags
                // is left untouched.
                visible = _allMenuItems.Any(m => m.Section == section && CanSeeMenuItem(m));
            }
            // Set through the property setter, so bindings on the flags get their change
            // notification.
            if (visible.HasValue) prop.SetValue(this, visible.Value);
        }
    }

    // Menu search: every word must occur in the entry's name, keywords, description or section,
    // ignoring case and Turkish letters (ı/i, ş/s ...). Only entries the user may open are listed.
    partial void OnMenuSearchTextChanged(string value)
    {
        // The text is normalised once and split on spaces with empty pieces dropped, so repeated
        // spaces do not produce empty words.
        var words = CYRIVIA.Shared.Helpers.TurkishSearch.Normalize(value)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Empty or space-only text clears the results and closes the panel without searching.
        if (words.Length == 0)
        {
            FilteredMenuItems = new();
            IsMenuSearchOpen = false;
            return;
        }

        // Entries the user may not open are removed before matching; each remaining entry must
        // contain every word in its joined name, keywords, description and section. Example: two
        // words where only one appears in an entry leave that entry out.
        var hits = _allMenuItems
            .Where(m => CanSeeMenuItem(m))
            .Where(m => words.All(w => CYRIVIA.Shared.Helpers.TurkishSearch.NormalizedContains(
                $"{m.Name} {m.Keywords} {m.Description} {m.Section}", w)));
        // A new collection replaces the old one, so the list binding gets one property change
        // instead of item events.
        FilteredMenuItems = new System.Collections.ObjectModel.ObservableCollection<MenuItemInfo>(hits);
        // The first hit is highlighted; -1 marks no hits, which ConfirmSearchSelection treats as
        // nothing to open.
        SelectedSearchIndex = FilteredMenuItems.Count > 0 ? 0 : -1;
        IsMenuSearchOpen = FilteredMenuItems.Count > 0;
    }

    /// <summary>Moves the highlighted search result up or down, staying inside the list.</summary>
    public void MoveSearchSelection(int delta)
    {
        // With no results there is nothing to move, and the index stays as it is.
        if (FilteredMenuItems == null || FilteredMenuItems.Count == 0) return;
        // Clamped to the list: with 3 results, index 2 plus 1 stays at 2, and index 0 minus 1
        // stays at 0.
        SelectedSearchIndex = Math.Clamp(SelectedSearchIndex + delta, 0, FilteredMenuItems.Count - 1);
    }

    /// <summary>Opens the highlighted search result and closes the search.</summary>
    public void ConfirmSearchSelection()
    {
        // An index outside the list, including -1, opens nothing.
        if (FilteredMenuItems == null || SelectedSearchIndex < 0 || SelectedSearchIndex >= FilteredMenuItems.Count) return;
        // The item is taken before the text is cleared, because clearing it runs
        // OnMenuSearchTextChanged, which replaces FilteredMenuItems with an empty collection.
        var item = FilteredMenuItems[SelectedSearchIndex];
        IsMenuSearchOpen = false;
        MenuSearchText = string.Empty;
        SelectMenuItemCommand.Execute(item);
    }

    /// <summary>
    /// Uses the dictionary's case-sensitive comparison: "Products" and "products" are different
    /// keys.
    /// </summary>
    public bool IsKnownMenuKey(string menuKey) => _menuItemsByKey.ContainsKey(menuKey);

    /// <summary>
    /// A null favourites collection, or no match, gives false through the comparison with true.
    /// </summary>
    public bool IsFavorite(string menuKey) => FavoriteMenuItems?.Any(f => f.MenuItemKey == menuKey) == true;

    /// <summary>
    /// Shows a screen in the main window. A current screen with unsaved work may keep the user; a
    /// screen whose permission the user lacks is refused. A sub page keeps the current screen for
    /// GoBack; a menu screen starts a new history.
    /// </summary>
    public Task<bool> ShowPageAsync(BaseViewModel viewModel, bool isSubPage)
    {
        // Showing the screen that is already current is a no-op that still reports success, so
        // nothing is pushed onto the history.
        if (ReferenceEquals(viewModel, CurrentViewModel)) return Task.FromResult(true);
        // Only PageViewModels with a non-empty permission code are checked; other view models
        // always pass this step.
        if (viewModel is PageViewModel page && !string.IsNullOrEmpty(page.RequiredPermissionCode)
            && !_authorizationService.HasPermission(page.RequiredPermissionCode))
        {
            // The refusal is reported through ErrorMessage and false, and the current screen stays
            // in place.
            ErrorMessage = $"'{page.PageTitle}' sayfası için yetkiniz yok.";
            return Task.FromResult(false);
        }
        // False while the current screen still asks the user; the page is shown once they agree.
        var shown = false;
        // When a guard defers the decision, the lambda has not run by the time this method
        // returns, so the result is false even if the user later agrees and the page appears.
        LeaveCurrentThen(() =>
        {
            // A sub page pushes the screen being left so GoBack returns to it; a menu screen
            // clears the whole history.
            if (isSubPage) PushCurrentToHistory();
            else _history.Clear();
            CurrentViewModel = viewModel;
            shown = true;
        });
        // The task is already complete when returned, which lets NavigateTo(Type) read its Result
        // directly.
        return Task.FromResult(shown);
    }

    /// <summary>
    /// Runs the navigation once the current screen lets the user go: at once, or when the user
    /// confirms leaving (INavigationGuard asks while it has unsaved work).
    /// </summary>
    private void LeaveCurrentThen(Action navigate)
    {
        // Only a current screen that implements INavigationGuard and reports unsaved work is
        // asked; it receives the navigation and decides whether to run it. Any other screen, or
        // none, runs the navigation at once.
        if (CurrentViewModel is INavigationGuard { HasUnsavedWork: true } guard) guard.RequestLeave(navigate);
        else navigate();
    }

    partial void OnCurrentViewModelChanged(BaseViewModel value)
    {
        // The title comes from PageTitle, then Title, then an empty string. Example: a page titled
        // "Ürünler" gives the breadcrumb "Ana Sayfa / Ürünler"; an empty title gives just "Ana
        // Sayfa".
        var title = (value as PageViewModel)?.PageTitle ?? value?.Title ?? string.Empty;
        CurrentPageTitle = title;
        CurrentPageBreadcrumb = string.IsNullOrEmpty(title) ? "Ana Sayfa" : $"Ana Sayfa / {title}";
    }

    /// <summary>Keeps the current screen so GoBack can return to it.</summary>
    public void PushCurrentToHistory()
    {
        // With no current screen nothing is pushed, so the history never holds null.
        if (CurrentViewModel != null) _history.Push(CurrentViewModel);
    }

    /// <summary>Returns to the previous screen, or to the dashboard when there is none.</summary>
    [RelayCommand]
    public void GoBack()
    {
        // An empty history falls back to the dashboard through the key navigation, without going
        // through LeaveCurrentThen here.
        if (_history.Count == 0)
        {
            NavigateToDashboard();
            return;
        }
        LeaveCurrentThen(() =>
        {
            // Popping happens inside the guarded action, so if the user stays on the current
            // screen the history is unchanged.
            var previous = _history.Pop();
            CurrentViewModel = previous;
            // Lets the restored screen react to being shown again, for instance to reload as the
            // quotation list does.
            previous.OnNavigatedBack();
        });
    }

    /// <summary>
    /// Returns to the latest screen of the given type in the history (dropping the screens after
    /// it); when there is none, opens a new one of that type.
    /// </summary>
    public void GoBackToOrNavigate(Type pageType)
    {
        // Example: history from the top is C, B (a quotation list), A; asking for B's type pops C
        // and then B, shows B, and leaves A below it. The screen being left is not pushed.
        if (_history.Any(pageType.IsInstanceOfType))
        {
            LeaveCurrentThen(() =>
            {
                BaseViewModel previous;
                // The loop stops at the newest matching screen, which the Any check above found in
                // the history.
                do previous = _history.Pop();
                while (!pageType.IsInstanceOfType(previous));
                CurrentViewModel = previous;
                previous.OnNavigatedBack();
            });
            return;
        }
        // With no match, a new screen opens as a menu screen, which clears the history.
        NavigateTo(pageType, null, isSubPage: false);
    }

    /// <summary>Opens a new screen of the given view model type, from the container.</summary>
    public void NavigateTo(Type viewModelType, string? breadcrumb, bool isSubPage)
    {
        // A type the container does not register, or one that is not a BaseViewModel, gives an
        // error message instead of navigating.
        if (_serviceProvider.GetService(viewModelType) is not BaseViewModel viewModel)
        {
            ErrorMessage = $"Sayfa açılamadı: {viewModelType.Name}";
            return;
        }
        // Nothing waits here; the task from ShowPageAsync is already complete, and false (refused
        // or held by a guard) also skips the breadcrumb.
        if (!ShowPageAsync(viewModel, isSubPage).Result) return;
        // A given breadcrumb replaces the one OnCurrentViewModelChanged just built from the title.
        if (!string.IsNullOrEmpty(breadcrumb)) CurrentPageBreadcrumb = breadcrumb;
    }

    // ---------- Sub pages the screens open (detail, edit and create forms) ----------
    // Each one takes the page's view model from the container, lets it load its record, and shows
    // it with the current screen kept for GoBack. A page that opens on one record loads it in its
    // InitializeAsync(id) unless it names its own loader.

    /// <summary>Opens a sub page, prepared by <paramref name="prepare"/> before it shows.</summary>
    private async Task OpenSubPageAsync<T>(Func<T, Task>? prepare = null, string? breadcrumb = null) where T : BaseViewModel
    {
        // An unregistered page type is reported through ErrorMessage and nothing opens.
        if (_serviceProvider.GetService<T>() is not { } vm)
        {
            ErrorMessage = $"Sayfa açılamadı: {typeof(T).Name}";
            return;
        }
        try
        {
            // Preparation runs while the old screen is still shown, so the page appears only with
            // its data already loaded.
            if (prepare != null) await prepare(vm);
        }
        catch (Exception ex)
        {
            // A failing load is reported with the exception's message and the page is not shown;
            // the current screen and the history stay as they were.
            ErrorMessage = $"Sayfa açılamadı: {ex.Message}";
            return;
        }
        // The breadcrumb is applied only when the page was actually shown, not when a guard is
        // still asking or the permission check refused it.
        if (await ShowPageAsync(vm, isSubPage: true) && breadcrumb != null) CurrentPageBreadcrumb = breadcrumb;
    }

    public Task NavigateToProductDetail(int productId)
        => OpenSubPageAsync<MDM.ProductDetailViewModel>(vm => vm.InitializeAsync(productId));

    public Task NavigateToCustomerDetail(int customerId)
        => OpenSubPageAsync<Customer.CustomerDetailViewModel>(vm => vm.InitializeAsync(customerId));

    public Task NavigateToSupplierDetail(int supplierId)
        => OpenSubPageAsync<Supplier.SupplierDetailViewModel>(vm => vm.InitializeAsync(supplierId));

    public Task NavigateToWarehouseDetail(int warehouseId)
        => OpenSubPageAsync<Warehouse.WarehouseDetailViewModel>(vm => vm.InitializeAsync(warehouseId));

    /// <summary>The locations of one warehouse (Depolar > Lokasyonlar).</summary>
    public Task NavigateToWarehouseLocationsOf(Domain.Entities.MDM.Warehouse warehouse)
        => OpenSubPageAsync<Warehouse.WarehouseLocationsViewModel>(async vm =>
        {
            // The list is loaded first so Warehouses is filled before the filter is chosen from it
            // by id; no match leaves the filter null.
            await vm.LoadDataCommand.ExecuteAsync(null);
            vm.SelectedWarehouseFilter = vm.Warehouses.FirstOrDefault(w => w.Id == warehouse.Id);
        });

    /// <summary>The lots in stock in one warehouse (Depolar > Stok).</summary>
    public Task NavigateToInventoryOf(Domain.Entities.MDM.Warehouse warehouse)
        => OpenSubPageAsync<Warehouse.InventoryLotsViewModel>(async vm =>
        {
            await vm.LoadDataCommand.ExecuteAsync(null);
            vm.SelectedWarehouseFilter = vm.Warehouses.FirstOrDefault(w => w.Id == warehouse.Id);
        });

    /// <summary>The transfers out of and into one warehouse (Depolar > Transferler).</summary>
    public Task NavigateToStockTransfersOf(Domain.Entities.MDM.Warehouse warehouse)
        => OpenSubPageAsync<Warehouse.StockTransfersViewModel>(vm =>
        {
            // The name filter is set before the load is started, unlike the two warehouse openers
            // above, which choose their filter after loading.
            vm.WarehouseNameFilter = warehouse.WarehouseName;
            return vm.LoadDataCommand.ExecuteAsync(null);
        });

    public Task NavigateToSalesOrderDetail(int salesOrderId)
        => OpenSubPageAsync<SalesOrderDetailViewModel>(vm => vm.InitializeAsync(salesOrderId));

    public Task NavigateToEditSalesOrder(int salesOrderId)
        => OpenSubPageAsync<EditSalesOrderViewModel>(vm => vm.InitializeAsync(salesOrderId));

    /// <summary>A new delivery note, filled from the sales order when one is given.</summary>
    public Task NavigateToCreateDeliveryNote(int? salesOrderId)
        => OpenSubPageAsync<CreateDeliveryNoteViewModel>(vm => vm.InitializeAsync(salesOrderId));

    public Task NavigateToEditDeliveryNote(int deliveryNoteId)
        => OpenSubPageAsync<EditDeliveryNoteViewModel>(vm => vm.InitializeAsync(deliveryNoteId));

    /// <summary>
    /// A new sales invoice from a source ("SIPARIS" a sales order, "IRSALIYE" a delivery note,
    /// "MANUEL" none), filled from the given document.
    /// </summary>
    public Task NavigateToCreateSalesInvoice(string sourceType, int? deliveryNoteId, int? salesOrderId)
        => OpenSubPageAsync<CreateSalesInvoiceViewModel>(vm => vm.InitializeAsync(sourceType, deliveryNoteId, salesOrderId));

    /// <summary>A new sales invoice filled from a quotation, which the saved invoice marks converted.</summary>
    public Task NavigateToCreateSalesInvoiceFromQuotation(int quotationId)
        => OpenSubPageAsync<CreateSalesInvoiceViewModel>(async vm =>
        {
            // The form is first prepared as a manual invoice with no source document, and only
            // then filled from the quotation.
            await vm.InitializeAsync("MANUEL", null, null);
            await vm.PreloadFromQuotationAsync(quotationId);
        });

    public Task NavigateToEditSalesInvoice(int invoiceId)
        => OpenSubPageAsync<EditSalesInvoiceViewModel>(vm => vm.InitializeAsync(invoiceId));

    /// <summary>
    /// Same as NavigateToEditSalesInvoice under another name.
    /// </summary>
    public Task NavigateToEditSalesInvoiceForm(int invoiceId) => NavigateToEditSalesInvoice(invoiceId);

    public Task NavigateToSalesInvoiceDetail(int invoiceId)
        => OpenSubPageAsync<SalesInvoiceDetailViewModel>(vm => vm.InitializeAsync(invoiceId));

    /// <summary>Back to the quotation list, which reloads when it is shown again.</summary>
    public void NavigateToSalesQuotationsRefreshed() => GoBackToOrNavigate(typeof(SalesQuotationsViewModel));

    /// <summary>
    /// Purchase invoice and goods receipt editors load through InitializeForEditAsync, not
    /// InitializeAsync.
    /// </summary>
    public Task NavigateToEditPurchaseInvoice(int invoiceId)
        => OpenSubPageAsync<Purchasing.EditPurchaseInvoiceViewModel>(vm => vm.InitializeForEditAsync(invoiceId));

    public Task NavigateToPurchaseInvoiceDetail(int invoiceId)
        => OpenSubPageAsync<Purchasing.PurchaseInvoiceDetailViewModel>(vm => vm.InitializeAsync(invoiceId));

    public Task NavigateToEditGoodsReceipt(int receiptId)
        => OpenSubPageAsync<Purchasing.EditGoodsReceiptViewModel>(vm => vm.InitializeForEditAsync(receiptId));

    /// <summary>
    /// The tab argument picks which part of the receipt detail opens first.
    /// </summary>
    public Task NavigateToGoodsReceiptDetail(int receiptId, GoodsReceiptDetailTab tab)
        => OpenSubPageAsync<Purchasing.GoodsReceiptDetailViewModel>(vm => vm.InitializeAsync(receiptId, tab));

    /// <summary>The put-away of a quality-approved receipt (Yerleştir).</summary>
    public Task NavigateToCompleteGoodsReceipt(int receiptId)
        => OpenSubPageAsync<Purchasing.CompleteGoodsReceiptViewModel>(vm => vm.InitializeAsync(receiptId));

    /// <summary>
    /// New and edit requisitions share one form view model and differ only in which initialiser
    /// runs.
    /// </summary>
    public Task NavigateToNewPurchaseRequisition()
        => OpenSubPageAsync<Purchasing.PurchaseRequisitionFormViewModel>(vm => vm.InitializeForNewAsync());

    public Task NavigateToEditPurchaseRequisition(int requisitionId)
        => OpenSubPageAsync<Purchasing.PurchaseRequisitionFormViewModel>(vm => vm.InitializeForEditAsync(requisitionId));

    /// <summary>A new purchase quotation, tied to the requisition when one is given.</summary>
    public Task NavigateToNewPurchaseQuotation(int? requisitionId)
        => OpenSubPageAsync<Purchasing.PurchaseQuotationFormViewModel>(vm => vm.InitializeForNewAsync(requisitionId));

    public Task NavigateToEditPurchaseQuotation(int quotationId)
        => OpenSubPageAsync<Purchasing.PurchaseQuotationFormViewModel>(vm => vm.InitializeForEditAsync(quotationId));

    public Task NavigateToQuotationComparison(int requisitionId)
        => OpenSubPageAsync<Purchasing.QuotationComparisonViewModel>(vm => vm.InitializeForRequisitionAsync(requisitionId));

    /// <summary>The quotation list narrowed to one requisition.</summary>
    public Task NavigateToQuotationsForRequisition(int requisitionId, string requisitionNumber)
        => OpenSubPageAsync<Purchasing.PurchaseQuotationsViewModel>(vm => vm.InitializeForRequisitionAsync(requisitionId, requisitionNumber));

    public Task NavigateToEditStockCount(int stockCountId)
        => OpenSubPageAsync<Warehouse.EditStockCountViewModel>(vm => vm.InitializeAsync(stockCountId));

    /// <summary>The QR scan of a count; 0 starts a new count with the warehouse selection.</summary>
    public Task NavigateToStockCountScan(int stockCountId)
        => OpenSubPageAsync<Warehouse.StockCountScanViewModel>(vm => vm.InitializeAsync(stockCountId));

    public Task NavigateToEmployeeDetail(int employeeId)
        => OpenSubPageAsync<HR.EmployeeDetailViewModel>(vm => vm.InitializeAsync(employeeId));

    public Task NavigateToPackagingOrderDetail(int packagingOrderId)
        => OpenSubPageAsync<PackagingOrderDetailViewModel>(vm => vm.InitializeAsync(packagingOrderId));

    public Task NavigateToPackagingOrderLines(int packagingOrderId)
        => OpenSubPageAsync<PackagingOrderLinesViewModel>(vm => vm.InitializeAsync(packagingOrderId));

    /// <summary>The pallet load planner: the stored plan, or a new plan when none is given.</summary>
    public Task PaletPlanlayiciyiAc(int? planId)
        => OpenSubPageAsync<MDM.PalletLoadPlannerViewModel>(vm => planId.HasValue ? vm.InitializeForEditAsync(planId.Value) : vm.InitializeAsync());

    /// <summary>
    /// The checks list opens as a sub page already focused on the given check.
    /// </summary>
    public Task NavigateToChecksForCheck(int checkId)
        => OpenSubPageAsync<ChecksViewModel>(vm => vm.InitializeAndViewCheckAsync(checkId));

    /// <summary>A new receipt (collection) or payment voucher, optionally with a payment method chosen.</summary>
    public Task NavigateToCreatePaymentReceiptForm(
        CYRIVIA.Domain.Entities.Finance.PaymentReceiptType receiptType = CYRIVIA.Domain.Entities.Finance.PaymentReceiptType.Receipt,
        CYRIVIA.Domain.Entities.Finance.PaymentMethod? paymentMethod = null)
        => OpenSubPageAsync<CreatePaymentReceiptViewModel>(vm => vm.InitializeAsync(receiptType, paymentMethod));

    /// <summary>
    /// Editing uses the same form view model as creating, loaded from the stored receipt.
    /// </summary>
    public Task NavigateToEditPaymentReceiptForm(int receiptId)
        => OpenSubPageAsync<CreatePaymentReceiptViewModel>(vm => vm.InitializeForEditAsync(receiptId));

    /// <summary>The POS receipts still waiting for the bank, as a menu screen.</summary>
    public async Task NavigateToPendingPosReceiptsForm()
    {
        // Shown as a menu screen, so the history is cleared. An unregistered view model opens
        // nothing and sets no error message, unlike OpenSubPageAsync.
        if (_serviceProvider.GetService<PendingPosReceiptsViewModel>() is { } vm)
            await ShowPageAsync(vm, isSubPage: false);
    }

    /// <summary>
    /// No preparation is passed, so the form shows in the state the container gives it.
    /// </summary>
    public Task NavigateToCreateExpenseVoucherForm()
        => OpenSubPageAsync<CreateExpenseVoucherViewModel>();

    public Task NavigateToEditExpenseVoucherForm(int voucherId)
        => OpenSubPageAsync<CreateExpenseVoucherViewModel>(vm => vm.InitializeForEditAsync(voucherId));

    public Task NavigateToCreateTransfer() => OpenSubPageAsync<CreateTransferViewModel>();

    public Task NavigateToEditLedgerTransaction(int transactionId)
        => OpenSubPageAsync<Accounting.LedgerTransactionDetailViewModel>(vm => vm.InitializeAsync(transactionId));

    public Task NavigateToAccountLedgerStatementForAccount(int accountId)
        => OpenSubPageAsync<Accounting.AccountLedgerStatementViewModel>(vm => vm.InitializeForAccountAsync(accountId));

    /// <summary>
    /// The statement can be opened by account id or by account code; both routes use the same view
    /// model with different initialisers.
    /// </summary>
    public Task NavigateToAccountLedgerStatementForCode(string accountCode)
        => OpenSubPageAsync<Accounting.AccountLedgerStatementViewModel>(vm => vm.InitializeForCodeAsync(accountCode));

    // Shortcuts of a business partner (customer or supplier) from the partner lists.

    /// <summary>The partner's account statement, with the partner chosen through the navigation context.</summary>
    public async Task NavigateToCariEkstresiAsync(int partnerId, bool isSupplier)
    {
        // The partner is handed over through the shared navigation context, not through the view
        // model, so the context is set before the statement page is resolved and shown.
        var context = _serviceProvider.GetRequiredService<INavigationContext>();
        // An unknown id gives an empty name, and the filter is still set with that id.
        var name = await PartnerNameAsync(partnerId);
        if (isSupplier)
        {
            context.SetSupplierFilter(partnerId, name);
            await OpenSubPageAsync<SupplierStatementViewModel>();
        }
        else
        {
            context.SetCustomerFilter(partnerId, name);
            await OpenSubPageAsync<CustomerStatementViewModel>();
        }
    }

    /// <summary>The partner's invoices: the sales or purchase invoice list narrowed to the partner.</summary>
    public Task NavigateToCariFaturalariAsync(int partnerId, bool isSupplier)
        => isSupplier
            ? OpenPartnerListAsync<Purchasing.PurchaseInvoicesViewModel>(partnerId)
            : OpenPartnerListAsync<SalesInvoicesViewModel>(partnerId);

    /// <summary>The partner's receipts and payment vouchers.</summary>
    public Task NavigateToCariMakbuzlariAsync(int partnerId, bool isSupplier)
        => OpenPartnerListAsync<PaymentReceiptsViewModel>(partnerId);

    /// <summary>
    /// Only lists that implement ICariyeGoreSuzulebilir are narrowed to the partner; any other list
    /// opens unfiltered.
    /// </summary>
    private async Task OpenPartnerListAsync<T>(int partnerId) where T : BaseViewModel
    {
        // The name is looked up before the page is resolved, so the list receives both id and name
        // in one call.
        var name = await PartnerNameAsync(partnerId);
        await OpenSubPageAsync<T>(async vm =>
        {
            if (vm is Base.ICariyeGoreSuzulebilir list) await list.CariyeGoreSuzAsync(partnerId, name);
        });
    }

    private async Task<string> PartnerNameAsync(int partnerId)
    {
        // A short-lived DbContext is created from the factory for each lookup and disposed by
        // await using when the method returns.
        var factory = _serviceProvider.GetRequiredService<Microsoft.EntityFrameworkCore.IDbContextFactory<CYRIVIA.Infrastructure.Data.CyriviaDbContext>>();
        await using var context = await factory.CreateDbContextAsync();
        // Only CompanyName is selected; no matching partner, or a null name, gives an empty
        // string.
        return await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(
            context.BusinessPartners.Where(p => p.Id == partnerId).Select(p => p.CompanyName)) ?? string.Empty;
    }
}
