/*
 * Defines the main view model's navigation commands. There is one command for each screen in the
 * customer, supplier, inventory, purchasing, sales, dispatch, fleet and production areas. Each
 * method carries the toolkit's RelayCommand attribute, which generates a bindable command property
 * named after the method, with any Async suffix dropped and Command appended. Every synchronous
 * method makes one call to the shared _navigationService and passes the target view only as the
 * generic type argument. Three methods are asynchronous: after navigating, they resolve a view
 * model through ServiceLocator and await its InitializeAsync, so their generated commands are
 * async commands.
 */
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Views.CustomerManagement;
using CYRIVIA.Desktop.Views.ProductManagement;
using CYRIVIA.Desktop.Views.SupplierManagement;
using CYRIVIA.Desktop.Views.OrderInventory;
using CYRIVIA.Desktop.Views.PurchasingManagement;
using CYRIVIA.Desktop.Views.SalesManagement;
using CYRIVIA.Desktop.Views.DispatchLogisticsManagement;
using CYRIVIA.Desktop.Views.FinanceManagement;
using CYRIVIA.Desktop.Views.FleetManagement;
using CYRIVIA.Desktop.Views.ProductionManagement;
using CYRIVIA.Desktop.Views.Common;

namespace CYRIVIA.Desktop.ViewModels
{
    public partial class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// The generated NavigateToCustomersCommand takes no parameter and has no CanExecute
        /// condition, so it is always enabled; it finishes as soon as NavigateTo returns.
        /// </summary>
        [RelayCommand]
        private void NavigateToCustomers()
        {
            // Only the view type is passed, so the target screen gets no selected record or other
            // context from this call. Any data it shows has to come from its own loading.
            _navigationService.NavigateTo<CustomerManagementView>();
        }

        /// <summary>
        /// The remaining customer commands follow the same pattern. Each adds a property such as
        /// NavigateToCustomerContactsCommand, and renaming a method renames that property for
        /// anything bound to it.
        /// </summary>
        [RelayCommand]
        private void NavigateToCustomerContacts()
        {
            _navigationService.NavigateTo<CustomerContactsView>();
        }

        [RelayCommand]
        private void NavigateToCustomerCredit()
        {
            _navigationService.NavigateTo<CustomerCreditView>();
        }

        [RelayCommand]
        private void NavigateToCustomerPaymentTerms()
        {
            _navigationService.NavigateTo<CustomerPaymentTermsView>();
        }

        [RelayCommand]
        private void NavigateToCustomerNotes()
        {
            _navigationService.NavigateTo<CustomerNotesView>();
        }

        [RelayCommand]
        private void NavigateToCustomerAddresses()
        {
            _navigationService.NavigateTo<CustomerAddressesView>();
        }

        [RelayCommand]
        private void NavigateToCustomerEInvoice()
        {
            _navigationService.NavigateTo<CustomerEInvoiceView>();
        }

        [RelayCommand]
        private void NavigateToProductLists()
        {
            // The product lists screen is reached from among the customer commands. Its view is
            // named with the full Views.ProductManagement namespace, which is also imported above,
            // so both forms resolve to the same type.
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.ProductManagement.ProductListsManagementView>();
        }

        [RelayCommand]
        private void NavigateToCustomerBranches()
        {
            _navigationService.NavigateTo<CustomerBranchesView>();
        }

        /// <summary>
        /// Adding a screen to this group only needs another private parameterless method with the
        /// attribute; the toolkit supplies the command property.
        /// </summary>
        [RelayCommand]
        private void NavigateToCustomerCodeManagement()
        {
            _navigationService.NavigateTo<CustomerCodeManagementView>();
        }

        // ========================================
        // SUPPLIER MANAGEMENT NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToSuppliers()
        {
            // Supplier screens mirror the customer set (contacts, addresses, notes, e-invoice,
            // credit), each as its own view type with a single navigation call.
            _navigationService.NavigateTo<SupplierManagementView>();
        }

        [RelayCommand]
        private void NavigateToSupplierEvaluations()
        {
            _navigationService.NavigateTo<SupplierEvaluationsView>();
        }

        [RelayCommand]
        private void NavigateToSupplierPerformance()
        {
            _navigationService.NavigateTo<SupplierPerformanceView>();
        }

        [RelayCommand]
        private void NavigateToSupplierContacts()
        {
            _navigationService.NavigateTo<SupplierContactsView>();
        }

        [RelayCommand]
        private void NavigateToSupplierAddresses()
        {
            _navigationService.NavigateTo<SupplierAddressesView>();
        }

        [RelayCommand]
        private void NavigateToSupplierNotes()
        {
            _navigationService.NavigateTo<SupplierNotesView>();
        }

        [RelayCommand]
        private void NavigateToSupplierEInvoice()
        {
            _navigationService.NavigateTo<SupplierEInvoiceView>();
        }

        [RelayCommand]
        private void NavigateToSupplierCredit()
        {
            _navigationService.NavigateTo<SupplierCreditView>();
        }

        // ========================================
        // ORDER & INVENTORY NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToInventory()
        {
            // Order and inventory commands cover stock, warehouses, transactions, counts,
            // transfers, lots, shelf life, barcodes and receiving.
            _navigationService.NavigateTo<InventoryManagementView>();
        }

        [RelayCommand]
        private void NavigateToWarehouses()
        {
            _navigationService.NavigateTo<WarehousesManagementView>();
        }

        [RelayCommand]
        private void NavigateToWarehouseLocations()
        {
            _navigationService.NavigateTo<WarehouseLocationsView>();
        }

        [RelayCommand]
        private void NavigateToInventoryTransactions()
        {
            _navigationService.NavigateTo<InventoryTransactionsView>();
        }

        [RelayCommand]
        private void NavigateToStockCounts()
        {
            _navigationService.NavigateTo<StockCountsView>();
        }

        [RelayCommand]
        private void NavigateToStockTransfers()
        {
            _navigationService.NavigateTo<StockTransfersView>();
        }

        [RelayCommand]
        private void NavigateToDispatchPreparation()
        {
            // DispatchPreparationView lives in Views.InventoryManagement, which has no using
            // directive in this file, so the type must be written with its full namespace.
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.InventoryManagement.DispatchPreparationView>();
        }

        [RelayCommand]
        private void NavigateToProductionTransferRequests()
        {
            _navigationService.NavigateTo<ProductionTransferRequestsView>();
        }

        [RelayCommand]
        private void NavigateToLotManagement()
        {
            _navigationService.NavigateTo<LotManagementView>();
        }

        [RelayCommand]
        private void NavigateToShelfLife()
        {
            _navigationService.NavigateTo<ShelfLifeView>();
        }

        [RelayCommand]
        private void NavigateToBarcodeOperations()
        {
            _navigationService.NavigateTo<BarcodeOperationsView>();
        }

        [RelayCommand]
        private void NavigateToProductionReceiving()
        {
            _navigationService.NavigateTo<ProductionReceivingView>();
        }

        [RelayCommand]
        private void NavigateToIadeMalKabulu()
        {
            // Like its neighbours, this command navigates by type only and passes no arguments.
            _navigationService.NavigateTo<IadeMalKabuluView>();
        }

        // ========================================
        // PURCHASING MANAGEMENT NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToPurchaseOrders()
        {
            _navigationService.NavigateTo<PurchaseOrdersView>();
        }

        [RelayCommand]
        private void NavigateToPurchaseRequests()
        {
            _navigationService.NavigateTo<PurchaseRequestsView>();
        }

        /// <summary>
        /// Because the name ends in Async, the toolkit names the generated command
        /// NavigateToPurchaseQuotationsCommand. As an async command it reports CanExecute false
        /// while an earlier run is still awaiting, so repeated clicks do not start overlapping
        /// initializations.
        /// </summary>
        [RelayCommand]
        private async Task NavigateToPurchaseQuotationsAsync()
        {
            // Navigation is requested first, so InitializeAsync below starts only after NavigateTo
            // has returned.
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.PurchasingManagement.PurchaseQuotationsView>();
            // The view model is fetched from ServiceLocator on each run rather than kept in a
            // field. Whether it is the same instance the view uses depends on how the type is
            // registered there.
            var purchaseQuotationsViewModel = ServiceLocator.GetService<CYRIVIA.Desktop.ViewModels.PurchasingManagement.PurchaseQuotationsViewModel>();
            // If InitializeAsync throws, the exception surfaces through the generated async
            // command after navigation has already happened.
            await purchaseQuotationsViewModel.InitializeAsync();
        }

        [RelayCommand]
        private void NavigateToGoodsReceipts()
        {
            _navigationService.NavigateTo<GoodsReceiptsView>();
        }

        /// <summary>
        /// This method has no Async suffix, but it still returns Task, so the toolkit generates an
        /// async command named NavigateToCreateGoodsReceiptCommand.
        /// </summary>
        [RelayCommand]
        private async Task NavigateToCreateGoodsReceipt()
        {
            // As with purchase quotations, the order is navigate, then resolve, then initialize.
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.PurchasingManagement.CreateGoodsReceiptView>();
            var createGoodsReceiptViewModel = ServiceLocator.GetService<CYRIVIA.Desktop.ViewModels.PurchasingManagement.CreateGoodsReceiptViewModel>();
            // Awaiting here keeps the command busy, and so disabled, until initialization
            // completes.
            await createGoodsReceiptViewModel.InitializeAsync();
        }

        [RelayCommand]
        private void NavigateToPurchaseInvoices()
        {
            _navigationService.NavigateTo<PurchaseInvoicesView>();
        }

        // ========================================
        // SALES MANAGEMENT NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToSalesOrders()
        {
            _navigationService.NavigateTo<SalesOrdersView>();
        }

        /// <summary>
        /// Sales order creation is the third command that initializes its view model after
        /// navigating. The other sales screens below only navigate.
        /// </summary>
        [RelayCommand]
        private async Task NavigateToCreateSalesOrder()
        {
            // The view type is fully qualified even though Views.SalesManagement is imported; the
            // generic argument is the same type either way.
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.SalesManagement.CreateSalesOrderView>();
            var createSalesOrderViewModel = ServiceLocator.GetService<CYRIVIA.Desktop.ViewModels.SalesManagement.CreateSalesOrderViewModel>();
            // The command stays in its executing state until this initialization task completes.
            await createSalesOrderViewModel.InitializeAsync();
        }

        [RelayCommand]
        private void NavigateToSalesQuotations()
        {
            _navigationService.NavigateTo<SalesQuotationsView>();
        }

        [RelayCommand]
        private void NavigateToSalesInvoices()
        {
            _navigationService.NavigateTo<SalesInvoicesView>();
        }

        [RelayCommand]
        private void NavigateToDeliveryNotes()
        {
            _navigationService.NavigateTo<DeliveryNotesView>();
        }

        // ========================================
        // DISPATCH LOGISTICS MANAGEMENT NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToDispatchLists()
        {
            // DispatchListsView is in Views.DispatchLogistics, not in the imported
            // Views.DispatchLogisticsManagement namespace, which is why it is named in full.
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.DispatchLogistics.DispatchListsView>();
        }

        // ========================================
        // CUSTOMER MANAGEMENT EXTENDED NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToCustomerDiscounts()
        {
            // Customer discounts and bank accounts sit apart from the first customer group but use
            // the identical single-call pattern.
            _navigationService.NavigateTo<CustomerDiscountsView>();
        }

        [RelayCommand]
        private void NavigateToCustomerBankAccounts()
        {
            _navigationService.NavigateTo<CustomerBankAccountsView>();
        }

        // ========================================
        // SUPPLIER MANAGEMENT EXTENDED NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToSupplierBankAccounts()
        {
            // The supplier bank accounts screen follows the same rule as the customer one:
            // navigation by view type alone.
            _navigationService.NavigateTo<SupplierBankAccountsView>();
        }

        // ========================================
        // FLEET MANAGEMENT NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToVehicles()
        {
            // Fleet commands open the vehicle and driver screens.
            _navigationService.NavigateTo<VehiclesView>();
        }

        [RelayCommand]
        private void NavigateToDrivers()
        {
            _navigationService.NavigateTo<DriversView>();
        }

        // ========================================
        // PRODUCTION MANAGEMENT NAVIGATION COMMANDS
        // ========================================

        [RelayCommand]
        private void NavigateToProductionLines()
        {
            // The first three production views are written with the Views.ProductionManagement
            // namespace. The later production views are named without a namespace and must resolve
            // through one of the imported namespaces.
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.ProductionManagement.ProductionLinesManagementView>();
        }

        [RelayCommand]
        private void NavigateToBillOfMaterials()
        {
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.ProductionManagement.BillOfMaterialsManagementView>();
        }

        [RelayCommand]
        private void NavigateToProductionOrders()
        {
            _navigationService.NavigateTo<CYRIVIA.Desktop.Views.ProductionManagement.ProductionOrdersManagementView>();
        }

        [RelayCommand]
        private void NavigateToProductionGroups()
        {
            _navigationService.NavigateTo<ProductionGroupsView>();
        }

        [RelayCommand]
        private void NavigateToProductionBatches()
        {
            _navigationService.NavigateTo<ProductionBatchesView>();
        }

        [RelayCommand]
        private void NavigateToProductionPlan()
        {
            // This is the last command in the file. Like the other synchronous commands it has no
            // CanExecute condition and does no initialization after navigating.
            _navigationService.NavigateTo<ProductionPlanView>();
        }
    }
}
