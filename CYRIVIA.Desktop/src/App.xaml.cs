/*
 * Starts the WPF desktop client. The constructor fixes the tr-TR culture and the Npgsql timestamp
 * switch, then builds a generic host. That host's configuration can take the connection string
 * from a per-user store, and it registers services, view models and windows in a single container.
 * OnStartup takes a single-instance lock, hooks the global exception handlers, starts the host
 * behind a splash window, shows the login window and hands database preparation to a background
 * task published as StartupReadyTask. A successful login loads permissions, swaps the login window
 * for the singleton MainWindow and launches background jobs. Escaping exceptions are appended to a
 * crash log and shown in message boxes, and OnExit stops and disposes the host.
 */
using System.Windows;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Application.Interfaces.Production;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Application.Interfaces.Quality;
using CYRIVIA.Application.Interfaces.Accounting;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Infrastructure;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Services.AddressResolution;
using CYRIVIA.Desktop.Services.Api;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Desktop.ViewModels.SysAdmin;
using MDM = CYRIVIA.Desktop.ViewModels.MDM;
using HR = CYRIVIA.Desktop.ViewModels.HR;
using Customer = CYRIVIA.Desktop.ViewModels.Customer;
using Supplier = CYRIVIA.Desktop.ViewModels.Supplier;
using Warehouse = CYRIVIA.Desktop.ViewModels.Warehouse;
using Purchasing = CYRIVIA.Desktop.ViewModels.Purchasing;
using Sales = CYRIVIA.Desktop.ViewModels.Sales;
using Logistics = CYRIVIA.Desktop.ViewModels.Logistics;
using Production = CYRIVIA.Desktop.ViewModels.Production;
using Quality = CYRIVIA.Desktop.ViewModels.Quality;
using Maintenance = CYRIVIA.Desktop.ViewModels.Maintenance;
using CRM = CYRIVIA.Desktop.ViewModels.CRM;
using Project = CYRIVIA.Desktop.ViewModels.Project;
using Integration = CYRIVIA.Desktop.ViewModels.Integration;
using Accounting = CYRIVIA.Desktop.ViewModels.Accounting;
using Document = CYRIVIA.Desktop.ViewModels.Document;
using Notification = CYRIVIA.Desktop.ViewModels.Notification;
using Communication = CYRIVIA.Desktop.ViewModels.Communication;
using Finance = CYRIVIA.Desktop.ViewModels.Finance;
using Reports = CYRIVIA.Desktop.ViewModels.Reports;
using CYRIVIA.Desktop.Views;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The host is built once in the constructor. Its Services provider is the only container this
    /// class resolves from; the root provider is used directly, except in PrepareDatabaseAsync,
    /// which opens its own scopes. OnExit stops and disposes it.
    /// </summary>
    private readonly IHost _host;
    /// <summary>
    /// Held in a static field so the Mutex object, and with it the named lock, stays referenced for
    /// the whole process once OnStartup has created it. It is never released explicitly in this
    /// class.
    /// </summary>
    private static Mutex? _tekOrnekMutex;

    /// <summary>
    /// Order matters here. The AppContext switch must be set before Npgsql is first used. The
    /// culture overrides come before any element is created. The host must be built before the last
    /// two statements, because both resolve services from _host.Services. An exception from
    /// Build(), such as a missing appsettings.json, is not caught here and stops the App from being
    /// constructed.
    /// </summary>
    public App()
    {
        // Npgsql legacy timestamp davranışı: Kind=Local DateTime'lar
        // `timestamp without time zone` olarak UTC'ye dönüştürülmeden yazılır.
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        // Tarih/sayı/para biçimleri tüm bağlamalarda tutarlı olsun diye
        // varsayılan dil tr-TR.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage("tr-TR")));
        // TextElement (<Run>/<Span>) bir FrameworkContentElement'tir — FrameworkElement
        // override'ı bunları kapsamaz; aynı tr-TR override'ı TextElement için de yapılır.
        try
        {
            // Kept in its own try so that a failed override only loses tr-TR formatting for text
            // elements; the thread cultures and the host below are still set up.
            FrameworkContentElement.LanguageProperty.OverrideMetadata(
                typeof(System.Windows.Documents.TextElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage("tr-TR")));
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[KÜLTÜR] TextElement dil override edilemedi — <Run> bağlamaları en-US biçimlenecek: {ex.Message}");
        }
        // Thread geneli varsayılanlar: await sonrası sürekliliklerde de tr-TR geçerli olsun.
        var trTr = new System.Globalization.CultureInfo("tr-TR");
        // The default cultures apply to threads that have no culture of their own, including
        // thread-pool threads that run Task.Run bodies and await continuations. Under tr-TR,
        // 1234.5 formats as "1.234,5" and the decimal separator for parsing is a comma.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture   = trTr;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = trTr;
        // The thread running this constructor already existed when the defaults were set, so the
        // defaults do not reach it and its culture is assigned directly.
        System.Threading.Thread.CurrentThread.CurrentCulture   = trTr;
        System.Threading.Thread.CurrentThread.CurrentUICulture = trTr;

        // The executable's folder, captured once, so appsettings.json is looked up beside the
        // binaries and not in whatever the current working directory happens to be.
        var basePath = AppDomain.CurrentDomain.BaseDirectory;
        _host = Host.CreateDefaultBuilder()
            .ConfigureAppConfiguration((context, config) =>
            {
                // The base path is set inside the callback, so it applies to the JSON file added
                // on the next line.
                config.SetBasePath(basePath);
                // optional: false makes Build() throw when the file is missing. reloadOnChange
                // lets configuration readers see edits to the file while the app runs.
                config.AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

                // Kullanıcı-yerel bağlantı ayarı varsa appsettings.json'daki
                // bağlantı dizesinin yerine geçer.
                ConnectionSettingsStore.PgNormallestir();
                var bagli = ConnectionSettingsStore.Yukle();
                // The per-user value is used only when a record was loaded and both Server and
                // Database are non-empty. If either is null or empty, DefaultConnection keeps
                // whatever the earlier sources, including appsettings.json, provide.
                if (bagli != null && !string.IsNullOrEmpty(bagli.Server) && !string.IsNullOrEmpty(bagli.Database))
                {
                    // The in-memory source is added after the JSON file, and later configuration
                    // sources win for the same key. "ConnectionStrings:DefaultConnection" is the
                    // key that GetConnectionString("DefaultConnection") reads.
                    config.AddInMemoryCollection(new Dictionary<string, string?>
                    {
                        ["ConnectionStrings:DefaultConnection"] = ConnectionSettingsStore.BaglantiDizesi(bagli),
                    });
                }
            })
            .ConfigureServices((context, services) =>
            {
                // Runs during Build(), still inside the constructor, with the configuration
                // assembled above. AddInfrastructure therefore already sees the overridden
                // connection string.
                ConfigureServices(context.Configuration, services);
            })
            .Build();

        // İşlem günlüğü — host kurulur kurulmaz bağlanır.
        Infrastructure.Services.SystemAdmin.IslemGunlugu.Baslat(
            new CYRIVIA.Desktop.Services.DesktopCurrentUserProvider(_host.Services),
            _host.Services.GetRequiredService<IDbContextFactory<CyriviaDbContext>>());

        // Google Maps anahtarı sistem ayarlarından okunur.
        Infrastructure.Services.GoogleMapsAnahtari.AyarDeposu = _host.Services.GetRequiredService<Infrastructure.Services.SystemAdmin.ISistemAyarDeposu>();
    }

    /// <summary>
    /// Fills the container. Singletons live for the host's lifetime, transients are new on every
    /// resolve, and scoped services are one per scope. For a service type registered more than
    /// once, GetRequiredService returns the last registration. So anything registered both by
    /// AddInfrastructure and again below resolves to the entry below.
    /// </summary>
    private void ConfigureServices(IConfiguration configuration, IServiceCollection services)
    {
        // Infrastructure layer
        services.AddInfrastructure(configuration);

        // Desktop servisleri
        services.AddSingleton<INavigationService, NavigationService>();
        // Most desktop services are singletons, so every window and view model that injects them
        // shares one instance and its state for the whole session.
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<CYRIVIA.Desktop.Services.INavigationContext, CYRIVIA.Desktop.Services.NavigationContext>();
        // Registered by concrete type, not by interface. OnStartup resolves it and calls
        // Initialize before the login window is created.
        services.AddSingleton<ThemeService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddSingleton<CYRIVIA.Desktop.Services.IAuthorizationService, AuthorizationService>();
        // This is the container's copy of the provider. The constructor separately news up a
        // DesktopCurrentUserProvider for IslemGunlugu.Baslat, so those are two distinct objects
        // built over the same service provider.
        services.AddSingleton<CYRIVIA.Infrastructure.Identity.ICurrentUserProvider, CYRIVIA.Desktop.Services.DesktopCurrentUserProvider>();
        services.AddSingleton<IGeocodingService, CYRIVIA.Infrastructure.Services.GeocodingService>();
        services.AddSingleton<CYRIVIA.Application.Interfaces.IDepotLocationService, CYRIVIA.Infrastructure.Services.DepotLocationService>();
        // Registered as a class with no interface, so consumers must ask for
        // RouteOptimizationService itself.
        services.AddSingleton<CYRIVIA.Infrastructure.Services.RouteOptimizationService>();
        services.AddSingleton<CYRIVIA.Desktop.Services.INotificationService, CYRIVIA.Desktop.Services.NotificationService>();
        services.AddSingleton<CYRIVIA.Desktop.Services.IImageCacheService, CYRIVIA.Desktop.Services.ImageCacheService>();
        services.AddSingleton<CYRIVIA.Desktop.Services.ICustomerDocumentService, CYRIVIA.Desktop.Services.CustomerDocumentService>();
        services.AddSingleton<CYRIVIA.Desktop.Services.ICheckDocumentService, CYRIVIA.Desktop.Services.CheckDocumentService>();
        services.AddSingleton<ITaxPlateExtractionService, TaxPlateExtractionService>();
        services.AddSingleton<IPostalCodeService, PostalCodeService>();
        // Transient, unlike its singleton neighbours: every consumer gets its own
        // AddressResolutionService instance.
        services.AddTransient<IAddressResolutionService, AddressResolutionService>();
        services.AddSingleton<IUserMenuFavoritesService, UserMenuFavoritesService>();
        // MDM / Sales servisleri
        services.AddScoped<CYRIVIA.Application.Interfaces.ICustomerCodeGenerator, CYRIVIA.Infrastructure.Services.MDM.CustomerCodeGenerator>();
        // The domain services from here on are scoped. Resolved inside a scope they are shared by
        // everything in that scope and disposed with it.
        services.AddScoped<ISalesOrderService, CYRIVIA.Infrastructure.Services.Sales.SalesOrderService>();
        services.AddScoped<IDeliveryNoteService, CYRIVIA.Infrastructure.Services.Sales.DeliveryNoteService>();
        services.AddScoped<IDispatchListService, CYRIVIA.Infrastructure.Services.Sales.DispatchListService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.System.ICodeSequenceService, CYRIVIA.Infrastructure.Services.Core.CodeSequenceService>();
        services.AddScoped<ISalesInvoiceService, CYRIVIA.Infrastructure.Services.Sales.SalesInvoiceService>();
        services.AddScoped<ICustomerDiscountService, CYRIVIA.Infrastructure.Services.Sales.CustomerDiscountService>();
        services.AddScoped<IFefoLotSelectionService, CYRIVIA.Infrastructure.Services.Sales.FefoLotSelectionService>();
        services.AddScoped<IShippingService, CYRIVIA.Infrastructure.Services.Sales.ShippingService>();
        services.AddScoped<ICreditService, CYRIVIA.Infrastructure.Services.Sales.CreditService>();
        services.AddScoped<IPriceService, CYRIVIA.Infrastructure.Services.MDM.PriceService>();
        // Üretim/stok servisleri
        services.AddScoped<IProductionStockService, CYRIVIA.Infrastructure.Services.Production.ProductionStockService>();
        services.AddScoped<IPackagingStockService, CYRIVIA.Infrastructure.Services.Production.PackagingStockService>();
        services.AddScoped<IBOMService, CYRIVIA.Infrastructure.Services.Production.BOMService>();
        services.AddScoped<IProductLineageService, CYRIVIA.Infrastructure.Services.Production.ProductLineageService>();
        services.AddScoped<IProductionOrderService, CYRIVIA.Infrastructure.Services.Production.ProductionOrderService>();
        services.AddScoped<IMRPService, CYRIVIA.Infrastructure.Services.Production.MRPService>();
        services.AddScoped<IPackagingOrderService, CYRIVIA.Infrastructure.Services.Production.PackagingOrderService>();
        services.AddScoped<IPlanReleaseService, CYRIVIA.Infrastructure.Services.Production.PlanReleaseService>();
        services.AddScoped<IProductionCompletionService, CYRIVIA.Infrastructure.Services.Production.ProductionCompletionService>();
        services.AddScoped<IRoutingService, CYRIVIA.Infrastructure.Services.Production.RoutingService>();
        services.AddScoped<IWorkCenterService, CYRIVIA.Infrastructure.Services.Production.WorkCenterService>();
        services.AddScoped<IOEEService, CYRIVIA.Infrastructure.Services.Production.OEEService>();
        services.AddScoped<IInventoryService, CYRIVIA.Infrastructure.Services.Warehouse.InventoryService>();
        services.AddScoped<IWarehouseReceivingService, CYRIVIA.Infrastructure.Services.Warehouse.WarehouseReceivingService>();
        services.AddScoped<IStockTransferService, CYRIVIA.Infrastructure.Services.Warehouse.StockTransferService>();
        services.AddScoped<IStockCountService, CYRIVIA.Infrastructure.Services.Warehouse.StockCountService>();
        services.AddScoped<ILocationTransferService, CYRIVIA.Infrastructure.Services.Warehouse.LocationTransferService>();
        services.AddScoped<IWarehouseZoneResolver, CYRIVIA.Infrastructure.Services.Warehouse.WarehouseZoneResolver>();
        services.AddScoped<CYRIVIA.Infrastructure.Services.Warehouse.IReturnReceiptService, CYRIVIA.Infrastructure.Services.Warehouse.ReturnReceiptService>();
        services.AddScoped<CYRIVIA.Infrastructure.Services.Purchasing.IGoodsReceiptApprovalService, CYRIVIA.Infrastructure.Services.Purchasing.GoodsReceiptApprovalService>();
        services.AddScoped<IGoodsReceiptRollbackService, CYRIVIA.Infrastructure.Services.Purchasing.GoodsReceiptRollbackService>();
        services.AddScoped<CYRIVIA.Infrastructure.Services.Purchasing.IRequisitionApprovalService, CYRIVIA.Infrastructure.Services.Purchasing.RequisitionApprovalService>();
        services.AddScoped<CYRIVIA.Infrastructure.Services.Purchasing.IRequisitionOrderConversionService, CYRIVIA.Infrastructure.Services.Purchasing.RequisitionOrderConversionService>();
        services.AddScoped<CYRIVIA.Infrastructure.Services.Purchasing.IQuoteRequestLinkService, CYRIVIA.Infrastructure.Services.Purchasing.QuoteRequestLinkService>();
        services.AddScoped<CYRIVIA.Infrastructure.Services.Purchasing.IQuotationRevisionService, CYRIVIA.Infrastructure.Services.Purchasing.QuotationRevisionService>();
        services.AddScoped<CYRIVIA.Infrastructure.Services.Purchasing.IPurchaseHistoryLookupService, CYRIVIA.Infrastructure.Services.Purchasing.PurchaseHistoryLookupService>();
        services.AddScoped<CYRIVIA.Infrastructure.Services.Purchasing.IProductLinkMetadataService, CYRIVIA.Infrastructure.Services.Purchasing.ProductLinkMetadataService>();
        services.AddScoped<IQualityGateService, CYRIVIA.Infrastructure.Services.Quality.QualityGateService>();
        services.AddScoped<IQualityPhotoService, CYRIVIA.Infrastructure.Services.Quality.QualityPhotoService>();
        services.AddScoped<IAccountingPostingService, CYRIVIA.Infrastructure.Services.Accounting.AccountingPostingService>();
        services.AddScoped<IPaymentReceiptService, CYRIVIA.Infrastructure.Services.Finance.PaymentReceiptService>();
        services.AddScoped<IExpenseVoucherService, CYRIVIA.Infrastructure.Services.Finance.ExpenseVoucherService>();
        services.AddScoped<IValretorMigrationService, CYRIVIA.Infrastructure.Services.Migration.ValretorMigrationService>();

        // Barkod servisleri
        services.AddScoped<CYRIVIA.Application.Interfaces.MDM.IBarcodeAllocationService, CYRIVIA.Infrastructure.Services.MDM.BarcodeAllocationService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.MDM.IBarcodeGeneratorService, CYRIVIA.Infrastructure.Services.MDM.BarcodeGeneratorService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.MDM.IGs1DataAuditService, CYRIVIA.Infrastructure.Services.MDM.Gs1DataAuditService>();
        services.AddScoped<CYRIVIA.Application.Interfaces.MDM.IPackageBarcodeService, CYRIVIA.Infrastructure.Services.MDM.PackageBarcodeService>();

        // Registered under the interface type declared in the Admin namespace, so consumers must
        // request IDemoUretimSeeder from there.
        services.AddScoped<CYRIVIA.Infrastructure.Services.Admin.IDemoUretimSeeder, CYRIVIA.Infrastructure.Services.Admin.DemoUretimSeeder>();

        // ViewModels
        services.AddTransient<LoginViewModel>();
        // Singleton: every successful login assigns this same MainViewModel instance to
        // MainWindow.DataContext, so its state carries over from one login to the next.
        services.AddSingleton<MainViewModel>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<ProcessGuideViewModel>();
        services.AddTransient<InventoryViewModel>();
        services.AddTransient<UsersViewModel>();
        services.AddTransient<RolesViewModel>();
        services.AddTransient<PermissionsViewModel>();
        services.AddTransient<SystemSettingsViewModel>();
        services.AddTransient<CompaniesViewModel>();
        services.AddTransient<BranchesViewModel>();
        services.AddTransient<AuditLogsViewModel>();
        services.AddTransient<CodeSequencesViewModel>();
        services.AddTransient<DocumentTypesViewModel>();
        services.AddTransient<DataMigrationViewModel>();
        services.AddTransient<DataResetViewModel>();
        services.AddTransient<MenuManagementViewModel>();
        services.AddTransient<VersionUpdateViewModel>();
        services.AddTransient<ClientsViewModel>();
        services.AddTransient<SunucuYonetimiViewModel>();
        services.AddTransient<VpnYonetimiViewModel>();
        services.AddTransient<AddressResolutionViewModel>();

        // API Clients
        services.AddSingleton<CyriviaApiClientWpf>();

        // Update Service
        services.AddSingleton<UpdateService>();
        // One shared HttpClient for any container-built type that takes HttpClient in its
        // constructor.
        services.AddSingleton<System.Net.Http.HttpClient>();

        // MDM ViewModels
        services.AddTransient<MDM.ProductsViewModel>();
        services.AddTransient<MDM.ProductDetailViewModel>();
        services.AddTransient<MDM.EditProductViewModel>();
        services.AddTransient<MDM.PackageDefinitionWizardViewModel>();
        services.AddTransient<MDM.PalletLoadPlannerViewModel>();
        services.AddTransient<MDM.PalletLoadPlansViewModel>();
        services.AddTransient<MDM.PalletTypesViewModel>();
        services.AddTransient<MDM.ProductCategoriesViewModel>();
        services.AddTransient<MDM.UnitsViewModel>();
        services.AddTransient<MDM.BanksViewModel>();
        services.AddTransient<MDM.BrandsViewModel>();
        services.AddTransient<MDM.CurrenciesViewModel>();
        services.AddTransient<MDM.CountriesViewModel>();
        services.AddTransient<MDM.CitiesViewModel>();
        services.AddTransient<MDM.DistrictsViewModel>();
        services.AddTransient<MDM.TaxesViewModel>();
        services.AddTransient<MDM.PaymentTermsViewModel>();
        services.AddTransient<MDM.AccountingGroupsViewModel>();
        services.AddTransient<MDM.GeneralLedgerAccountsViewModel>();
        services.AddTransient<MDM.BusinessPartnersViewModel>();
        services.AddTransient<MDM.AllergensViewModel>();
        services.AddTransient<MDM.PriceListsViewModel>();
        services.AddTransient<MDM.PriceListDetailViewModel>();
        services.AddTransient<MDM.ProductBarcodesViewModel>();
        services.AddTransient<MDM.ProductPackagingViewModel>();
        services.AddTransient<MDM.ProductUnitConversionsViewModel>();
        services.AddTransient<MDM.ProductOPPViewModel>();
        services.AddTransient<MDM.ProductCostsViewModel>();
        services.AddTransient<MDM.DeliveryZonesViewModel>();
        services.AddTransient<MDM.BarcodePrefixesViewModel>();
        services.AddTransient<MDM.BrandBarcodeConfigViewModel>();
        services.AddTransient<MDM.BarcodeAuditViewModel>();
        services.AddTransient<MDM.ProductListManagementViewModel>();

        // HR ViewModels
        services.AddTransient<HR.DepartmentsViewModel>();
        services.AddTransient<HR.PositionsViewModel>();
        services.AddTransient<HR.EmployeesViewModel>();
        services.AddTransient<HR.ShiftDefinitionsViewModel>();
        services.AddTransient<HR.AttendanceViewModel>();
        services.AddTransient<HR.PayrollViewModel>();
        services.AddTransient<HR.LeaveManagementViewModel>();
        services.AddTransient<HR.ShiftScheduleViewModel>();
        services.AddTransient<HR.PublicHolidaysViewModel>();
        services.AddTransient<HR.EmployeeDetailViewModel>();
        services.AddTransient<HR.PdksAttendanceViewModel>();
        services.AddTransient<HR.PdksManagementViewModel>();

        // Customer ViewModels
        services.AddTransient<Customer.CustomersViewModel>();
        services.AddTransient<Customer.CustomerContactsViewModel>();
        services.AddTransient<Customer.CustomerCreditViewModel>();
        services.AddTransient<Customer.CustomerNotesViewModel>();
        services.AddTransient<Customer.CustomerPaymentTermsViewModel>();
        services.AddTransient<Customer.CustomerAddressesViewModel>();
        services.AddTransient<Customer.CustomerEInvoiceViewModel>();
        services.AddTransient<Customer.ProductListsViewModel>();
        services.AddTransient<Customer.CustomerBranchesViewModel>();
        services.AddTransient<Customer.CustomerCodeManagementViewModel>();
        services.AddTransient<Customer.CustomerDetailViewModel>();
        services.AddTransient<Customer.CustomerEditViewModel>();
        services.AddTransient<Customer.CustomerBankAccountsViewModel>();

        // Supplier ViewModels
        services.AddTransient<Supplier.SuppliersViewModel>();
        services.AddTransient<Supplier.SupplierEvaluationsViewModel>();
        services.AddTransient<Supplier.SupplierPerformanceViewModel>();
        services.AddTransient<Supplier.SupplierContactsViewModel>();
        services.AddTransient<Supplier.SupplierAddressesViewModel>();
        services.AddTransient<Supplier.SupplierNotesViewModel>();
        services.AddTransient<Supplier.SupplierEInvoiceViewModel>();
        services.AddTransient<Supplier.SupplierCreditViewModel>();
        services.AddTransient<Supplier.SupplierDetailViewModel>();
        services.AddTransient<Supplier.SupplierEditViewModel>();
        services.AddTransient<Supplier.SupplierBankAccountsViewModel>();

        // Warehouse ViewModels
        services.AddTransient<Warehouse.WarehousesViewModel>();
        services.AddTransient<Warehouse.WarehouseLocationsViewModel>();
        services.AddTransient<Warehouse.InventoryLotsViewModel>();
        services.AddTransient<Warehouse.IadeMalKabuluViewModel>();
        services.AddTransient<Warehouse.InventoryTransactionsViewModel>();
        services.AddTransient<Warehouse.StockCountsViewModel>();
        services.AddTransient<Warehouse.EditStockCountViewModel>();
        services.AddTransient<Warehouse.StockCountScanViewModel>();
        services.AddTransient<Warehouse.StockTransfersViewModel>();
        services.AddTransient<Warehouse.LotManagementViewModel>();
        services.AddTransient<Warehouse.ShelfLifeViewModel>();
        services.AddTransient<Warehouse.DispatchPreparationViewModel>();
        services.AddTransient<Warehouse.BarcodeOperationsViewModel>();
        services.AddTransient<Warehouse.ProductionReceivingViewModel>();
        services.AddTransient<Warehouse.ProductionTransferRequestsViewModel>();
        services.AddTransient<Warehouse.CreateStockTransferViewModel>();
        services.AddTransient<Warehouse.CreateInventoryTransactionViewModel>();
        services.AddTransient<Warehouse.WarehouseDetailViewModel>();

        // Purchasing ViewModels
        services.AddTransient<Purchasing.PurchaseOrdersViewModel>();
        services.AddTransient<Purchasing.PurchaseRequisitionsViewModel>();
        services.AddTransient<Purchasing.GoodsReceiptsViewModel>();
        services.AddTransient<Purchasing.CreateGoodsReceiptViewModel>();
        services.AddTransient<Purchasing.PurchaseInvoicesViewModel>();
        services.AddTransient<Purchasing.CreatePurchaseOrderViewModel>();
        services.AddTransient<Purchasing.EditPurchaseOrderViewModel>();
        services.AddTransient<Purchasing.EditGoodsReceiptViewModel>();
        services.AddTransient<Purchasing.PurchaseRequisitionFormViewModel>();
        services.AddTransient<Purchasing.PurchaseQuotationsViewModel>();
        services.AddTransient<Purchasing.PurchaseQuotationFormViewModel>();
        services.AddTransient<Purchasing.QuotationComparisonViewModel>();
        services.AddTransient<Purchasing.CreatePurchaseInvoiceViewModel>();
        services.AddTransient<Purchasing.EditPurchaseInvoiceViewModel>();
        services.AddTransient<Purchasing.CompleteGoodsReceiptViewModel>();
        services.AddTransient<Purchasing.PurchaseOrderDetailViewModel>();
        services.AddTransient<Purchasing.GoodsReceiptDetailViewModel>();

        // Sales ViewModels
        services.AddTransient<Sales.SalesOrdersViewModel>();
        services.AddTransient<Sales.CreateSalesOrderViewModel>();
        services.AddTransient<Sales.BulkOrderImportViewModel>();
        services.AddTransient<Sales.BranchBulkOrderViewModel>();
        services.AddTransient<Sales.SalesQuotationsViewModel>();
        services.AddTransient<Sales.CreateSalesQuotationViewModel>();
        services.AddTransient<Sales.DeliveryNotesViewModel>();
        services.AddTransient<Sales.CreateDeliveryNoteViewModel>();
        services.AddTransient<Sales.DispatchListsViewModel>();
        services.AddTransient<Sales.DispatchWorkbenchViewModel>();
        services.AddTransient<Sales.DispatchListDetailViewModel>();
        services.AddTransient<Sales.LotSelectionDialogViewModel>();
        services.AddTransient<Sales.InvoiceLineEntryDialogViewModel>();
        // The Shared view models are registered inside the sales block; the namespace on the type
        // decides what is registered, not the block it sits in.
        services.AddTransient<ViewModels.Shared.ProductPickerDialogViewModel>();
        services.AddTransient<ViewModels.Shared.AddressFormViewModel>();
        services.AddTransient<Sales.SalesInvoicesViewModel>();
        services.AddTransient<Sales.CustomerDiscountsViewModel>();
        services.AddTransient<Sales.EditSalesOrderViewModel>();
        services.AddTransient<Sales.EditDeliveryNoteViewModel>();
        services.AddTransient<Sales.EditSalesInvoiceViewModel>();
        services.AddTransient<Sales.CreateSalesInvoiceViewModel>();
        services.AddTransient<Sales.SalesOrderDetailViewModel>();
        services.AddTransient<Sales.DeliveryNoteDetailViewModel>();
        services.AddTransient<Sales.SalesInvoiceDetailViewModel>();
        // A Purchasing view model registered among the sales entries; the Purchasing alias makes
        // it the same type family as the purchasing block above.
        services.AddTransient<Purchasing.PurchaseInvoiceDetailViewModel>();

        // Logistics ViewModels
        services.AddTransient<Logistics.VehiclesViewModel>();
        services.AddTransient<Logistics.DriversViewModel>();

        // Production ViewModels
        services.AddTransient<Production.ProductionLinesViewModel>();
        services.AddTransient<Production.BillOfMaterialsViewModel>();
        services.AddTransient<Production.ProductionOrdersViewModel>();
        services.AddTransient<Production.ProductionBatchesViewModel>();
        services.AddTransient<Production.ProductionPlanViewModel>();
        services.AddTransient<Production.ProductionTrackingViewModel>();
        services.AddTransient<Production.WorkCentersViewModel>();
        services.AddTransient<Production.RoutingsViewModel>();
        services.AddTransient<Production.OEEDashboardViewModel>();
        services.AddTransient<Production.OEERecordsViewModel>();
        services.AddTransient<Production.ProductionGroupsViewModel>();
        services.AddTransient<Production.PackagingOrdersViewModel>();
        services.AddTransient<Production.ProductionCostRatesViewModel>();
        services.AddTransient<Production.ProductionOrderLinesViewModel>();
        services.AddTransient<Production.PackagingOrderLinesViewModel>();
        services.AddTransient<Production.CreateEditBOMViewModel>();
        services.AddTransient<Production.CreateEditProductionOrderViewModel>();
        services.AddTransient<Production.CreateEditPackagingOrderViewModel>();
        services.AddTransient<Production.CreateEditProductionLineViewModel>();
        services.AddTransient<Production.CreateEditProductionGroupViewModel>();
        services.AddTransient<Production.CreateEditProductionBatchViewModel>();
        services.AddTransient<Production.CreateEditWorkCenterViewModel>();
        services.AddTransient<Production.CreateEditOEERecordViewModel>();
        services.AddTransient<Production.CreateEditProductionPlanViewModel>();
        services.AddTransient<Production.CreateEditRoutingViewModel>();
        services.AddTransient<Production.ShiftControlPanelViewModel>();
        services.AddTransient<Production.PlanMaterialRequirementsViewModel>();
        services.AddTransient<Production.ProductionOrderDetailViewModel>();
        services.AddTransient<Production.PackagingOrderDetailViewModel>();
        services.AddTransient<Production.BOMDetailViewModel>();
        services.AddTransient<Production.BOMFlowViewModel>();

        // Quality ViewModels
        services.AddTransient<Quality.QualityInspectionsViewModel>();
        services.AddTransient<Quality.NonConformancesViewModel>();
        services.AddTransient<Quality.CAPAsViewModel>();
        services.AddTransient<Quality.InspectionOrdersViewModel>();
        services.AddTransient<Quality.InspectionPlansViewModel>();
        services.AddTransient<Quality.QualityCallsViewModel>();
        services.AddTransient<Quality.CertificatesViewModel>();
        services.AddTransient<Quality.RecallViewModel>();
        services.AddTransient<Quality.PackagingQualityViewModel>();
        services.AddTransient<Quality.ProductionQualityViewModel>();

        // Maintenance ViewModels
        services.AddTransient<Maintenance.EquipmentViewModel>();
        services.AddTransient<Maintenance.WorkOrdersViewModel>();
        services.AddTransient<Maintenance.MaintenancePlansViewModel>();

        // CRM ViewModels
        services.AddTransient<CRM.LeadsViewModel>();
        services.AddTransient<CRM.OpportunitiesViewModel>();
        services.AddTransient<CRM.CampaignsViewModel>();
        services.AddTransient<CRM.ActivitiesViewModel>();

        // Project ViewModels
        services.AddTransient<Project.ProjectsViewModel>();
        services.AddTransient<Project.ProjectTasksViewModel>();

        // Integration ViewModels
        services.AddTransient<Integration.ExternalSystemsViewModel>();
        services.AddTransient<Integration.SyncJobsViewModel>();

        // Accounting ViewModels
        services.AddTransient<Accounting.LedgerAccountsViewModel>();
        services.AddTransient<Accounting.LedgerTransactionsViewModel>();
        services.AddTransient<Accounting.TrialBalanceViewModel>();
        services.AddTransient<Accounting.PostingViewModel>();
        services.AddTransient<Accounting.LedgerTransactionDetailViewModel>();
        services.AddTransient<Accounting.AccountLedgerStatementViewModel>();
        services.AddTransient<Accounting.SubLedgerReportViewModel>();
        services.AddTransient<Accounting.IncomeStatementViewModel>();
        services.AddTransient<Accounting.BalanceSheetViewModel>();
        services.AddTransient<Accounting.AgingReportViewModel>();
        services.AddTransient<Accounting.JournalIntegrityViewModel>();
        services.AddTransient<Accounting.SubLedgerReconciliationViewModel>();
        services.AddTransient<Accounting.RevenueCostMatchViewModel>();
        services.AddTransient<Accounting.PendingPostingViewModel>();
        services.AddTransient<Accounting.VatSummaryViewModel>();
        services.AddTransient<Accounting.AccountingPeriodsViewModel>();

        // Document ViewModels
        services.AddTransient<Document.DocumentsViewModel>();
        services.AddTransient<Document.DocumentCategoriesViewModel>();
        services.AddTransient<Document.DocumentTemplatesViewModel>();

        // Notification ViewModels
        services.AddTransient<Notification.NotificationsViewModel>();

        // Communication ViewModels
        services.AddTransient<Communication.UserNotificationsViewModel>();
        services.AddTransient<Communication.MessagesViewModel>();
        services.AddTransient<Communication.UserTasksViewModel>();

        // Finance ViewModels
        services.AddTransient<Finance.BankAccountsViewModel>();
        services.AddTransient<Finance.CustomerTransactionsViewModel>();
        services.AddTransient<Finance.SupplierTransactionsViewModel>();
        services.AddTransient<Finance.CustomerStatementViewModel>();
        services.AddTransient<Finance.SupplierStatementViewModel>();
        services.AddTransient<Finance.CashFlowViewModel>();
        services.AddTransient<Finance.ChecksViewModel>();
        services.AddTransient<Finance.ExchangeRatesViewModel>();
        // Kasa
        services.AddTransient<Finance.CashRegisterViewModel>();
        services.AddTransient<Finance.CashStatementViewModel>();
        services.AddTransient<Finance.PaymentReceiptsViewModel>();
        services.AddTransient<Finance.TransfersViewModel>();
        // Banka
        services.AddTransient<Finance.BankTransactionsViewModel>();
        services.AddTransient<Finance.BankStatementViewModel>();
        // Masraf Fişi / Borç-Alacak
        services.AddTransient<Finance.ExpenseVouchersViewModel>();
        services.AddTransient<Finance.ExpenseVouchersListViewModel>();
        services.AddTransient<Finance.CreateExpenseVoucherViewModel>();
        services.AddTransient<Finance.CreatePaymentReceiptViewModel>();
        services.AddTransient<Finance.PendingPosReceiptsViewModel>();
        services.AddTransient<Finance.BankAccountEditViewModel>();
        services.AddTransient<Finance.CreateTransferViewModel>();
        services.AddTransient<Finance.ChartOfAccountsViewModel>();
        services.AddTransient<Finance.JournalEntriesViewModel>();
        services.AddTransient<Finance.CostCentersViewModel>();

        // Reports ViewModels
        services.AddTransient<Reports.InventoryReportsViewModel>();
        services.AddTransient<Reports.SubstitutionReportViewModel>();
        services.AddTransient<Reports.SalesReportsViewModel>();
        services.AddTransient<Reports.ProductionReportsViewModel>();
        services.AddTransient<Reports.FinanceReportsViewModel>();
        services.AddTransient<Reports.ExecutiveDashboardViewModel>();

        // Integration ViewModels
        services.AddTransient<Integration.EInvoicesViewModel>();
        services.AddTransient<Integration.EDeliveryNotesViewModel>();
        services.AddTransient<Integration.ApiLogsViewModel>();
        services.AddTransient<Integration.IntegratorSettingsViewModel>();
        services.AddTransient<Integration.InboxEInvoicesViewModel>();
        services.AddTransient<Integration.EDocumentProductMatchesViewModel>();
        services.AddTransient<Integration.InboxEDespatchesViewModel>();
        services.AddTransient<Integration.OutboxEInvoicesViewModel>();
        services.AddTransient<Integration.OutboxEDespatchesViewModel>();
        services.AddTransient<Integration.OutboxSyncViewModel>();
        services.AddTransient<Integration.OutboxDespatchSyncViewModel>();
        services.AddTransient<Integration.Valretor2013SyncViewModel>();
        services.AddTransient<Integration.Valretor2013GelenSyncViewModel>();

        // Windows
        // LoginWindow Transient: her gösterimde yeni örnek alınır; kapatılmış
        // bir pencere yeniden açılamaz.
        services.AddTransient<LoginWindow>();
        // Singleton: every login resolves this same window object. Once it becomes MainWindow
        // under OnMainWindowClose, closing it ends the application.
        services.AddSingleton<MainWindow>();
    }

    /// <summary>
    /// Null until OnStartup reaches the Task.Run for PrepareDatabaseAsync. It stays null on the
    /// early-exit paths: a second instance, a resumed staged update, or an exception before that
    /// line. Readers must check for null before awaiting it.
    /// </summary>
    public static Task? StartupReadyTask { get; private set; }

    /// <summary>
    /// async void override running on the UI thread. Each await resumes there through the WPF
    /// synchronization context, so the window work after await _host.StartAsync() stays on the UI
    /// thread. Failures inside the main try are reported and end in Shutdown. On the success path,
    /// base.OnStartup runs last.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Tek-örnek kilidi: ikinci açılış kullanıcıya mesaj gösterip kapanır.
        _tekOrnekMutex = new Mutex(initiallyOwned: true, "Local\\CYRIVIA.Desktop.SingleInstance", out var ilkOrnek);
        if (!ilkOrnek)
        {
            // Exceptions from showing the box are ignored, so Shutdown below still runs.
            try
            {
                System.Windows.MessageBox.Show(
                    "CYRIVIA zaten çalışıyor. Lütfen açık olan pencereyi kullanın.",
                    "CYRIVIA ERP", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
            // Returns before any handler is hooked and before the host starts, so the second copy
            // exits without touching the database.
            Shutdown();
            return;
        }

        // Framework-level exception handling
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        // Register DataGrid row click behavior
        CYRIVIA.Desktop.Helpers.DataGridRowClickBehavior.Register();

        // Açılış adımları %TEMP%\CYRIVIA_boot.log dosyasına süreleriyle yazılır.
        var bootSw = Stopwatch.StartNew();
        // The log sits in the user's temp folder. WriteAllText replaces the previous content, so
        // the file only ever holds the latest launch.
        var bootLogPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CYRIVIA_boot.log");
        try
        {
            // The header carries the local wall-clock start time. The step lines after it carry
            // elapsed milliseconds from bootSw.
            System.IO.File.WriteAllText(bootLogPath,
                $"=== CYRIVIA açılış {DateTime.Now:yyyy-MM-dd HH:mm:ss} ==={System.Environment.NewLine}");
        }
        catch { /* log yazımı UI açılışını bloklamamalı */ }
        // Local function that captures bootSw and bootLogPath. Each call writes "[BOOT] <step>:
        // <elapsed>ms" to Trace and appends it to the file; for example, a call 840 ms after the
        // Stopwatch started writes "[BOOT] host start: 840ms". It is passed to
        // PrepareDatabaseAsync, so background steps are timed on the same clock.
        void BootLog(string step)
        {
            var line = $"[BOOT] {step}: {bootSw.ElapsedMilliseconds}ms";
            Trace.WriteLine(line);
            // A failed append is dropped; the Trace line above has already been written.
            try { System.IO.File.AppendAllText(bootLogPath, line + System.Environment.NewLine); }
            catch { }
        }

        // Splash kapanınca uygulama kapanmasın.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // Stays null if creating or showing the splash throws, which turns the later
        // bootSplash?.Close() calls into no-ops.
        SplashWindow? bootSplash = null;
        try
        {
            bootSplash = new SplashWindow();
            bootSplash.Show();
            BootLog("splash gösterildi");
        }
        catch { }
        try
        {
            // Starts the host's hosted services. The continuation comes back on the UI thread,
            // which the window code below depends on.
            await _host.StartAsync();
            BootLog("host start");
            CYRIVIA.Desktop.Services.UpdateService.CheckUpdateResultOnStartup();
            try
            {
                // When a staged update is resumed, OnStartup stops here: no login window is shown,
                // StartupReadyTask stays null and base.OnStartup is not called. An exception from
                // resolving or resuming is swallowed, and normal startup continues.
                if (_host.Services.GetRequiredService<UpdateService>().TryResumeStagedUpdate())
                    return;
            }
            catch { }
            // DB bağlantısını ısıtma ve Google Maps anahtarını çözme arka planda yapılır.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The warm-up uses its own context from the factory, disposed by await using,
                    // so it shares nothing with contexts the UI later opens.
                    await using var wctx = await _host.Services.GetRequiredService<IDbContextFactory<CyriviaDbContext>>().CreateDbContextAsync();
                    // Take(1).AnyAsync() sends one tiny query whose result is discarded. What
                    // matters is its side effect: a database connection is opened and the EF model
                    // is built before the first screen needs them.
                    await wctx.SystemSettings.Take(1).AnyAsync();
                }
                catch { /* yan görev boot'u durdurmaz */ }
                // Kept in a separate try from the query above, so the key is still resolved when
                // the database warm-up fails. GetService may return null; the value is passed
                // through unchanged.
                try { await CYRIVIA.Infrastructure.Services.GoogleMapsAnahtari.CozAsync(_host.Services.GetService<Microsoft.Extensions.Configuration.IConfiguration>()); }
                catch { /* yan görev boot'u durdurmaz */ }
            });
            // Called on the UI thread after the host has started and before the login window is
            // created.
            _host.Services.GetRequiredService<ThemeService>().Initialize();
            // The converter's static service is assigned before any window is created, so it is
            // already set when the first binding that uses the converter is built.
            CYRIVIA.Desktop.Converters.ImageUrlToSourceConverter.CacheService = _host.Services.GetRequiredService<IImageCacheService>();
            // On return, the login window is visible, is Current.MainWindow, and ShutdownMode is
            // OnMainWindowClose.
            ShowLoginWindow();
            BootLog("login gösterildi");

            // Safe only after ShowLoginWindow has made the login window MainWindow. Closing the
            // splash then cannot end the application, because it is no longer the main window.
            try { bootSplash?.Close(); } catch { }
            bootSplash = null;
            // Veritabanı hazırlığı giriş penceresi açıldıktan sonra arka planda yapılır.
            StartupReadyTask = Task.Run(() => PrepareDatabaseAsync(BootLog));
            // Raises the Startup event; reached only on the success path.
            base.OnStartup(e);
        }
        catch (Exception ex)
        {
            // The splash is closed first so that the error box below is not left beside a
            // lingering splash window.
            try { bootSplash?.Close(); } catch { }
            // Shows the outer message, the first inner message and the stack trace. Deeper inner
            // exceptions are not included.
            System.Windows.MessageBox.Show(
                $"Uygulama baslatilirken hata:\n\n{ex.Message}\n\n{ex.InnerException?.Message}\n\nStackTrace:\n{ex.StackTrace}",
                "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            // Needed because ShutdownMode may still be OnExplicitShutdown at this point, in which
            // case no window close would end the process.
            Shutdown();
        }
    }

    /// <summary>
    /// Runs in two phases, each with its own scope and DbContext. The first only checks
    /// connectivity and logs; exceptions from it are not caught here. The second seeds permissions
    /// and syncs employees to users, and its errors are caught. Two fire-and-forget warm-ups close
    /// the method.
    /// </summary>
    private async Task PrepareDatabaseAsync(Action<string> bootLog)
    {
        using (var preScope = _host.Services.CreateScope())
        {
            var factory = preScope.ServiceProvider.GetRequiredService<IDbContextFactory<CyriviaDbContext>>();
            await using var ctx = await factory.CreateDbContextAsync();
            // CanConnectAsync is only a probe here. When it returns false, nothing is logged and
            // the method continues to the second phase.
            if (await ctx.Database.CanConnectAsync())
            {
                bootLog("  DB bağlantı+şema-metadata hazır");
            }
        }

        bootLog("şema kontrolü");
        try
        {
            // A fresh scope and context, so nothing tracked during the first phase leaks into the
            // seeding steps.
            using var scope = _host.Services.CreateScope();
            var factory = scope.ServiceProvider.GetRequiredService<IDbContextFactory<CyriviaDbContext>>();
            await using var ctx = await factory.CreateDbContextAsync();
            // Seeding is attempted only when the database is reachable; an unreachable database
            // skips both steps without entering the catch.
            if (await ctx.Database.CanConnectAsync())
            {
                // The permission step runs before the employee-user sync, on the same context. The
                // sync runs only if this call returns normally, because a throw jumps straight to
                // the catch. Each result is appended to the boot log as text.
                var izinSonucu = await PermissionSeedService.EnsureAsync(ctx, CancellationToken.None);
                bootLog("izin garantileri (" + izinSonucu + ")");
                var senkronSonucu = await EmployeeUserSyncService.EnsureAsync(ctx, CancellationToken.None);
                bootLog("personel-kullanıcı senkronu (" + senkronSonucu + ")");
            }
        }
        catch (Exception)
        {
            // Any exception from the second phase ends here; it is logged only as skipped, and the
            // remaining warm-ups still run.
            bootLog("izin garantileri ATLANDI (DB hatası — açılış sürüyor)");
        }
        bootLog("seed atlandı (F8: DbSeeder söküldü — veri canlı PG'de)");

        // Not awaited. GetService returns null when no PdksDbContext factory is registered, and
        // that null is passed on as is. A faulted task that nobody observes can later reach
        // OnUnobservedTaskException.
        _ = Task.Run(() => CYRIVIA.Infrastructure.Services.Finance.BusinessDayHelper.WarmUpAsync(
            _host.Services.GetService<IDbContextFactory<CYRIVIA.Infrastructure.Pdks.Data.PdksDbContext>>(), CancellationToken.None));
        // The cleanup runs only when IslemGunlugu.Aktif is non-null.
        _ = Task.Run(() => CYRIVIA.Infrastructure.Services.SystemAdmin.IslemGunlugu.Aktif?.TrySaklamaTemizligiAsync());
    }

    /// <summary>
    /// Creates and shows a new login window each time it is called, at startup and after logout. It
    /// subscribes the success handler that swaps in the main window, makes the login window
    /// MainWindow, and switches ShutdownMode to OnMainWindowClose.
    /// </summary>
    private void ShowLoginWindow()
    {
        // LoginWindow is transient, so each call gets a new window with its own DataContext and
        // its own handler subscription.
        var loginWindow = _host.Services.GetRequiredService<LoginWindow>();

        // Login event handler
        var loginVm = (LoginViewModel)loginWindow.DataContext;
        // The handler hides, shows and closes windows, so LoginSuccessful must be raised on the UI
        // thread. Any exception inside it is caught below, and the login window is kept available.
        loginVm.LoginSuccessful += () =>
        {
            try
            {
                Console.WriteLine("[APP] LoginSuccessful event fired!");

                // Load permissions for current user
                var authService = _host.Services.GetRequiredService<CYRIVIA.Desktop.Services.IAuthService>();
                var authzService = _host.Services.GetRequiredService<CYRIVIA.Desktop.Services.IAuthorizationService>();

                // With no CurrentUser, permissions are not loaded, but the main window is still
                // shown.
                if (authService.CurrentUser != null)
                {
                    Console.WriteLine($"[APP] Loading permissions for user {authService.CurrentUser.Id}...");
                    // Blocks the handler until permissions are loaded. Running the load through
                    // Task.Run keeps its awaits from trying to resume on the UI thread that is
                    // waiting here. GetResult rethrows the load's exception unwrapped, which sends
                    // control to the catch before the main window is shown.
                    Task.Run(async () => await authzService.LoadPermissionsAsync(authService.CurrentUser.Id)).GetAwaiter().GetResult();
                    Console.WriteLine("[APP] Permissions loaded successfully");
                }

                // The window is hidden, not closed, because it is still MainWindow under
                // OnMainWindowClose and closing it now would shut the app down. It is closed only
                // after MainWindow has been reassigned.
                loginWindow.Hide();
                Console.WriteLine("[APP] Login window hidden");

                // The same singleton window on every login.
                var mainWindow = _host.Services.GetRequiredService<MainWindow>();
                Console.WriteLine("[APP] MainWindow resolved from DI");

                var mainViewModel = _host.Services.GetRequiredService<MainViewModel>();
                // The DataContext is reassigned on every login; MainViewModel is a singleton, so
                // it is the same object each time.
                mainWindow.DataContext = mainViewModel;
                Console.WriteLine("[APP] MainViewModel set as DataContext");

                // Must happen before loginWindow.Close() below. Otherwise closing the login window
                // would count as closing the main window.
                Current.MainWindow = mainWindow;
                mainWindow.Show();
                Console.WriteLine("[APP] MainWindow shown");

                // Read on the UI thread before the background jobs start, so the machine record
                // uses this login's user even if CurrentUser changes later.
                var loginUserId = authService.CurrentUser?.Id;
                var loginUserName = authService.CurrentUser?.Username;

                // İstemci makine kaydı — kendi DbContext'iyle, arka planda.
                _ = Task.Run(async () =>
                {
                    // Opens its own context because it runs on the thread pool. Any failure is
                    // swallowed, so it never reaches the UI or the crash log.
                    try
                    {
                        await using var ctx = await _host.Services.GetRequiredService<IDbContextFactory<CyriviaDbContext>>().CreateDbContextAsync();
                        await CYRIVIA.Infrastructure.Services.SystemAdmin.ClientMachineTracker.RecordLoginAsync(
                            ctx, "DESKTOP", Environment.MachineName, Environment.MachineName,
                            null, Environment.OSVersion.VersionString,
                            CYRIVIA.Desktop.Services.UpdateService.GetCurrentVersion(), loginUserId,
                            loginUserName, Environment.UserName);
                    }
                    catch { /* tracker hatası login akışını bloke etmez */ }
                });

                // Güncelleme kontrolü — 12 sn timeout.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var updateService = _host.Services.GetRequiredService<CYRIVIA.Desktop.Services.UpdateService>();
                        // The token cancels after 12 seconds. The resulting cancellation exception
                        // is caught below and only written to the console.
                        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                        var updateResult = await updateService.CheckForUpdateAsync(cts.Token);
                        // The pattern requires a non-null result with IsUpdateAvailable true and a
                        // non-null DownloadUrl; the extra check then rejects blank strings. For
                        // example, DownloadUrl "" matches the pattern but fails
                        // IsNullOrWhiteSpace, so no prompt appears.
                        if (updateResult is { IsUpdateAvailable: true, DownloadUrl: { } dlUrl } && !string.IsNullOrWhiteSpace(dlUrl))
                        {
                            // The dialog is a WPF window, so it is created on the UI thread
                            // through the dispatcher. mainWindow is the window captured from the
                            // handler above.
                            await Current.Dispatcher.InvokeAsync(() =>
                            {
                                var promptWindow = new CYRIVIA.Desktop.Views.Dialogs.UpdatePromptWindow { Owner = mainWindow };
                                var promptVm = new CYRIVIA.Desktop.ViewModels.Dialogs.UpdatePromptViewModel(updateService, updateResult, promptWindow);
                                promptWindow.DataContext = promptVm;
                                // ShowDialog blocks this dispatched callback until the prompt
                                // closes, so Result is final when it is read below.
                                promptWindow.ShowDialog();

                                if (promptVm.Result == CYRIVIA.Desktop.ViewModels.Dialogs.UpdatePromptResult.Exit)
                                {
                                    // Exit ends the whole application, not just the
                                    // dialog.
                                    Current.Shutdown();
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure of the check is only written to the console.
                        Console.WriteLine($"[APP] Güncelleme kontrolü atlandı: {ex.Message}");
                    }
                });

                // Bekleyen POS tahsilatı uyarısı — vadesi geçmiş kayıt varsa ADMIN rolüne bildirim.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var pendingRes = await _host.Services.GetRequiredService<IPaymentReceiptService>()
                            .GetPendingPosReceiptsAsync();
                        // Failed or empty results count as zero. For example, three pending
                        // receipts with two marked IsOverdue give overdue = 2, and one
                        // notification carrying that number is sent.
                        var overdue = pendingRes.IsSuccess && pendingRes.Data != null
                            ? pendingRes.Data.Count(p => p.IsOverdue) : 0;
                        // At most one notification per login, and only when something is overdue.
                        if (overdue > 0)
                        {
                            await _host.Services.GetRequiredService<CYRIVIA.Desktop.Services.INotificationService>()
                                .SendToRoleAsync("ADMIN", "POS Valör Kontrol Bekliyor",
                                    $"{overdue} POS tahsilatının bankaya geçişi (108→102) bekleniyor — 'Bekleyen POS Tahsilatları' sayfasından kontrol ediniz.",
                                    CYRIVIA.Domain.Entities.Notification.NotificationCategory.Finance,
                                    CYRIVIA.Domain.Entities.Notification.NotificationPriority.High);
                        }
                    }
                    catch { /* uyarı üretilemedi — ana akışı etkilemez */ }
                });

                // Görsel önbellek senkronu — arka planda.
                var imageCache = _host.Services.GetRequiredService<CYRIVIA.Desktop.Services.IImageCacheService>();
                // The service is resolved on the UI thread, and the sync runs on the thread pool
                // without being awaited.
                _ = Task.Run(() => imageCache.SyncAllAsync());

                // Safe now because MainWindow is the main window, so closing the login window does
                // not trigger OnMainWindowClose.
                loginWindow.Close();
                Console.WriteLine("[APP] Login window closed");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[APP] ERROR in LoginSuccessful: {ex.Message}");
                Console.WriteLine($"[APP] Stack: {ex.StackTrace}");
                // The user sees the message and stack trace; nothing from this path is written to
                // the crash log.
                System.Windows.MessageBox.Show($"Hata: {ex.Message}\n\n{ex.StackTrace}", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                // Main window not on screen: bring the login window back as MainWindow so the user can retry or close.
                if (Current.MainWindow?.IsVisible != true)
                {
                    // The login window was only hidden earlier, so it can be shown again; a closed
                    // WPF window cannot be reopened.
                    Current.MainWindow = loginWindow;
                    loginWindow.Show();
                }
            }
        };

        // Shown before it is assigned as MainWindow. ShutdownMode changes only after that, so no
        // intermediate state lets a window close end the app.
        loginWindow.Show();
        Current.MainWindow = loginWindow;

        // Ana pencere kapanınca uygulama kapanır.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }

    /// <summary>
    /// Çıkış sonrası giriş penceresini yeniden gösterir.
    /// </summary>
    public void ShowLoginWindowPublic()
    {
        // Each call builds a new login window with its own success handler and resets ShutdownMode
        // to OnMainWindowClose, so the login flow above runs the same way as at startup.
        ShowLoginWindow();
    }

    /// <summary>
    /// StopAsync is awaited before Dispose, so hosted services get their stop call before the
    /// container disposes their instances. base.OnExit runs after both.
    /// </summary>
    protected override async void OnExit(ExitEventArgs e)
    {
        await _host.StopAsync();
        _host.Dispose();
        base.OnExit(e);
    }

    // ---------- Exception handling ----------
    private static readonly string CrashLogPath = @"C:\temp\cyrivia_crash.log";

    /// <summary>
    /// Appends one block per exception: a timestamp, the source tag, the type, the message, two
    /// levels of inner messages and the stack trace. For Outer wrapping Mid wrapping Root, "Inner"
    /// shows Mid's message and "Inner Inner" shows Root's; deeper levels are not written. I/O
    /// failures are swallowed, so an exception handler never throws from here.
    /// </summary>
    private void LogException(string source, Exception ex)
    {
        try
        {
            // The folder of the fixed crash log path. It is created when missing, so the append
            // below has somewhere to write.
            var dir = System.IO.Path.GetDirectoryName(CrashLogPath);
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir!);
            }
            var logContent = $@"
================================================================================
[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {source}
--------------------------------------------------------------------------------
Exception Type: {ex.GetType().FullName}
Message: {ex.Message}
Inner Exception: {ex.InnerException?.Message}
Inner Inner: {ex.InnerException?.InnerException?.Message}
Stack Trace:
{ex.StackTrace}
================================================================================
";
            // Appends, so repeated crashes accumulate in one file across runs.
            System.IO.File.AppendAllText(CrashLogPath, logContent);
        }
        catch { }
    }

    /// <summary>
    /// Handles exceptions thrown on the UI dispatcher. Setting Handled to true keeps the
    /// application running after the box is dismissed, instead of letting WPF terminate it.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LogException("DISPATCHER", e.Exception);
        System.Windows.MessageBox.Show(
            $"Beklenmeyen bir hata oluştu:\n\n{e.Exception.GetType().Name}: {e.Exception.Message}\n\nInner: {e.Exception.InnerException?.Message}\n\nLog: {CrashLogPath}",
            "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }

    /// <summary>
    /// This event is raised from the finalizer thread, so the message box is marshalled to the UI
    /// thread. Dispatcher.Invoke blocks the raising thread until the box closes. e.Exception is an
    /// AggregateException, which is why the inner message is shown when one exists.
    /// </summary>
    private void OnUnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        LogException("UNOBSERVED_TASK", e.Exception);
        e.SetObserved();
        Dispatcher.Invoke(() =>
        {
            System.Windows.MessageBox.Show(
                $"Async işlemde hata oluştu:\n\n{e.Exception.GetType().Name}: {e.Exception.InnerException?.Message ?? e.Exception.Message}\n\nLog: {CrashLogPath}",
                "Async Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
        });
    }

    /// <summary>
    /// The runtime ends the process after this event, which is what the message tells the user.
    /// When ExceptionObject is not an Exception, nothing is logged and the type and message in the
    /// box are blank.
    /// </summary>
    private void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            LogException("UNHANDLED", ex);
        }
        System.Windows.MessageBox.Show(
            $"Kritik hata oluştu:\n\n{(e.ExceptionObject as Exception)?.GetType().Name}: {(e.ExceptionObject as Exception)?.Message}\n\nUygulama kapatılacak.\n\nLog: {CrashLogPath}",
            "Kritik Hata", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
