/*
 * Edits an expense voucher. It holds a header with the date, the payment type and the cash
 * register, bank account or supplier it is paid through, plus a grid of lines whose totals are
 * recomputed here. The constructor starts loading lookup lists in the background and adds a blank
 * entry row. InitializeForEditAsync can then replace the header and lines from a stored voucher,
 * making non-draft vouchers read-only. EnsureLineEntryRow keeps one empty row at the end, fills
 * account names from the lookups and refreshes the totals. SaveAsync drops empty rows, sends the
 * rest to the voucher service as a create or an update, and navigates back on success.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Finance;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>Gider fişi satırı: gider hesabı, açıklama, tutar ve KDV.</summary>
public partial class ExpenseVoucherLineItem : ObservableObject
{
    [ObservableProperty] private string? _expenseAccountCode;
    [ObservableProperty] private string? _expenseAccountName;
    [ObservableProperty] private string? _description;
    /// <summary>
    /// Changing the amount or the rate raises change notices for TaxAmount and LineTotal, which
    /// have no backing fields.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TaxAmount), nameof(LineTotal))] private decimal _amount;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TaxAmount), nameof(LineTotal))] private decimal _taxRate;
    [ObservableProperty] private int? _taxId;
    [ObservableProperty] private int? _costCenterId;

    /// <summary>
    /// Rounded to two decimals per line: 33.33 at 20% is 6.666, which becomes 6.67, and LineTotal
    /// becomes 40.00.
    /// </summary>
    public decimal TaxAmount => Math.Round(Amount * TaxRate / 100m, 2);
    public decimal LineTotal => Amount + TaxAmount;
    /// <summary>Hesap seçilmemiş ve tutarsız satır: giriş satırı.</summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(ExpenseAccountCode) && Amount == 0;
}

/// <summary>
/// Gider fişi girişi / düzenleme: başlık (tarih, ödeme şekli, kasa/banka/satıcı) ve gider
/// satırları; kayıt ve güncelleme gider fişi servisinden geçer.
/// </summary>
public partial class CreateExpenseVoucherViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly IExpenseVoucherService _voucherService;
    private readonly ICurrentUserProvider _currentUser;

    public override string RequiredPermissionCode => "FIN.EXPENSE.VIEW";

    /// <summary>
    /// Null means a voucher not yet saved; a value sends SaveAsync down the update path.
    /// </summary>
    [ObservableProperty] private int? _editingVoucherId;
    [ObservableProperty] private string? _voucherNumber;
    [ObservableProperty] private DateTime _voucherDate = DateTime.Today;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private string? _referenceNo;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private ExpensePaymentType _paymentType = ExpensePaymentType.CASH;
    [ObservableProperty] private int? _cashRegisterId;
    [ObservableProperty] private int? _bankAccountId;
    [ObservableProperty] private int? _supplierId;
    [ObservableProperty] private int? _currencyId;
    [ObservableProperty] private decimal _exchangeRate = 1m;
    /// <summary>
    /// Set for any voucher not in DRAFT status; it blocks removing rows, adding the entry row and
    /// saving.
    /// </summary>
    [ObservableProperty] private bool _isReadOnly;

    [ObservableProperty] private ObservableCollection<ExpenseVoucherLineItem> _lines = new();
    [ObservableProperty] private ObservableCollection<LedgerAccount> _expenseAccounts = new();
    [ObservableProperty] private ObservableCollection<CashRegister> _cashRegisters = new();
    [ObservableProperty] private ObservableCollection<BankAccount> _bankAccounts = new();
    [ObservableProperty] private ObservableCollection<BusinessPartner> _suppliers = new();
    [ObservableProperty] private ObservableCollection<Tax> _taxes = new();

    [ObservableProperty] private decimal _subtotal;
    [ObservableProperty] private decimal _taxTotal;
    [ObservableProperty] private decimal _grandTotal;

    /// <summary>
    /// Distinct drops the repeated entries GetValues returns when enum names share a value.
    /// </summary>
    public ExpensePaymentType[] PaymentTypes { get; } = Enum.GetValues<ExpensePaymentType>().Distinct().ToArray();

    public CreateExpenseVoucherViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider,
        IExpenseVoucherService voucherService, ICurrentUserProvider currentUser)
        : base("Yeni Gider Fişi", "Gider fişi / gider pusulası girişi", "ReceiptText")
    {
        _contextFactory = contextFactory;
        _serviceProvider = serviceProvider;
        _voucherService = voucherService;
        _currentUser = currentUser;
        // Not awaited, so the lookups arrive after the constructor returns and errors go to
        // SetError. The blank row below is added before any expense accounts are loaded, so names
        // are only filled in on later EnsureLineEntryRow calls.
        _ = LoadLookupsAsync();
        EnsureLineEntryRow();
    }

    private async Task LoadLookupsAsync()
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            // Only active, postable accounts of the Expense type can be picked for lines.
            ExpenseAccounts = new(await ctx.LedgerAccounts.AsNoTracking()
                .Where(a => a.IsActive && a.IsPostable && a.AccountType == Domain.Entities.Accounting.AccountType.Expense)
                .OrderBy(a => a.AccountCode).ToListAsync());
            CashRegisters = new(await ctx.CashRegisters.AsNoTracking().Where(c => c.IsActive).OrderBy(c => c.Name).ToListAsync());
            BankAccounts = new(await ctx.BankAccounts.AsNoTracking().Where(b => b.IsActive).OrderBy(b => b.Name).ToListAsync());
            // Partners marked Supplier or Both count as suppliers.
            Suppliers = new(await ctx.BusinessPartners.AsNoTracking()
                .Where(b => b.IsActive && (b.PartnerType == BusinessPartnerType.Supplier || b.PartnerType == BusinessPartnerType.Both))
                .OrderBy(b => b.CompanyName).ToListAsync());
            Taxes = new(await ctx.Taxes.AsNoTracking().Where(t => t.IsActive).OrderBy(t => t.Rate).ToListAsync());
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("Tanımlar yüklenemedi: " + ex.Message);
        }
    }

    /// <summary>Kayıtlı gider fişini düzenlemek üzere açar; onaylı ya da iptal fiş salt okunur.</summary>
    public async Task InitializeForEditAsync(int voucherId)
    {
        try
        {
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var v = await ctx.ExpenseVouchers.AsNoTracking().Include(x => x.Lines)
                .FirstOrDefaultAsync(x => x.Id == voucherId);
            if (v is null) { SetError("Gider fişi bulunamadı."); return; }
            EditingVoucherId = v.Id;
            VoucherNumber = v.VoucherNumber;
            VoucherDate = v.VoucherDate;
            Description = v.Description;
            ReferenceNo = v.ReferenceNo;
            Notes = v.Notes;
            PaymentType = v.PaymentType;
            CashRegisterId = v.CashRegisterId;
            BankAccountId = v.BankAccountId;
            SupplierId = v.SupplierId;
            CurrencyId = v.CurrencyId;
            ExchangeRate = v.ExchangeRate;
            // Every status other than DRAFT opens read-only.
            IsReadOnly = v.Status != ExpenseVoucherStatus.DRAFT;
            PageTitle = $"Gider Fişi {v.VoucherNumber}";
            // The lines are rebuilt in LineNumber order as editable items; stored totals are not
            // read but recomputed.
            Lines = new(v.Lines.OrderBy(l => l.LineNumber).Select(l => new ExpenseVoucherLineItem
            {
                ExpenseAccountCode = l.ExpenseAccountCode,
                ExpenseAccountName = l.ExpenseAccountName,
                Description = l.Description,
                Amount = l.Amount,
                TaxRate = l.TaxRate,
                TaxId = l.TaxId,
                CostCenterId = l.CostCenterId,
            }));
            // Read-only vouchers get no blank entry row, and the RecalculateTotals call below
            // covers that path as well.
            if (!IsReadOnly) EnsureLineEntryRow();
            RecalculateTotals();
        }
        catch (Exception ex)
        {
            SetError("Gider fişi açılamadı: " + ex.Message);
        }
    }

    /// <summary>Listenin sonunda her zaman bir boş giriş satırı kalmasını sağlar; toplamları da tazeler.</summary>
    public void EnsureLineEntryRow()
    {
        foreach (var l in Lines)
        {
            var hesap = ExpenseAccounts.FirstOrDefault(a => a.AccountCode == l.ExpenseAccountCode);
            // A code found in the lookup refreshes its name; a code missing from it keeps its
            // current name.
            if (hesap != null) l.ExpenseAccountName = hesap.AccountName;
        }
        // A blank row is added only when the last row is filled in. It takes the previous row's
        // tax rate, so lines at the same rate need not repeat it.
        if (!IsReadOnly && (Lines.Count == 0 || !Lines[^1].IsEmpty))
            Lines.Add(new ExpenseVoucherLineItem { TaxRate = Lines.LastOrDefault()?.TaxRate ?? 0 });
        RecalculateTotals();
    }

    private void RecalculateTotals()
    {
        // Example: lines of 100 at 18% and 50 at 0% give Subtotal 150, TaxTotal 18 and GrandTotal
        // 168, the same as summing LineTotal.
        Subtotal = Lines.Sum(l => l.Amount);
        TaxTotal = Lines.Sum(l => l.TaxAmount);
        GrandTotal = Subtotal + TaxTotal;
    }

    [RelayCommand]
    private void RemoveLine(ExpenseVoucherLineItem? line)
    {
        if (line is null || IsReadOnly) return;
        Lines.Remove(line);
        // Removing the trailing blank row makes EnsureLineEntryRow add a new one, so the grid
        // always keeps an entry row.
        EnsureLineEntryRow();
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsReadOnly) return;
        RecalculateTotals();
        var dto = new CreateExpenseVoucherDto
        {
            VoucherDate = VoucherDate,
            Description = Description,
            ReferenceNo = ReferenceNo,
            PaymentType = PaymentType,
            CashRegisterId = CashRegisterId,
            BankAccountId = BankAccountId,
            SupplierId = SupplierId,
            CurrencyId = CurrencyId,
            ExchangeRate = ExchangeRate,
            Notes = Notes,
            Lines = Lines.Where(l => !l.IsEmpty).Select(l => new CreateExpenseVoucherLineDto
            {
                ExpenseAccountCode = l.ExpenseAccountCode ?? string.Empty,
                ExpenseAccountName = l.ExpenseAccountName,
                Description = l.Description,
                Amount = l.Amount,
                TaxId = l.TaxId,
                TaxRate = l.TaxRate,
                CostCenterId = l.CostCenterId,
            }).ToList(),
        };
        try
        {
            IsLoading = true;
            ClearError();
            // With no current user id, the service receives 0.
            var userId = _currentUser.UserId ?? 0;
            if (EditingVoucherId is int id)
            {
                var r = await _voucherService.UpdateExpenseVoucherAsync(id, dto, userId);
                // A failed service call returns early; finally still clears IsLoading and the page
                // stays open with the error shown.
                if (!r.IsSuccess) { SetError(r.ErrorMessage ?? "Gider fişi güncellenemedi."); return; }
            }
            else
            {
                var r = await _voucherService.CreateExpenseVoucherAsync(dto, userId);
                if (!r.IsSuccess) { SetError(r.ErrorMessage ?? "Gider fişi kaydedilemedi."); return; }
                // After a successful create the new id is kept, so a later save on this instance
                // would update rather than create a second voucher.
                EditingVoucherId = r.Data;
            }
            SetSuccess("Gider fişi kaydedildi.");
            _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
        }
        catch (Exception ex)
        {
            SetError("Gider fişi kaydedilemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
}
