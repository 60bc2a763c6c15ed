/*
 * Holds one boolean flag per tab as observable properties of the main view model. The toolkit's
 * source generator turns each underscore field into a public property, such as CanViewSuppliers,
 * that raises change notifications so bindings refresh when a flag changes. Each flag starts
 * false, the default for bool.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels;

public partial class MainViewModel : BaseViewModel
{
    // Sekme izin durumları
    [ObservableProperty]
    private bool _canViewProjectTasks;

    /// <summary>
    /// Assigning the field directly skips the generated setter and raises no change notification,
    /// so writes should go through CanViewSuppliers.
    /// </summary>
    [ObservableProperty]
    private bool _canViewSuppliers;

    [ObservableProperty]
    private bool _canViewSupplierEvaluations;

    [ObservableProperty]
    private bool _canViewSupplierContacts;

    [ObservableProperty]
    private bool _canViewSupplierBankAccounts;

    [ObservableProperty]
    private bool _canViewInventoryLots;

    [ObservableProperty]
    private bool _canViewWarehouses;

    [ObservableProperty]
    private bool _canViewWarehouseLocations;

    [ObservableProperty]
    private bool _canViewInventoryTransactions;

    [ObservableProperty]
    private bool _canViewStockTransfers;

    [ObservableProperty]
    private bool _canViewStockCounts;

    [ObservableProperty]
    private bool _canViewLotManagement;

    [ObservableProperty]
    private bool _canViewShelfLife;

    [ObservableProperty]
    private bool _canViewBarcodeOperations;

    [ObservableProperty]
    private bool _canViewProductionReceiving;

    [ObservableProperty]
    private bool _canViewDispatchPreparation;

    /// <summary>
    /// The generated property is CanViewIadeMalKabulu: the field name without its underscore, first
    /// letter upper-cased. Renaming the field renames the property that bindings use.
    /// </summary>
    [ObservableProperty]
    private bool _canViewIadeMalKabulu;

    [ObservableProperty]
    private bool _canViewPurchaseRequisitions;

    [ObservableProperty]
    private bool _canViewPurchaseQuotations;

    [ObservableProperty]
    private bool _canViewPurchaseOrders;

    [ObservableProperty]
    private bool _canViewGoodsReceipts;

    [ObservableProperty]
    private bool _canViewPurchaseInvoices;

    [ObservableProperty]
    private bool _canViewSalesQuotations;

    [ObservableProperty]
    private bool _canViewSalesOrders;

    [ObservableProperty]
    private bool _canViewDeliveryNotes;

    [ObservableProperty]
    private bool _canViewDispatchLists;

    [ObservableProperty]
    private bool _canViewSalesInvoices;

    /// <summary>
    /// Setting a flag to the value it already holds raises no notification, since the generated
    /// setter compares with the old value first.
    /// </summary>
    [ObservableProperty]
    private bool _canViewVehicles;

    [ObservableProperty]
    private bool _canViewDrivers;

    [ObservableProperty]
    private bool _canViewBillOfMaterials;

    [ObservableProperty]
    private bool _canViewProductionOrders;

    [ObservableProperty]
    private bool _canViewPackagingOrders;

    [ObservableProperty]
    private bool _canViewProductionGroups;

    [ObservableProperty]
    private bool _canViewProductionPlan;

    [ObservableProperty]
    private bool _canViewWorkCenters;

    /// <summary>
    /// A new flag needs a private bool field marked [ObservableProperty], and the class must stay
    /// partial so the generator can add the property.
    /// </summary>
    [ObservableProperty]
    private bool _canViewProductionLines;
}
