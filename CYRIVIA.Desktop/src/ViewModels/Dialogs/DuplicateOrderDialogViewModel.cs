/*
 * Backs the order-copy dialog. The source order's number, customer, line count and grand total are
 * fixed at construction. Typing in the search box queries top-level, non-supplier partners, and
 * picking one of them loads its branches. Each lookup opens its own short-lived context from the
 * factory. After the window closes, the caller reads IsConfirmed, TargetCustomerId and
 * TargetBranchId.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Dialogs;

/// <summary>
/// Sipariş kopyalama: kaynak siparişin özeti ve isteğe bağlı başka bir müşteri/şube seçimi
/// (boş bırakılırsa aynı müşteriye kopyalanır).
/// </summary>
public partial class DuplicateOrderDialogViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly Window _window;

    public string OrderNumber { get; }
    public string CustomerName { get; }
    public int LineCount { get; }
    public decimal GrandTotal { get; }

    [ObservableProperty] private string _customerSearchText = "";
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = new();
    [ObservableProperty] private BusinessPartner? _selectedCustomer;
    [ObservableProperty] private ObservableCollection<BusinessPartner> _branches = new();
    [ObservableProperty] private BusinessPartner? _selectedBranch;

    public bool IsConfirmed { get; private set; }
    public int? TargetCustomerId => SelectedCustomer?.Id;
    public int? TargetBranchId => SelectedBranch?.Id;

    public DuplicateOrderDialogViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, Window window,
        string orderNumber, string customerName, int lineCount, decimal grandTotal)
    {
        _contextFactory = contextFactory;
        _window = window;
        OrderNumber = orderNumber;
        CustomerName = customerName;
        LineCount = lineCount;
        GrandTotal = grandTotal;
    }

    /// <summary>
    /// Every change to the search text starts a search without awaiting it, so the setter returns
    /// at once and Customers is replaced when the query finishes.
    /// </summary>
    partial void OnCustomerSearchTextChanged(string value) => _ = SearchCustomersAsync(value);

    private async Task SearchCustomersAsync(string text)
    {
        // Text with fewer than two non-space characters empties the list without touching the
        // database; for example " a " trims to one character and clears the results.
        if (text.Trim().Length < 2) { Customers = new(); return; }
        await using var db = await _contextFactory.CreateDbContextAsync();
        // Only active, undeleted partners with no ParentCustomerId are offered, so branches never
        // appear here. Suppliers are left out, and a match on either company name or partner code
        // is enough. Results are capped at 50 rows ordered by company name.
        Customers = new(await db.BusinessPartners.AsNoTracking()
            .Where(p => p.IsActive && !p.IsDeleted && p.ParentCustomerId == null
                && p.PartnerType != BusinessPartnerType.Supplier
                && ((p.CompanyName != null && p.CompanyName.Contains(text)) || (p.PartnerCode != null && p.PartnerCode.Contains(text))))
            .OrderBy(p => p.CompanyName).Take(50).ToListAsync());
    }

    partial void OnSelectedCustomerChanged(BusinessPartner? value) => _ = LoadBranchesAsync(value?.Id);

    private async Task LoadBranchesAsync(int? customerId)
    {
        // The branch is cleared before loading so that a branch of the previously chosen customer
        // cannot stay selected under a new one.
        SelectedBranch = null;
        if (customerId == null) { Branches = new(); return; }
        await using var db = await _contextFactory.CreateDbContextAsync();
        Branches = new(await db.BusinessPartners.AsNoTracking()
            .Where(p => p.ParentCustomerId == customerId && p.IsActive && !p.IsDeleted)
            .OrderBy(p => p.CompanyName).ToListAsync());
    }

    [RelayCommand]
    private void Confirm()
    {
        IsConfirmed = true;
        // Setting DialogResult closes the window; IsConfirmed stays false when Cancel is used or
        // the window is closed any other way.
        _window.DialogResult = true;
    }

    [RelayCommand]
    private void Cancel() => _window.DialogResult = false;
}
