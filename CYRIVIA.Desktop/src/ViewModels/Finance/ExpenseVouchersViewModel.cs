/*
 * Manages expense vouchers, which are journal entries whose ReferenceType is "EXPENSE", on top of
 * a generic list page base that owns loading, searching, selection and the editing flags. The list
 * query, search text and status/date filters narrow the entries, and a separate statistics pass
 * fills the summary cards from posted totals. A voucher is edited through two shared pieces of
 * state: EditingItem holds the header copy and EditingDetails holds detached copies of the lines.
 * Debit/credit totals and balance are computed from EditingDetails, and SaveAsync copies these
 * back into a database context of its own. Posting, cancelling and deleting each reload the entry
 * by Id, change it, save and then refresh the list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.ViewModels.Dialogs;
using CYRIVIA.Desktop.Converters;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Gider Fişleri ViewModel - JournalEntry (ReferenceType=EXPENSE) managementi
/// Gider fişi detay sayfasını yönetir
/// </summary>
public partial class ExpenseVouchersViewModel : ModernListPageViewModel<JournalEntry>
{
    public override string RequiredPermissionCode => "FIN.EXPENSE.VIEW";
    public override bool HasDetailsPage => true;

    // Başarı mesajı
    [ObservableProperty]
    private string? _successMessage;
    /// <summary>
    /// Timer that clears SuccessMessage after a delay; ShowSuccess replaces it on every call so
    /// that only the newest message's countdown is live.
    /// </summary>
    private System.Timers.Timer? _successTimer;

    // Fiş görüntüleme modu (yalnız okunur)
    [ObservableProperty]
    private bool _isViewMode;

    /// <summary>
    /// These four computed values are not raised by the lines themselves, so NotifyDetailTotals
    /// must be called after any change to EditingDetails or their amounts.
    /// </summary>
    public decimal EditingTotalDebit => EditingDetails?.Sum(d => d.DebitAmount) ?? 0;
    public decimal EditingTotalCredit => EditingDetails?.Sum(d => d.CreditAmount) ?? 0;
    public decimal EditingDifference => EditingTotalDebit - EditingTotalCredit;
    /// <summary>
    /// The balance check allows a difference of up to one cent, e.g. debit 100.00 and credit 99.995
    /// give 0.005 and count as balanced.
    /// </summary>
    public bool IsBalanced => Math.Abs(EditingDifference) < 0.01m;

    /// <summary>
    /// Working copies of the voucher lines, kept apart from EditingItem.Details so that edits
    /// change no entity until SaveAsync builds fresh detail rows from them.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<JournalEntryDetail> _editingDetails = new();

    /// <summary>
    /// Every active account that allows posting, ordered by code; LoadLookupsAsync derives the
    /// three narrower lists below from this one.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<Account> _accounts = new();

    [ObservableProperty]
    private ObservableCollection<Account> _expenseAccounts = new();

    [ObservableProperty]
    private ObservableCollection<Account> _paymentAccounts = new();

    [ObservableProperty]
    private ObservableCollection<Account> _vatAccounts = new();

    [ObservableProperty]
    private ObservableCollection<CashRegister> _cashRegisters = new();

    [ObservableProperty]
    private ObservableCollection<BankAccount> _bankAccounts = new();

    // Filter properties
    [ObservableProperty]
    private string _selectedStatus = "";

    /// <summary>
    /// The status drop-down lists the JournalEntryStatus values plus an "all" entry, and the value
    /// picked feeds SelectedStatus.
    /// </summary>
    public StatusDisplayItem[] StatusOptions =>
        StatusDisplayItem.GetEnumDisplayItemsWithAll<JournalEntryStatus>("Durum: Tümü");

    [ObservableProperty]
    private DateTime? _filterStartDate;

    [ObservableProperty]
    private DateTime? _filterEndDate;

    // Statistics
    [ObservableProperty]
    private int _totalVouchers;

    [ObservableProperty]
    private int _postedVouchers;

    [ObservableProperty]
    private int _draftVouchers;

    [ObservableProperty]
    private int _cancelledVouchers;

    [ObservableProperty]
    private decimal _totalAmount;

    [ObservableProperty]
    private decimal _monthlyAmount;

    [ObservableProperty]
    private decimal _totalDebitSum;

    [ObservableProperty]
    private decimal _totalCreditSum;

    [ObservableProperty]
    private decimal _totalKdvAmount;

    [ObservableProperty]
    private decimal _weeklyAmount;

    [ObservableProperty]
    private decimal _dailyAmount;

    [ObservableProperty]
    private int _monthlyVoucherCount;

    [ObservableProperty]
    private int _dailyVoucherCount;

    [ObservableProperty]
    private decimal _avgVoucherAmount;

    [ObservableProperty]
    private string? _topExpenseCategory;

    [ObservableProperty]
    private decimal _topExpenseCategoryAmount;

    // Fatura ile ilişkilendirme durumu
    [ObservableProperty]
    private string? _linkedDocumentInfo;

    /// <summary>
    /// Calls InitializeAsync without awaiting it, because a constructor cannot await, so loading
    /// starts as soon as the view model is built.
    /// </summary>
    public ExpenseVouchersViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Gider Fişleri", "Gider fişi yönetimi", "Receipt")
    {
        // İstatistik etiket ve renklerini yapılandır
        ConfigureStatistics(
            stat1Title: "Toplam Fiş",
            stat1Icon: "Receipt",
            stat1Color: "#E6F0FA",
            stat2Title: "Muhasebeleşen",
            stat2Icon: "CheckCircle",
            stat2Color: "#DCFCE7",
            stat3Title: "Toplam Tutar",
            stat3Icon: "CashMultiple",
            stat3Color: "#F3E8FF",
            stat4Title: "Bu Ay",
            stat4Icon: "CalendarToday",
            stat4Color: "#FEF3C7");

        // Başlangıç yükleme
        InitializeAsync();
    }

    /// <summary>
    /// Each filter change re-runs the search at once, which goes through ApplyAdvancedFilters with
    /// the new value.
    /// </summary>
    partial void OnSelectedStatusChanged(string value)
    {
        SearchAsync();
    }

    partial void OnFilterStartDateChanged(DateTime? value)
    {
        SearchAsync();
    }

    partial void OnFilterEndDateChanged(DateTime? value)
    {
        SearchAsync();
    }

    /// <summary>
    /// Lookups are read with a short-lived, non-tracking context, and every list is replaced with a
    /// new collection so that bound controls see a property change rather than item edits.
    /// </summary>
    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Hesaplar yukle
            var accountsList = await context.Accounts
                .AsNoTracking()
                .Where(a => a.IsActive && a.AllowPosting)
                .OrderBy(a => a.Code)
                .ToListAsync();

            // The narrower lists are filtered in memory from Accounts by code prefix: 6 or 7 for
            // expense, 100 or 102 for payment, and 191 for VAT.
            Accounts = new ObservableCollection<Account>(accountsList);
            ExpenseAccounts = new ObservableCollection<Account>(
                Accounts.Where(a => a.Code.StartsWith("7") || a.Code.StartsWith("6")));
            PaymentAccounts = new ObservableCollection<Account>(
                Accounts.Where(a => a.Code.StartsWith("100") || a.Code.StartsWith("102")));
            VatAccounts = new ObservableCollection<Account>(
                Accounts.Where(a => a.Code.StartsWith("191")));

            // Kasalar yukle
            var cashRegistersList = await context.CashRegisters
                .AsNoTracking()
                .Where(cr => cr.IsActive)
                .OrderBy(cr => cr.Name)
                .ToListAsync();

            CashRegisters = new ObservableCollection<CashRegister>(cashRegistersList);

            // Bankalar yukle
            var bankAccountsList = await context.BankAccounts
                .AsNoTracking()
                .Where(ba => ba.IsActive)
                .OrderBy(ba => ba.Name)
                .ToListAsync();

            BankAccounts = new ObservableCollection<BankAccount>(bankAccountsList);
        }
        catch (Exception ex)
        {
            // A failure while loading lookups leaves the collections that were already assigned in
            // place and shows the message.
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Every figure is computed over EXPENSE entries only, whatever the grid's current filters are,
    /// so filtering or searching the grid leaves the cards unchanged.
    /// </summary>
    protected override async Task LoadStatisticsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Shared base for the counts and amount queries; each later query builds on it with
            // its own status and date conditions.
            var baseQuery = context.JournalEntries
                .AsNoTracking()
                .Where(j => j.ReferenceType == "EXPENSE");

            // Duruma gore sayilar - tum sorgulari toplu calistir
            var statusCounts = await baseQuery
                .GroupBy(j => j.Status)
                .Select(g => new { Status = g.Key, Count = g.Count(), Total = g.Sum(x => (decimal?)x.TotalDebit) ?? 0 })
                .ToListAsync();

            // Toplam sayi
            TotalVouchers = statusCounts.Sum(s => s.Count);
            // Counts come from one grouped query per status, and statuses missing from the result
            // sum to zero.
            PostedVouchers = statusCounts.Where(s => s.Status == JournalEntryStatus.POSTED).Sum(s => s.Count);
            DraftVouchers = statusCounts.Where(s => s.Status == JournalEntryStatus.DRAFT).Sum(s => s.Count);
            CancelledVouchers = statusCounts.Where(s => s.Status == JournalEntryStatus.CANCELLED).Sum(s => s.Count);
            // Only posted vouchers add to TotalAmount, taking each entry's TotalDebit.
            TotalAmount = statusCounts.Where(s => s.Status == JournalEntryStatus.POSTED).Sum(s => s.Total);

            // >>> Aylik bazda — grid yenilense de degismez
            var firstDayOfMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // The nullable cast makes SumAsync return null rather than fail when no rows match,
            // and the ?? turns that into 0.
            MonthlyAmount = await baseQuery
                .Where(j => j.Status == JournalEntryStatus.POSTED && j.EntryDate >= firstDayOfMonth)
                .SumAsync(j => (decimal?)j.TotalDebit) ?? 0;

            // VAT total is the debit sum of posted expense lines whose account code starts with
            // 191.
            TotalKdvAmount = await context.Set<JournalEntryDetail>().AsNoTracking()
                .Where(d => d.JournalEntry.ReferenceType == "EXPENSE"
                         && d.JournalEntry.Status == JournalEntryStatus.POSTED
                         && d.Account != null && d.Account.Code.StartsWith("191"))
                .SumAsync(d => (decimal?)d.DebitAmount) ?? 0;

            // >>> Haftalik ve Gunluk katlanimlar — aylik filtreye ZINCIRLENMEz
            var startOfWeek = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek + 1);
            // DayOfWeek counts Sunday as 0, so the week is taken to start on Monday: on a
            // Wednesday (3) AddDays(-2) gives Monday, while on a Sunday AddDays(1) lands on the
            // next Monday and the extra -7 moves it back to the Monday just past.
            if (DateTime.Today.DayOfWeek == DayOfWeek.Sunday)
                startOfWeek = startOfWeek.AddDays(-7);

            WeeklyAmount = await baseQuery
                .Where(j => j.Status == JournalEntryStatus.POSTED && j.EntryDate >= startOfWeek)
                .SumAsync(j => (decimal?)j.TotalDebit) ?? 0;

            var today = DateTime.Today;
            // Grouping on a constant key gives count and sum in a single query; when nothing was
            // posted today FirstOrDefault returns null and both values fall back to 0.
            var dailyResult = await baseQuery
                .Where(j => j.Status == JournalEntryStatus.POSTED && j.EntryDate.Date == today)
                .GroupBy(j => 1)
                .Select(g => new { Count = g.Count(), Total = g.Sum(x => (decimal?)x.TotalDebit) ?? 0 })
                .FirstOrDefaultAsync();
            DailyAmount = dailyResult?.Total ?? 0;
            DailyVoucherCount = dailyResult?.Count ?? 0;

            // Counts posted vouchers dated on or after the first day of the current month, with
            // the same bounds as MonthlyAmount.
            MonthlyVoucherCount = await baseQuery
                .Where(j => j.Status == JournalEntryStatus.POSTED && j.EntryDate >= firstDayOfMonth)
                .CountAsync();

            // Ortalama fiş tutarı
            AvgVoucherAmount = TotalVouchers > 0 ? TotalAmount / TotalVouchers : 0;

            // En yuksek masraf kategorisi (hesap kodu 6xx/7xx)
            var topCategory = await context.Set<JournalEntryDetail>()
                .AsNoTracking()
                .Where(d => d.JournalEntry.ReferenceType == "EXPENSE"
                    && d.JournalEntry.Status == JournalEntryStatus.POSTED
                    && d.Account != null
                    && (d.Account.Code.StartsWith("6") || d.Account.Code.StartsWith("7"))
                    && d.DebitAmount > 0)
                .GroupBy(d => d.Account.Name)
                .Select(g => new { Name = g.Key, Total = g.Sum(x => (decimal?)x.DebitAmount) ?? 0 })
                .OrderByDescending(x => x.Total)
                .FirstOrDefaultAsync();

            // The category is grouped by account name, so accounts sharing a name are added
            // together; "-" is shown when no posted debit line is found on a 6xx or 7xx account.
            TopExpenseCategory = topCategory?.Name ?? "-";
            TopExpenseCategoryAmount = topCategory?.Total ?? 0;

            // Stat kartlarini guncelle
            Statistic1Count = TotalVouchers;
            Statistic2Count = PostedVouchers;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called by the base query pipeline; each set filter adds its own Where, so they combine with
    /// AND.
    /// </summary>
    protected override IQueryable<JournalEntry> ApplyAdvancedFilters(IQueryable<JournalEntry> query)
    {
        if (!string.IsNullOrWhiteSpace(SelectedStatus))
        {
            // SelectedStatus has to hold a JournalEntryStatus member name, because Enum.Parse
            // throws on any other non-blank text.
            var status = Enum.Parse<JournalEntryStatus>(SelectedStatus);
            query = query.Where(j => j.Status == status);
        }

        if (FilterStartDate.HasValue)
        {
            query = query.Where(j => j.EntryDate >= FilterStartDate.Value);
        }

        if (FilterEndDate.HasValue)
        {
            // The end day is included whole, so entries made later that same day still match.
            query = query.Where(j => j.EntryDate < FilterEndDate.Value.Date.AddDays(1));
        }

        return query;
    }

    /// <summary>
    /// Resetting each property fires its change handler, so a search may run for each one that
    /// actually changed before the base clears its own state.
    /// </summary>
    protected override async Task ClearFiltersAsync()
    {
        SelectedStatus = "";
        FilterStartDate = null;
        FilterEndDate = null;
        await base.ClearFiltersAsync();
    }

    /// <summary>
    /// Text is matched as a substring of the entry number, description or reference number, and the
    /// two optional columns are checked for null first.
    /// </summary>
    protected override IQueryable<JournalEntry> ApplySearchFilter(IQueryable<JournalEntry> query, string searchText)
        => query.Where(j => j.EntryNumber.Contains(searchText)
                         || (j.Description != null && j.Description.Contains(searchText))
                         || (j.ReferenceNumber != null && j.ReferenceNumber.Contains(searchText)));

    /// <summary>
    /// Lines are loaded with their account, supplier and customer because the Get...Display helpers
    /// and CloneEntity read these navigation properties from list items.
    /// </summary>
    protected override IQueryable<JournalEntry> GetBaseQuery(CyriviaDbContext context)
    {
        return context.JournalEntries
            .AsNoTracking()
            .Include(j => j.Details)
                .ThenInclude(d => d.Account)
            .Include(j => j.Details)
                .ThenInclude(d => d.Supplier)
            .Include(j => j.Details)
                .ThenInclude(d => d.Customer)
            .Where(j => j.ReferenceType == "EXPENSE");
    }

    /// <summary>
    /// Together with the EntryDate order below, the grid shows the newest vouchers first.
    /// </summary>
    protected override bool DefaultOrderDescending => true;

    protected override System.Linq.Expressions.Expression<Func<JournalEntry, object>> GetDefaultOrderExpression()
    {
        return j => j.EntryDate;
    }

    protected override JournalEntry CreateNewEntity()
    {
        // The entry number stays empty until SaveAsync gives it one, and the type, source and
        // status defaults mark the voucher as a manual expense draft.
        var newEntry = new JournalEntry
        {
            EntryNumber = "",
            EntryDate = DateTime.Now,
            EntryType = JournalEntryType.GENERAL,
            Source = JournalEntrySource.MANUAL,
            ReferenceType = "EXPENSE",
            Status = JournalEntryStatus.DRAFT,
            FiscalYear = DateTime.Now.Year,
            FiscalMonth = DateTime.Now.Month,
            IsActive = true,
            Details = new List<JournalEntryDetail>()
        };

        // Boş başlangıç
        EditingDetails = new ObservableCollection<JournalEntryDetail>
        {
            new()
            {
                // The two starter lines have no account or amount yet, so ValidateEntity rejects
                // them until the user fills both in.
                LineNumber = 1,
                Description = "Gider",
                DebitAmount = 0,
                CreditAmount = 0
            },
            new()
            {
                LineNumber = 2,
                Description = "Ödeme",
                DebitAmount = 0,
                CreditAmount = 0
            }
        };

        // The totals must be raised again after EditingDetails is replaced, or the balance display
        // keeps showing the previous voucher.
        NotifyDetailTotals();

        return newEntry;
    }

    /// <summary>
    /// Builds the header copy used as EditingItem; its Details property points to the same
    /// collection as the source, while the editable lines are made as new objects in
    /// EditingDetails.
    /// </summary>
    protected override JournalEntry CloneEntity(JournalEntry source)
    {
        var clone = new JournalEntry
        {
            Id = source.Id,
            EntryNumber = source.EntryNumber,
            EntryDate = source.EntryDate,
            EntryType = source.EntryType,
            Source = source.Source,
            ReferenceType = source.ReferenceType,
            ReferenceId = source.ReferenceId,
            ReferenceNumber = source.ReferenceNumber,
            TotalDebit = source.TotalDebit,
            TotalCredit = source.TotalCredit,
            Status = source.Status,
            Description = source.Description,
            FiscalYear = source.FiscalYear,
            FiscalMonth = source.FiscalMonth,
            ApprovedBy = source.ApprovedBy,
            ApprovedDate = source.ApprovedDate,
            IsReversed = source.IsReversed,
            IsActive = source.IsActive,
            Details = source.Details
        };

        // Lines are copied field by field and sorted by LineNumber, so edits in the form do not
        // change the list item's own details.
        EditingDetails = new ObservableCollection<JournalEntryDetail>(
            (source.Details ?? new List<JournalEntryDetail>()).Select(d => new JournalEntryDetail
            {
                Id = d.Id,
                JournalEntryId = d.JournalEntryId,
                LineNumber = d.LineNumber,
                AccountId = d.AccountId,
                Account = d.Account,
                DebitAmount = d.DebitAmount,
                CreditAmount = d.CreditAmount,
                CurrencyId = d.CurrencyId,
                ExchangeRate = d.ExchangeRate,
                CostCenterId = d.CostCenterId,
                SupplierId = d.SupplierId,
                CustomerId = d.CustomerId,
                Description = d.Description,
                IsActive = d.IsActive
            }).OrderBy(d => d.LineNumber));

        NotifyDetailTotals();

        return clone;
    }

    protected override bool ValidateEntity(JournalEntry entity)
    {
        if (string.IsNullOrWhiteSpace(entity.Description))
        {
            SetError("Açıklama girilmelidir!");
            return false;
        }

        if (EditingDetails.Count == 0)
        {
            SetError("En az bir detail satırı eklenmelidir!");
            return false;
        }

        foreach (var detail in EditingDetails)
        {
            // An AccountId of zero or below counts as no account chosen.
            if (detail.AccountId <= 0)
            {
                SetError($"Satır {detail.LineNumber}: Hesap seçilmelidir!");
                return false;
            }

            // A line may carry both a debit and a credit; it is rejected only when both are zero.
            if (detail.DebitAmount == 0 && detail.CreditAmount == 0)
            {
                SetError($"Satır {detail.LineNumber}: Borç veya alacak tutarı girilmelidir!");
                return false;
            }
        }

        if (!IsBalanced)
        {
            SetError($"Borç ve alacak toplamları eşit olmalıdır! Fark: {EditingDifference:N2}");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Opens the detail page in read-only mode, using the row passed in or else the current
    /// selection; IsViewMode is set before IsEditing so the page opens read-only.
    /// </summary>
    protected override async Task ViewDetailsAsync(JournalEntry? item)
    {
        var entry = item ?? SelectedItem;
        if (entry == null) return;

        SelectedItem = entry;
        EditingItem = CloneEntity(entry);
        IsNewRecord = false;
        IsViewMode = true;
        IsEditing = true;
        // The linked-invoice banner loads after the page is open, and a failed lookup leaves it
        // empty.
        await LoadLinkedDocumentInfoAsync(entry);
    }

    /// <summary>
    /// Fişin ReferenceId'sine bağlı alış faturası bilgisini yükle
    /// ve "Bağlı Belge" bannerındaki açıklamayı güncelle.
    /// </summary>
    private async Task LoadLinkedDocumentInfoAsync(JournalEntry entry)
    {
        // Clearing the banner first keeps the previous voucher's invoice from showing while this
        // lookup runs or when it finds nothing.
        LinkedDocumentInfo = null;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // ReferenceId takes priority; the reference number is tried only when no Id is set,
            // and an Id without a matching invoice shows no banner.
            if (entry.ReferenceId is int refId)
            {
                var invoice = await context.PurchaseInvoices
                    .Include(pi => pi.Supplier)
                    .Where(pi => pi.Id == refId)
                    .Select(pi => new
                    {
                        pi.InvoiceNumber,
                        SupplierName = pi.Supplier != null ? pi.Supplier.CompanyName : ""
                    })
                    .FirstOrDefaultAsync();

                if (invoice != null)
                {
                    LinkedDocumentInfo = $"Alış Faturası: {invoice.InvoiceNumber} — {invoice.SupplierName}";
                }
            }
            else if (!string.IsNullOrWhiteSpace(entry.ReferenceNumber))
            {
                // The reference number may match either our own invoice number or the supplier's
                // invoice number, and the first match is used.
                var invoice = await context.PurchaseInvoices
                    .Include(pi => pi.Supplier)
                    .Where(pi => pi.InvoiceNumber == entry.ReferenceNumber
                              || pi.SupplierInvoiceNumber == entry.ReferenceNumber)
                    .Select(pi => new
                    {
                        pi.InvoiceNumber,
                        SupplierName = pi.Supplier != null ? pi.Supplier.CompanyName : ""
                    })
                    .FirstOrDefaultAsync();

                if (invoice != null)
                {
                    LinkedDocumentInfo = $"Alış Faturası: {invoice.InvoiceNumber} — {invoice.SupplierName}";
                }
            }
        }
        catch
        {
            // Info opsiyonel — hata durumunda banner gözükmez
        }
    }

    /// <summary>
    /// Whenever editing ends, view mode is reset so that the next voucher opened for editing is not
    /// read-only.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName == nameof(IsEditing) && !IsEditing)
        {
            IsViewMode = false;
        }
    }
    [RelayCommand]
    private void AddDetailLine()
    {
        var maxLineNumber = EditingDetails.Count > 0 ? EditingDetails.Max(d => d.LineNumber) : 0;
        EditingDetails.Add(new JournalEntryDetail
        {
            LineNumber = maxLineNumber + 1,
            DebitAmount = 0,
            CreditAmount = 0,
            IsActive = true
        });

        NotifyDetailTotals();
    }

    [RelayCommand]
    private void RemoveDetailLine(JournalEntryDetail? detail)
    {
        if (detail == null) return;

        EditingDetails.Remove(detail);
        int lineNo = 1;
        foreach (var d in EditingDetails)
        {
            d.LineNumber = lineNo++;
        }

        NotifyDetailTotals();
    }

    /// <summary>
    /// Bound to the form so that edits to a line's debit or credit, which raise no change on the
    /// totals, refresh the totals and the balance flag.
    /// </summary>
    [RelayCommand]
    private void RecalculateTotals()
    {
        NotifyDetailTotals();
    }

    private void NotifyDetailTotals()
    {
        OnPropertyChanged(nameof(EditingTotalDebit));
        OnPropertyChanged(nameof(EditingTotalCredit));
        OnPropertyChanged(nameof(EditingDifference));
        OnPropertyChanged(nameof(IsBalanced));
    }

    /// <summary>
    /// Status is checked against the selected list item, then the entry is read again by Id in a
    /// new context and only status and approval date are changed.
    /// </summary>
    [RelayCommand]
    private async Task PostVoucherAsync()
    {
        if (SelectedItem == null) return;

        if (SelectedItem.Status != JournalEntryStatus.DRAFT)
        {
            SetError("Sadece taslak durumdaki fişler muhasebeleştirilebilir!");
            return;
        }

        // FinansOnay.Sor returns the user's yes/no answer, and nothing is written to the database
        // unless it is yes.
        var onayla = FinansOnay.Sor(
            $"'{SelectedItem.EntryNumber}' numaralı gider fişi muhasebeleştirilecek. Onaylıyor musunuz?",
            "Muhasebeleştirme Onayı",
            $"Fiş tarihi: {SelectedItem.EntryDate:dd.MM.yyyy}\n" +
            "Muhasebeleştirilen fiş taslak durumundan çıkar ve doğrudan silinemez; geri almak için iptal (storno) gerekir.");
        if (!onayla) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var entry = await context.JournalEntries.FindAsync(SelectedItem.Id);
            if (entry != null)
            {
                entry.Status = JournalEntryStatus.POSTED;
                entry.ApprovedDate = DateTime.Now;
                await context.SaveChangesAsync();
                ShowSuccess("Gider fişi muhasebeleştirildi.");
            }

            // The list is refreshed even when the entry is no longer found, so that a removed
            // voucher disappears from the grid.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Muhasebeleştirme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Any voucher that is not already cancelled can be cancelled, whether draft or posted; the row
    /// stays, and only its status and IsReversed flag change.
    /// </summary>
    [RelayCommand]
    private async Task CancelVoucherAsync()
    {
        if (SelectedItem == null) return;

        if (SelectedItem.Status == JournalEntryStatus.CANCELLED)
        {
            SetError("Bu fiş zaten iptal edilmiş!");
            return;
        }

        var onayla = FinansOnay.Sor(
            $"'{SelectedItem.EntryNumber}' numaralı gider fişi iptal edilecek. Onaylıyor musunuz?",
            "İptal Onayı",
            $"Fiş tarihi: {SelectedItem.EntryDate:dd.MM.yyyy}\n" +
            "Fiş kaydı listede kalır, durumu 'İptal' olur.");
        if (!onayla) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            var entry = await context.JournalEntries.FindAsync(SelectedItem.Id);
            if (entry != null)
            {
                entry.Status = JournalEntryStatus.CANCELLED;
                entry.IsReversed = true;
                await context.SaveChangesAsync();
                ShowSuccess("Gider fişi iptal edildi.");
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"İptal sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Validation runs before IsLoading is set, so a rejected voucher returns with the error shown
    /// and never opens a context.
    /// </summary>
    protected override async Task SaveAsync()
    {
        try
        {
            if (!ValidateEntity(EditingItem)) return;

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Header totals are always taken from the working lines, so a saved voucher's
            // TotalDebit and TotalCredit match what the balance check saw.
            EditingItem.TotalDebit = EditingTotalDebit;
            EditingItem.TotalCredit = EditingTotalCredit;
            EditingItem.ReferenceType = "EXPENSE";
            EditingItem.Source = JournalEntrySource.MANUAL;

            if (IsNewRecord)
            {
                // The number is generated inside the same context just before the insert, from the
                // highest existing number for the current year.
                EditingItem.EntryNumber = await GenerateEntryNumberAsync(context);

                // New rows are built from EditingDetails rather than reused, so the working copies
                // stay detached from this context.
                EditingItem.Details = EditingDetails.Select(d => new JournalEntryDetail
                {
                    LineNumber = d.LineNumber,
                    AccountId = d.AccountId,
                    DebitAmount = d.DebitAmount,
                    CreditAmount = d.CreditAmount,
                    CurrencyId = d.CurrencyId,
                    ExchangeRate = d.ExchangeRate,
                    CostCenterId = d.CostCenterId,
                    Description = d.Description,
                    IsActive = true
                }).ToList();

                context.JournalEntries.Add(EditingItem);
                await context.SaveChangesAsync();

                ShowSuccess("Gider fişi başarıyla oluşturuldu.");
            }
            else
            {
                // The stored entry is loaded with its lines, and only the header fields listed
                // below are overwritten; status, type and approval keep their stored values.
                var existing = await context.JournalEntries
                    .Include(j => j.Details)
                    .FirstOrDefaultAsync(j => j.Id == EditingItem.Id);

                if (existing != null)
                {
                    existing.EntryDate = EditingItem.EntryDate;
                    existing.Description = EditingItem.Description;
                    existing.ReferenceNumber = EditingItem.ReferenceNumber;
                    existing.FiscalYear = EditingItem.FiscalYear;
                    existing.FiscalMonth = EditingItem.FiscalMonth;
                    existing.TotalDebit = EditingItem.TotalDebit;
                    existing.TotalCredit = EditingItem.TotalCredit;

                    // Existing lines are deleted and re-created from EditingDetails, so after an
                    // update every line is a new row even when its content did not change.
                    context.Set<JournalEntryDetail>().RemoveRange(existing.Details);

                    foreach (var detail in EditingDetails)
                    {
                        existing.Details.Add(new JournalEntryDetail
                        {
                            JournalEntryId = existing.Id,
                            LineNumber = detail.LineNumber,
                            AccountId = detail.AccountId,
                            DebitAmount = detail.DebitAmount,
                            CreditAmount = detail.CreditAmount,
                            CurrencyId = detail.CurrencyId,
                            ExchangeRate = detail.ExchangeRate,
                            CostCenterId = detail.CostCenterId,
                            SupplierId = detail.SupplierId,
                            CustomerId = detail.CustomerId,
                            Description = detail.Description,
                            IsActive = true
                        });
                    }

                    await context.SaveChangesAsync();
                    ShowSuccess("Gider fişi başarıyla güncellendi.");
                }
            }

            // Ending editing here also resets IsViewMode through the OnPropertyChanged override,
            // before the list is reloaded.
            IsEditing = false;
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Kayıt sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Posted vouchers are blocked, while drafts and cancelled vouchers can be deleted once the
    /// user confirms.
    /// </summary>
    protected override async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null) return;

        if (SelectedItem.Status == JournalEntryStatus.POSTED)
        {
            SetError("Muhasebeleşmiş fişler silinemez! Önce iptal edin.");
            return;
        }

        var onayla = FinansOnay.Sor(
            $"'{SelectedItem.EntryNumber}' numaralı gider fişi kalıcı olarak silinecek. Onaylıyor musunuz?",
            "Silme Onayı",
            $"Fiş tarihi: {SelectedItem.EntryDate:dd.MM.yyyy}",
            true);
        if (!onayla) return;

        try
        {
            IsLoading = true;
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Lines are loaded and marked for removal before the header, and one SaveChangesAsync
            // writes both deletions.
            var details = await context.Set<JournalEntryDetail>()
                .Where(d => d.JournalEntryId == SelectedItem.Id)
                .ToListAsync();

            context.Set<JournalEntryDetail>().RemoveRange(details);

            var entry = await context.JournalEntries.FindAsync(SelectedItem.Id);
            if (entry != null)
            {
                context.JournalEntries.Remove(entry);
                await context.SaveChangesAsync();
                ShowSuccess("Gider fişi başarıyla silindi.");
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Silme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Numbers take the form GDF-&lt;year&gt;-NNNNN. The highest existing one for the year is found
    /// by descending string order, which the zero padding keeps the same as numeric order, e.g.
    /// GDF-&lt;year&gt;-00042 gives GDF-&lt;year&gt;-00043; when there is none, or its tail is not
    /// a number, 1 is used.
    /// </summary>
    private async Task<string> GenerateEntryNumberAsync(CyriviaDbContext context)
    {
        var year = DateTime.Now.Year;
        var prefix = $"GDF-{year}-";

        var lastEntry = await context.JournalEntries
            .Where(j => j.ReferenceType == "EXPENSE" && j.EntryNumber.StartsWith(prefix))
            .OrderByDescending(j => j.EntryNumber)
            .Select(j => j.EntryNumber)
            .FirstOrDefaultAsync();

        int nextNumber = 1;
        if (lastEntry != null && int.TryParse(lastEntry.Replace(prefix, ""), out int lastNum))
        {
            nextNumber = lastNum + 1;
        }

        return $"{prefix}{nextNumber:D5}";
    }

    /// <summary>
    /// The old timer is stopped and disposed before a new one starts, so an earlier message's
    /// countdown cannot clear a newer message.
    /// </summary>
    private void ShowSuccess(string message)
    {
        _successTimer?.Stop();
        _successTimer?.Dispose();
        SuccessMessage = message;
        _successTimer = new System.Timers.Timer(4000);
        _successTimer.Elapsed += (s, e) =>
        {
            _successTimer?.Stop();
            // Elapsed fires on a thread-pool thread, so the UI-bound property is cleared through
            // the application dispatcher.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() => SuccessMessage = null);
        };
        // With AutoReset off the timer fires once, four seconds after Start.
        _successTimer.AutoReset = false;
        _successTimer.Start();
    }

    [RelayCommand]
    private void DismissSuccess()
    {
        SuccessMessage = null;
    }

    /// <summary>
    /// Görüntülemeden düzenleme moduna geç (muhasebeleşmemiş fişlerde "Düzenle").
    /// </summary>
    [RelayCommand]
    private void EditFromView()
    {
        // Only the read-only flag changes; EditingItem and EditingDetails already hold the copies
        // made when the voucher was opened.
        IsViewMode = false;
    }

    /// <summary>
    /// Bağlı alış faturasını aç (varsa Mal Alım Faturaları sayfasına yönlendir).
    /// </summary>
    [RelayCommand]
    private async Task OpenRelatedDocumentAsync()
    {
        if (SelectedItem == null) return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // The invoice is resolved the same way as the banner: ReferenceId first, otherwise a
            // match on our invoice number or the supplier's invoice number.
            var refId = SelectedItem.ReferenceId;
            if (refId == null && !string.IsNullOrWhiteSpace(SelectedItem.ReferenceNumber))
            {
                var pi = await context.PurchaseInvoices
                    .Where(p => p.InvoiceNumber == SelectedItem.ReferenceNumber
                             || p.SupplierInvoiceNumber == SelectedItem.ReferenceNumber)
                    .Select(p => new { p.Id })
                    .FirstOrDefaultAsync();
                refId = pi?.Id;
            }

            if (refId != null)
            {
                // Navigation goes through the MainViewModel from the service provider; when none
                // is registered, nothing happens.
                var mainVm = _serviceProvider.GetService(typeof(MainViewModel)) as MainViewModel;
                if (mainVm != null)
                {
                    await mainVm.NavigateToEditPurchaseInvoice(refId.Value);
                }
            }
            else
            {
                FinansOnay.Bilgi(
                    "Bu gider fişine bağlı bir alış faturası bulunamadı.",
                    "Bağlı Belge",
                    MessageType.Info);
            }
        }
        catch (Exception ex)
        {
            SetError($"Belge açılırken hata oluştu: {ex.Message}");
        }
    }

    /// <summary>
    /// Shows the account of the first line with a debit amount, and "-" when there is none or its
    /// account was not loaded.
    /// </summary>
    public string GetExpenseAccountDisplay(JournalEntry entry)
    {
        var accountDetail = entry.Details?.FirstOrDefault(d => d.DebitAmount > 0);
        return accountDetail?.Account != null
            ? $"{accountDetail.Account.Code} - {accountDetail.Account.Name}"
            : "-";
    }

    /// <summary>
    /// Ödeme (kredi) satırındaki hesabı gösterir.
    /// </summary>
    public string GetPaymentAccountDisplay(JournalEntry entry)
    {
        var accountDetail = entry.Details?.FirstOrDefault(d => d.CreditAmount > 0);
        return accountDetail?.Account != null
            ? $"{accountDetail.Account.Code} - {accountDetail.Account.Name}"
            : "-";
    }

    /// <summary>
    /// Ödeme (kredi) satırındaki tedarikçi veya müşteri adını, yoksa satır açıklamasını gösterir.
    /// </summary>
    public string GetSupplierDisplay(JournalEntry entry)
    {
        // Uses the first credit line, preferring the supplier, then the customer, then the line's
        // description, and "-" when there is no credit line.
        var detail = entry.Details?.FirstOrDefault(d => d.CreditAmount > 0);
        if (detail?.Supplier != null)
            return detail.Supplier.CompanyName;
        if (detail?.Customer != null)
            return detail.Customer.CompanyName;

        return detail?.Description ?? "-";
    }

    /// <summary>
    /// Maps each status to a hex badge color, and any value not listed falls back to the same grey
    /// as CANCELLED.
    /// </summary>
    public static string GetVoucherStatusColor(JournalEntryStatus status) => status switch
    {
        JournalEntryStatus.DRAFT => "#FF9800",
        JournalEntryStatus.POSTED => "#4CAF50",
        JournalEntryStatus.CANCELLED => "#9E9E9E",
        _ => "#9E9E9E"
    };
}
