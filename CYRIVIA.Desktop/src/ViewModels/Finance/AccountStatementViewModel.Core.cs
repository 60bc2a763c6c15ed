/*
 * Builds a customer or supplier account statement; the two subclasses only supply the account
 * type, permission code and titles. The constructor opens the page for a partner handed over
 * through INavigationContext, or else just loads the partner list. LoadDataAsync loads that list
 * once. For a selected partner it sums all movements before StartDate into an opening balance,
 * then lists the period's movements with a running balance. The partner picker filters the cached
 * list in memory, and OpenLineAsync passes a row to OpenStatementLineAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Cari ekstre (müşteri / satıcı): cari seçimi, tarih aralığı, devir ve yürüyen bakiyeli cari
/// hareketleri; bir satır açılınca kaynak belgesine gidilir.
/// </summary>
public abstract partial class AccountStatementViewModel
{
    protected readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    protected readonly IServiceProvider _serviceProvider;

    /// <summary>Müşteri ya da satıcı cari hesabı.</summary>
    protected abstract CurrentAccountType AccountType { get; }

    /// <summary>
    /// The full partner list is loaded once and then reused; FilteredPartners is the subset shown
    /// in the dropdown.
    /// </summary>
    [ObservableProperty] private List<BusinessPartner> _partners = new();
    [ObservableProperty] private List<BusinessPartner> _filteredPartners = new();
    [ObservableProperty] private string? _partnerSearchText;
    [ObservableProperty] private bool _isPartnerDropdownOpen;
    [ObservableProperty] private BusinessPartner? _selectedPartner;
    [ObservableProperty] private ObservableCollection<StatementLineItem> _lines = new();
    [ObservableProperty] private StatementLineItem? _selectedLine;
    [ObservableProperty] private DateTime _startDate = new(DateTime.Today.Year, 1, 1);
    [ObservableProperty] private DateTime _endDate = DateTime.Today;
    [ObservableProperty] private decimal _totalDebit;
    [ObservableProperty] private decimal _totalCredit;
    [ObservableProperty] private decimal _closingBalance;

    protected AccountStatementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider, string title, string description)
        : base(title, description, "FileDocumentOutline")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        // Cari kısayolundan gelindiyse (NavigateToCariEkstresiAsync) o cari seçili açılır.
        var nav = serviceProvider.GetService(typeof(CYRIVIA.Desktop.Services.INavigationContext)) as CYRIVIA.Desktop.Services.INavigationContext;
        // AccountType is read inside the base constructor. The subclasses return a constant from
        // it, so the value is correct before their own constructors run. A supplier page takes
        // SupplierId and a customer page takes CustomerId.
        var partnerId = AccountType == CurrentAccountType.SUPPLIER ? nav?.SupplierId : nav?.CustomerId;
        // With an id the partner is preselected; otherwise only the list loads. Either task runs
        // without being awaited.
        _ = partnerId is int id ? LoadForPartnerAsync(id) : LoadDataAsync();
    }

    /// <summary>Ekstreyi verilen cari seçili olarak yükler.</summary>
    public async Task LoadForPartnerAsync(int partnerId)
    {
        // The first LoadDataAsync only fills Partners, because no partner is selected yet; the
        // second one loads the statement. An id that is not in the list leaves nothing selected
        // and no lines loaded.
        if (Partners.Count == 0) await LoadDataAsync();
        SelectedPartner = Partners.FirstOrDefault(p => p.Id == partnerId);
        if (SelectedPartner is not null) await LoadDataAsync();
    }

    partial void OnPartnerSearchTextChanged(string? value)
    {
        var s = value?.Trim() ?? "";
        // Filtering runs on the cached list, ignores case under the current culture and is capped
        // at 100; empty text shows the first 100 partners.
        FilteredPartners = Partners.Where(p => s.Length == 0
            || (p.CompanyName ?? "").Contains(s, StringComparison.CurrentCultureIgnoreCase)
            || (p.PartnerCode ?? "").Contains(s, StringComparison.CurrentCultureIgnoreCase)).Take(100).ToList();
        // The dropdown opens only when there is search text and at least one match.
        IsPartnerDropdownOpen = s.Length > 0 && FilteredPartners.Count > 0;
    }

    [RelayCommand]
    private async Task SelectPartnerAsync(BusinessPartner? partner)
    {
        SelectedPartner = partner;
        IsPartnerDropdownOpen = false;
        // Choosing null clears the selection but keeps the lines already shown.
        if (partner is not null) await LoadDataAsync();
    }

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Partners of the wanted type or of type Both are loaded only while the list is empty,
            // so later calls reuse it.
            if (Partners.Count == 0)
            {
                var wanted = AccountType == CurrentAccountType.SUPPLIER ? BusinessPartnerType.Supplier : BusinessPartnerType.Customer;
                Partners = await ctx.BusinessPartners.AsNoTracking()
                    .Where(b => b.IsActive && (b.PartnerType == wanted || b.PartnerType == BusinessPartnerType.Both))
                    .OrderBy(b => b.CompanyName).ToListAsync();
                FilteredPartners = Partners.Take(100).ToList();
            }
            IsDataInitialized = true;
            // Without a selected partner the call ends once the list is ready, and the lines stay
            // as they are.
            if (SelectedPartner is null) return;

            var id = SelectedPartner.Id;
            var supplier = AccountType == CurrentAccountType.SUPPLIER;
            var query = ctx.CurrentAccountTransactions.AsNoTracking().Where(t => t.AccountType == AccountType
                && (supplier ? t.SupplierId == id : t.CustomerId == id));
            var start = StartDate.Date;
            // The end bound is exclusive and one day past EndDate, so the whole last day is
            // included; an EndDate of 31 March keeps movements before 1 April 00:00.
            var end = EndDate.Date.AddDays(1);
            var opening = await query.Where(t => t.TransactionDate < start).SumAsync(t => t.DebitAmount - t.CreditAmount);
            // Sorting by date and then by id fixes the order of same-day movements, so the running
            // balance comes out the same on every load.
            var txs = await query.Where(t => t.TransactionDate >= start && t.TransactionDate < end)
                .OrderBy(t => t.TransactionDate).ThenBy(t => t.Id).ToListAsync();

            var balance = opening;
            // The first row is the carried-over balance, dated at the start and with RowNumber
            // left at 0.
            var list = new List<StatementLineItem>
            {
                new() { TransactionDate = start, Description = "Devir", RunningBalance = opening, IsDevir = true },
            };
            var row = 0;
            foreach (var t in txs)
            {
                // Each movement adds its debit and subtracts its credit. For example, opening 1000
                // followed by a debit of 500 gives 1500, and a credit of 200 then gives 1300.
                balance += t.DebitAmount - t.CreditAmount;
                // A movement counts as overdue only while it is open and has a due date before
                // today; one due ten days ago shows DaysOverdue 10.
                var overdue = !t.IsClosed && t.DueDate.HasValue && t.DueDate.Value.Date < DateTime.Today;
                list.Add(new StatementLineItem
                {
                    Id = t.Id,
                    RowNumber = ++row,
                    TransactionDate = t.TransactionDate,
                    DueDate = t.DueDate,
                    TransactionNumber = t.TransactionNumber ?? "",
                    TransactionType = t.TransactionType,
                    TransactionTypeText = t.TransactionType.ToString(),
                    Description = t.Description ?? "",
                    DocumentType = t.DocumentType ?? "",
                    DocumentNumber = t.DocumentNumber,
                    SourceDocumentId = t.DocumentId,
                    ExchangeRate = t.ExchangeRate,
                    DebitAmount = t.DebitAmount,
                    CreditAmount = t.CreditAmount,
                    RunningBalance = balance,
                    OpenAmount = t.OpenAmount,
                    IsClosed = t.IsClosed,
                    IsOverdue = overdue,
                    DaysOverdue = overdue ? (DateTime.Today - t.DueDate!.Value.Date).Days : null,
                    StatusText = t.IsClosed ? "Kapandı" : overdue ? "Vadesi geçti" : "Açık",
                });
            }
            Lines = new ObservableCollection<StatementLineItem>(list);
            // The totals cover only the period's movements, while ClosingBalance also includes the
            // opening balance.
            TotalDebit = txs.Sum(t => t.DebitAmount);
            TotalCredit = txs.Sum(t => t.CreditAmount);
            ClosingBalance = balance;
        }
        catch (Exception ex)
        {
            SetError("Ekstre yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Seçili satırın kaynak belgesini açar.</summary>
    [RelayCommand]
    private async Task OpenLineAsync(StatementLineItem? line)
    {
        line ??= SelectedLine;
        // The carried-over row has no source document, so it is skipped; if OpenStatementLineAsync
        // returns false, an error is shown instead.
        if (line is null || line.IsDevir) return;
        if (!await OpenStatementLineAsync(line))
            SetError("Bu satırın kaynak belgesi açılamadı.");
    }
}

public partial class CustomerStatementViewModel : AccountStatementViewModel
{
    public override string RequiredPermissionCode => "FIN.CUSTTRANS.VIEW";
    protected override CurrentAccountType AccountType => CurrentAccountType.CUSTOMER;

    public CustomerStatementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Müşteri Ekstre", "Müşteri cari hesap ekstresi") { }
}

public partial class SupplierStatementViewModel : AccountStatementViewModel
{
    public override string RequiredPermissionCode => "FIN.SUPPTRANS.VIEW";
    protected override CurrentAccountType AccountType => CurrentAccountType.SUPPLIER;

    public SupplierStatementViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Satıcı Ekstre", "Satıcı cari hesap ekstresi") { }
}
