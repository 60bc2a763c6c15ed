/*
 * Payment receipt list page built on ModernListPageViewModel, supplying its overrides for lookups,
 * base query, text search, advanced filters, default order, validation and entity creation. Lookup
 * lists are reloaded into fresh collections from a short-lived context. Changing receipt type,
 * status, customer or supplier starts a new SearchAsync at once, while date filters apply only on
 * the next search. New and edit actions leave this page for a separate receipt form reached
 * through MainViewModel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using System.Collections.ObjectModel;
using CYRIVIA.Desktop.ViewModels.Base;
using System;
using System.Linq.Expressions;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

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
    [ObservableProperty]
    private int _totalCollectionCount;

    [ObservableProperty]
    private int _totalPaymentCount;

    [ObservableProperty]
    private int _pendingCount;

    [ObservableProperty]
    private int _cancelledCount;

    [ObservableProperty]
    private decimal _dailyCollections;

    [ObservableProperty]
    private decimal _dailyPayments;

    public override string RequiredPermissionCode => "FIN.RECEIPTS.VIEW";

    /// <summary>Düzenlenen makbuzun ödeme şekli kredi kartı mı.</summary>
    public bool KrediKartiAktif => EditingItem?.PaymentMethod == PaymentMethod.CREDIT_CARD;

    public PaymentReceiptsViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Tahsilat / Tediye Makbuzları", "Tahsilat ve tediye makbuzları listesi", "CashMultiple")
    {
        // Four statistic cards are configured, one per label, icon and colour triple: Tahsilat,
        // Tediye, Bekleyen and İptal.
        ConfigureStatistics(
            "Tahsilat", "CashPlus", StatColorSuccess,
            "Tediye", "CashMinus", StatColorDanger,
            "Bekleyen", "ClockOutline", StatColorWarning,
            "İptal", "Cancel", StatColorInfo);
    }

    protected override async Task LoadLookupsAsync()
    {
        try
        {
            // Each lookup load uses its own context from the factory, and await using disposes it
            // when the method ends.
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Partners are queried once and split in memory, so a partner of type Both appears in
            // both the customer and the supplier list.
            var partners = await context.BusinessPartners.AsNoTracking().Where(b => b.IsActive).OrderBy(b => b.CompanyName).ToListAsync();
            Customers = new(partners.Where(b => b.PartnerType is Domain.Enums.BusinessPartnerType.Customer or Domain.Enums.BusinessPartnerType.Both));
            Suppliers = new(partners.Where(b => b.PartnerType is Domain.Enums.BusinessPartnerType.Supplier or Domain.Enums.BusinessPartnerType.Both));
            BankAccounts = new(await context.BankAccounts.AsNoTracking().Where(b => b.IsActive).OrderBy(b => b.Name).ToListAsync());
            CashRegisters = new(await context.CashRegisters.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync());
            // Only active accounts that allow posting are offered, sorted by account code.
            CreditAccounts = new(await context.Accounts.AsNoTracking().Where(a => a.IsActive && a.AllowPosting).OrderBy(a => a.Code).ToListAsync());
            CostCenters = new(await context.CostCenters.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Code).ToListAsync());
        }
        catch (Exception ex)
        {
            // A failure in any query stops the rest. Collections already assigned keep their new
            // contents, and later ones keep their previous contents.
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Customer is included so the text search can match its company name. Supplier is not loaded
    /// by this query.
    /// </summary>
    protected override IQueryable<PaymentReceipt> GetBaseQuery(CyriviaDbContext context)
        => context.PaymentReceipts.AsNoTracking().Include(r => r.Customer);

    /// <summary>
    /// EF Core translates Contains into the database query, so case and accent matching follow the
    /// database's rules. The null checks skip optional fields that have no value.
    /// </summary>
    protected override IQueryable<PaymentReceipt> ApplySearchFilter(IQueryable<PaymentReceipt> query, string searchText)
        => query.Where(r => r.ReceiptNumber.Contains(searchText)
                         || (r.DocumentNumber != null && r.DocumentNumber.Contains(searchText))
                         || (r.Description != null && r.Description.Contains(searchText))
                         || (r.Customer != null && r.Customer.CompanyName != null && r.Customer.CompanyName.Contains(searchText)));

    protected override IQueryable<PaymentReceipt> ApplyAdvancedFilters(IQueryable<PaymentReceipt> query)
    {
        // A null, blank or unrecognised string fails TryParse and leaves the query unfiltered. A
        // numeric string also parses, even if no member has that value.
        if (Enum.TryParse<PaymentReceiptType>(SelectedReceiptType, out var type))
            query = query.Where(r => r.ReceiptType == type);
        if (Enum.TryParse<PaymentReceiptStatus>(SelectedStatus, out var status))
            query = query.Where(r => r.Status == status);
        // The time part is dropped, so a start of 10 March 14:00 still includes receipts from 10
        // March 00:00.
        if (FilterStartDate.HasValue)
            query = query.Where(r => r.ReceiptDate >= FilterStartDate.Value.Date);
        // The end day is inclusive: an end of 10 March becomes ReceiptDate < 11 March 00:00, which
        // keeps a receipt dated 10 March 23:59.
        if (FilterEndDate.HasValue)
            query = query.Where(r => r.ReceiptDate < FilterEndDate.Value.Date.AddDays(1));
        // Customer and supplier filters stack. With both set, only receipts carrying that customer
        // and that supplier remain.
        if (SelectedCustomerId.HasValue)
            query = query.Where(r => r.CustomerId == SelectedCustomerId);
        if (SelectedSupplierId.HasValue)
            query = query.Where(r => r.SupplierId == SelectedSupplierId);
        return query;
    }

    /// <summary>
    /// Each assignment to a property with a change handler starts its own SearchAsync when the
    /// value actually changes, and this happens before the base method runs.
    /// </summary>
    protected override async Task ClearFiltersAsync()
    {
        SelectedReceiptType = null;
        SelectedStatus = null;
        FilterStartDate = null;
        FilterEndDate = null;
        SelectedCustomerId = null;
        SelectedSupplierId = null;
        await base.ClearFiltersAsync();
    }

    /// <summary>
    /// Only the sort key is given here. The base page decides the direction.
    /// </summary>
    protected override Expression<Func<PaymentReceipt, object>> GetDefaultOrderExpression() => r => r.ReceiptDate;

    /// <summary>Makbuzlar kendi formunda kesilir: yeni kayıt ve düzenleme o forma gider.</summary>
    protected override void NewRecord()
        => _ = _serviceProvider.GetRequiredService<MainViewModel>().NavigateToCreatePaymentReceiptForm();

    /// <summary>
    /// Only the Id is passed, so the form works from that Id rather than this untracked list row.
    /// The returned task is discarded, so the command returns at once.
    /// </summary>
    protected override void Edit(PaymentReceipt item)
        => _ = _serviceProvider.GetRequiredService<MainViewModel>().NavigateToEditPaymentReceiptForm(item.Id);

    /// <summary>
    /// A new receipt defaults to today's date and the Collection type.
    /// </summary>
    protected override PaymentReceipt CreateNewEntity() => new() { ReceiptDate = DateTime.Today, ReceiptType = PaymentReceiptType.Collection };

    /// <summary>
    /// The copy keeps parties, payment method, amount, currency, rate, bank, cash register and
    /// description. It resets the date to today and does not copy the receipt number, document
    /// number or status.
    /// </summary>
    protected override PaymentReceipt CloneEntity(PaymentReceipt source) => new()
    {
        ReceiptDate = DateTime.Today, ReceiptType = source.ReceiptType, CustomerId = source.CustomerId, SupplierId = source.SupplierId,
        PaymentMethod = source.PaymentMethod, Amount = source.Amount, CurrencyId = source.CurrencyId, ExchangeRate = source.ExchangeRate,
        BankAccountId = source.BankAccountId, CashRegisterId = source.CashRegisterId, Description = source.Description,
    };

    /// <summary>
    /// Checks run in order and stop at the first failure, so only one message is shown. A receipt
    /// needs a customer or a supplier, and its amount must be above zero. An amount of 0 is
    /// rejected.
    /// </summary>
    protected override bool ValidateEntity(PaymentReceipt entity)
    {
        if (entity.CustomerId == null && entity.SupplierId == null) { SetError("Cari seçilmelidir."); return false; }
        if (entity.Amount <= 0) { SetError("Tutar sıfırdan büyük olmalıdır."); return false; }
        return true;
    }

    /// <summary>
    /// The toolkit calls these generated hooks after the value changes. The date properties have no
    /// hook, so changing a date does not search by itself.
    /// </summary>
    partial void OnSelectedReceiptTypeChanged(string? value) => _ = SearchAsync();
    partial void OnSelectedStatusChanged(string? value) => _ = SearchAsync();
    partial void OnSelectedCustomerIdChanged(int? value) => _ = SearchAsync();
    partial void OnSelectedSupplierIdChanged(int? value) => _ = SearchAsync();
}
