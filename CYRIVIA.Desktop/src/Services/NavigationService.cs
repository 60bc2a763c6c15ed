using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.Services;

/// <summary>
/// Opens screens in the main window. A key names a screen: a menu entry's key (the name of its
/// view model), or the short key a menu command passes ("Customers", "SRM.SyncJobs"), which is the
/// view model's name without "ViewModel" unless the table below says otherwise. The view model is
/// taken from the container, so a screen appears once its view model is registered.
/// </summary>
public interface INavigationService
{
    bool CanGoBack { get; }

    /// <summary>Opens the screen of the key; false when the key names no registered screen or the
    /// current screen keeps the user.</summary>
    Task<bool> NavigateTo(string key, ContentControl? menuElement = null);

    /// <summary>Shows the given view model; a LoginViewModel ends the session's window and brings
    /// back the login window.</summary>
    Task NavigateToAsync(BaseViewModel viewModel);

    void GoBack();
}

public class NavigationService : INavigationService
{
    /// <summary>Short keys whose screen is not named key + "ViewModel".</summary>
    private static readonly Dictionary<string, string> KeyAliases = new(StringComparer.Ordinal)
    {
        ["Attendances"] = "AttendanceViewModel",
        ["BankAccountStatement"] = "BankStatementViewModel",
        ["CashRegisterMovements"] = "CashStatementViewModel",
        ["CashRegisters"] = "CashRegisterViewModel",
        ["CodeBuilder"] = "CodeSequencesViewModel",
        ["CustomerProductLists"] = "ProductListsViewModel",
        ["DocumentTypesManagement"] = "DocumentTypesViewModel",
        ["ExpenseVouchers"] = "ExpenseVouchersListViewModel",
        ["Inventory"] = "InventoryLotsViewModel",
        ["JournalIntegrityReport"] = "JournalIntegrityViewModel",
        ["LeaveRequests"] = "LeaveManagementViewModel",
        ["Machines"] = "EquipmentViewModel",
        ["MaintenanceOrders"] = "WorkOrdersViewModel",
        ["OutboxEDespatchSync"] = "OutboxDespatchSyncViewModel",
        ["OutboxEInvoiceSync"] = "OutboxSyncViewModel",
        ["Payrolls"] = "PayrollViewModel",
        ["PurchaseRequests"] = "PurchaseRequisitionsViewModel",
        ["QualityControl"] = "QualityInspectionsViewModel",
        ["ServerManagement"] = "SunucuYonetimiViewModel",
        ["ShelfLifeManagement"] = "ShelfLifeViewModel",
        ["StockCardReport"] = "InventoryReportsViewModel",
        ["SubLedger"] = "SubLedgerReportViewModel",
        ["TahsilatMakbuzu"] = "CreatePaymentReceiptViewModel",
        ["TransferReceipts"] = "TransfersViewModel",
        ["Valretor2013GidenSync"] = "Valretor2013SyncViewModel",
        ["VpnManagement"] = "VpnYonetimiViewModel",
    };

    private static Dictionary<string, List<Type>>? _viewModelTypes;

    private readonly IServiceProvider _services;

    /// <summary>
    /// The top of the stack is the current view, and nothing is removed except by GoBack.
    /// </summary>
    private readonly Stack<string> _navigationStack = new();

    public NavigationService(IServiceProvider services)
    {
        _services = services;
    }

    /// <summary>Whether there are pages in the navigation stack (for back button).</summary>
    public bool CanGoBack => _navigationStack.Count > 1;

    private MainViewModel Main => _services.GetRequiredService<MainViewModel>();

    public async Task<bool> NavigateTo(string key, ContentControl? menuElement = null)
    {
        if (string.IsNullOrEmpty(key)) return false;

        // A menu entry's key opens the screen the way its menu command does, and unfolds its section.
        var menuItem = MenuItemKeyMapper.GetInfo(key);
        if (menuItem?.NavigateAction != null)
        {
            Main.MenuSectionToExpand = menuItem.Section;
            menuElement?.BringIntoView();
            menuItem.NavigateAction();
            return true;
        }

        var type = ResolveViewModelType(key);
        if (type == null || _services.GetService(type) is not BaseViewModel viewModel)
        {
            Main.ErrorMessage = $"Sayfa bulunamadı: {key}";
            return false;
        }

        // The receipt form loads its lists and first line before it shows, as a partner screen opens it.
        if (viewModel is ViewModels.Finance.CreatePaymentReceiptViewModel receiptForm) await receiptForm.InitializeAsync();
        if (!await Main.ShowPageAsync(viewModel, isSubPage: false)) return false;
        // Duplicates are allowed, so navigating to the same view twice pushes it twice.
        _navigationStack.Push(key);
        menuElement?.BringIntoView();
        return true;
    }

    public async Task NavigateToAsync(BaseViewModel viewModel)
    {
        if (viewModel is LoginViewModel)
        {
            // Logout: the main window steps aside and a fresh login window takes over.
            _navigationStack.Clear();
            Main.ResetSession();
            System.Windows.Application.Current?.MainWindow?.Hide();
            (System.Windows.Application.Current as App)?.ShowLoginWindowPublic();
            return;
        }
        await Main.ShowPageAsync(viewModel, isSubPage: true);
    }

    /// <summary>Pop the navigation stack to go back.</summary>
    public void GoBack()
    {
        if (CanGoBack)
        {
            _navigationStack.Pop();
        }
        Main.GoBack();
    }

    /// <summary>
    /// The view model type of a key: an alias, the key itself when it already names a view model,
    /// else the last part of the key plus "ViewModel". Among same-named classes the one registered
    /// in the container wins.
    /// </summary>
    public Type? ResolveViewModelType(string key)
    {
        string name;
        if (KeyAliases.TryGetValue(key, out var alias)) name = alias;
        else if (key.EndsWith("ViewModel", StringComparison.Ordinal)) name = key;
        else name = key[(key.LastIndexOf('.') + 1)..] + "ViewModel";

        _viewModelTypes ??= typeof(NavigationService).Assembly.GetTypes()
            .Where(t => !t.IsAbstract && typeof(BaseViewModel).IsAssignableFrom(t))
            .GroupBy(t => t.Name)
            .ToDictionary(g => g.Key, g => g.ToList());
        if (!_viewModelTypes.TryGetValue(name, out var candidates)) return null;

        var registry = _services.GetService<IServiceProviderIsService>();
        return candidates.FirstOrDefault(t => registry?.IsService(t) ?? true);
    }
}
