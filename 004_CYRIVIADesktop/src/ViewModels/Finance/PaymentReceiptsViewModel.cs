using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using System.Collections.ObjectModel;
using CYRIVIA.Desktop.ViewModels.Base;
using System;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// ViewModel for Payment Receipts list view.
/// </summary>
public partial class PaymentReceiptsViewModel : ModernListPageViewModel<PaymentReceipt>
{
    /// <summary>
    /// The source generator turns each underscored field into a public property with change
    /// notification, such as Customers, so the class must stay partial and bindings must use the
    /// generated names.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _customers = [];

    [ObservableProperty]
    private ObservableCollection<BusinessPartner> _suppliers = [];

    [ObservableProperty]
    private ObservableCollection<BankAccount> _bankAccounts = [];

    [ObservableProperty]
    private ObservableCollection<CashRegister> _cashRegisters = [];

    [ObservableProperty]
    private ObservableCollection<Account> _creditAccounts = [];

    [ObservableProperty]
    private ObservableCollection<CostCenter> _costCenters = [];

    [ObservableProperty]
    private string? _selectedReceiptType;

    [ObservableProperty]
    private string? _selectedStatus;

    /// <summary>
    /// The start and end dates are independent nullable values, and nothing here enforces that the
    /// start falls before the end.
    /// </summary>
    [ObservableProperty]
    private DateTime? _filterStartDate;

    [ObservableProperty]
    private DateTime? _filterEndDate;

    // Searchable ComboBox için selected ID'ler
    [ObservableProperty]
    private int? _selectedCustomerId;

    /// <summary>
    /// Customer and supplier selections are separate nullable IDs, so either, both or neither can
    /// be set at once.
    /// </summary>
    [ObservableProperty]
    private int? _selectedSupplierId;

    // Collection Statistics
    [ObservableProperty]
    private int _collectionCount;

    /// <summary>
    /// Totals use decimal, so sums of money avoid binary rounding errors.
    /// </summary>
    [ObservableProperty]
    private decimal _collectionTotal;

    [ObservableProperty]
    private int _collectionDraftCount;

    [ObservableProperty]
    private decimal _collectionDraftTotal;

    [ObservableProperty]
    private int _collectionConfirmedCount;

    [ObservableProperty]
    private decimal _collectionConfirmedTotal;

    [ObservableProperty]
    private int _collectionCashCount;

    [ObservableProperty]
    private decimal _collectionCashTotal;

    [ObservableProperty]
    private int _collectionBankCount;

    [ObservableProperty]
    private decimal _collectionBankTotal;

    // Payment Statistics
    [ObservableProperty]
    private int _paymentCount;

    [ObservableProperty]
    private decimal _paymentTotal;

    [ObservableProperty]
    private int _paymentDraftCount;

    [ObservableProperty]
    private decimal _paymentDraftTotal;

    [ObservableProperty]
    private int _paymentConfirmedCount;

    [ObservableProperty]
    private decimal _paymentConfirmedTotal;

    /// <summary>
    /// This count sits among the payment figures, but its name does not limit it to payments, so
    /// check where it is filled before treating it as payment-only.
    /// </summary>
    [ObservableProperty]
    private int _confirmedWithoutVoucherCount;

    [ObservableProperty]
    private int _paymentCashCount;

    [ObservableProperty]
    private decimal _paymentCashTotal;

    [ObservableProperty]
    private int _paymentBankCount;

    [ObservableProperty]
    private decimal _paymentBankTotal;

    // Total Statistics
    [ObservableProperty]
    private decimal _totalCollections;

    [ObservableProperty]
    private decimal _totalPayments;
}
