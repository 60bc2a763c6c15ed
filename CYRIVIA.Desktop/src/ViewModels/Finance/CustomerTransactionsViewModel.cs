/*
 * Lists, filters, edits and deletes a customer's current-account entries, and keeps that
 * customer's stored balance in step with every manual change. The inherited list page drives
 * loading: it calls GetBaseQuery, narrows it with ApplySearchFilter and ApplyAdvancedFilters, and
 * fills lookups and summary cards through LoadLookupsAsync and LoadStatisticsAsync. Entries tied
 * to a source document are read-only here. They open in view mode, and Edit and
 * DeleteSelectedAsync refuse them. Each save or delete writes the entry first and then runs
 * CurrentAccountBalanceUpdater.RecalculateAsync in the same context. Changing the customer or
 * transaction-type filter starts a new search on its own.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Finance;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace CYRIVIA.Desktop.ViewModels.Finance;

/// <summary>
/// Müşteri Cari Hesap Yönetimi ViewModel
/// </summary>
public partial class CustomerTransactionsViewModel : ModernListPageViewModel<CurrentAccountTransaction>
{
    /// <summary>
    /// Users without this permission code are refused the page by the base class check that reads
    /// it.
    /// </summary>
    public override string RequiredPermissionCode => "FIN.CUSTTRANS.VIEW";

    public CustomerTransactionsViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IServiceProvider serviceProvider)
        : base(contextFactory, serviceProvider, "Müşteri Cari", "Müşteri cari hesap hareketleri", "AccountCash")
    {
        ConfigureStatistics(
            "Toplam Borç", "ArrowUpBold", "#DCFCE7",
            "Toplam Alacak", "ArrowDownBold", "#E6F0FA",
            "Net Bakiye", "ScaleBalance", "#F3E8FF",
            "Vadesi Geçmiş", "AlertCircle", "#FEE2E2");

        // Started without awaiting so the constructor returns at once; failures surface through
        // whatever error handling InitializeAsync has, not to the caller.
        _ = InitializeAsync();
    }

    #region Observable Properties

    [ObservableProperty] private string? _successMessage;

    // Lookups
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = new();
    /// <summary>
    /// Lookup collections are replaced with new instances rather than cleared and refilled, so
    /// bindings see one change notification per reload.
    /// </summary>
    [ObservableProperty] private ObservableCollection<Currency> _currencies = new();
    /// <summary>
    /// Holds at most 20 customer balances, ordered by absolute balance, and is not narrowed by the
    /// page filters.
    /// </summary>
    [ObservableProperty] private ObservableCollection<CurrentAccountBalance> _customerBalances = new();

    // Filtreler
    [ObservableProperty] private int? _selectedCustomerId;
    /// <summary>
    /// The date bounds do not trigger a search when changed, unlike the customer and
    /// transaction-type filters at the end of the class.
    /// </summary>
    [ObservableProperty] private DateTime? _dateFrom;
    [ObservableProperty] private DateTime? _dateTo;
    [ObservableProperty] private string? _selectedTransactionType;

    // Statistics
    [ObservableProperty] private decimal _totalDebit = 0;
    [ObservableProperty] private decimal _totalCredit = 0;
    [ObservableProperty] private decimal _balance = 0;
    [ObservableProperty] private decimal _overdueAmount = 0;
    /// <summary>
    /// True while an entry is shown read-only through ViewDetailsAsync; SaveAsync then closes the
    /// form without writing.
    /// </summary>
    [ObservableProperty] private bool _isViewMode;

    /// <summary>
    /// Each string must equal a CurrentTransactionType member name exactly, because
    /// ApplyAdvancedFilters compares it against TransactionType.ToString().
    /// </summary>
    public string[] TransactionTypes => [
        "SALES_INVOICE", "SALES_RETURN", "CUSTOMER_PAYMENT", "CUSTOMER_REFUND",
        "CUSTOMER_CHECK", "OPENING_BALANCE", "ADJUSTMENT", "DEBIT_NOTE", "CREDIT_NOTE"
    ];

    #endregion

    #region Override Methods

    /// <summary>
    /// Customers are partners typed Customer or Both that are also active, sorted by company name;
    /// currencies are active ones sorted by code. Errors are reported through SetError rather than
    /// thrown.
    /// </summary>
    protected override async Task LoadLookupsAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var customers = await context.BusinessPartners
                .AsNoTracking()
                .Where(bp => (bp.PartnerType == BusinessPartnerType.Customer || bp.PartnerType == BusinessPartnerType.Both) && bp.IsActive)
                .OrderBy(bp => bp.CompanyName)
                .ToListAsync();
            Customers = new ObservableCollection<BusinessPartner>(customers);

            var currencies = await context.Currencies
                .AsNoTracking()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .ToListAsync();
            Currencies = new ObservableCollection<Currency>(currencies);
        }
        catch (Exception ex)
        {
            SetError($"Lookup verileri yüklenirken hata: {ex.Message}");
        }
    }

    /// <summary>
    /// Özet değerleri aktif filtrelere göre yeniden hesaplar; aktif arama/filtreler
    /// aynı sorguya uygulanıp DB'de toplanır.
    /// </summary>
    protected override async Task LoadStatisticsAsync()
    {
        // Errors are swallowed, so the totals and the balance list keep their previous values when
        // a query fails.
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var query = GetBaseQuery(context);
            if (!string.IsNullOrWhiteSpace(SearchText))
                query = ApplySearchFilter(query, SearchText);
            query = ApplyAdvancedFilters(query);

            // Only active rows count toward the totals, although the list query itself adds no
            // IsActive filter.
            var activeStats = query.Where(t => t.IsActive);

            TotalDebit = await activeStats.SumAsync(t => t.DebitAmount);
            TotalCredit = await activeStats.SumAsync(t => t.CreditAmount);
            // Worked example: total debit 1,000 and total credit 400 give a net balance of 600; a
            // negative result means credits exceed debits.
            Balance = TotalDebit - TotalCredit;
            OverdueAmount = await CurrentAccountBalanceUpdater.PortfoyVadesiGecmisAsync(activeStats, CurrentAccountType.Customer, DateTime.Today);

            var balances = await context.CurrentAccountBalances
                .AsNoTracking()
                .Include(b => b.Customer)
                .Include(b => b.Currency)
                .Where(b => b.AccountType == CurrentAccountType.Customer)
                .OrderByDescending(b => Math.Abs(b.Balance))
                .Take(20)
                .ToListAsync();
            CustomerBalances = new ObservableCollection<CurrentAccountBalance>(balances);
        }
        catch
        {
            // İstatistik yükleme hatası sessizce geçilir
        }
    }

    /// <summary>
    /// Search is a substring match against transaction number, document number, description or the
    /// customer's company name, and each field is null-checked first. Matching on the company name
    /// relies on Customer being included by GetBaseQuery.
    /// </summary>
    protected override IQueryable<CurrentAccountTransaction> ApplySearchFilter(IQueryable<CurrentAccountTransaction> query, string searchText)
        => query.Where(t => (t.TransactionNumber != null && t.TransactionNumber.Contains(searchText))
                         || (t.DocumentNumber != null && t.DocumentNumber.Contains(searchText))
                         || (t.Description != null && t.Description.Contains(searchText))
                         || (t.Customer != null && t.Customer.CompanyName != null && t.Customer.CompanyName.Contains(searchText)));

    protected override IQueryable<CurrentAccountTransaction> ApplyAdvancedFilters(IQueryable<CurrentAccountTransaction> query)
    {
        if (SelectedCustomerId.HasValue)
        {
            query = query.Where(t => t.CustomerId == SelectedCustomerId.Value);
        }

        if (!string.IsNullOrWhiteSpace(SelectedTransactionType))
        {
            // The enum is compared by its name, so a selected value such as "ADJUSTMENT" matches
            // only entries whose TransactionType member is named exactly that.
            query = query.Where(t => t.TransactionType.ToString() == SelectedTransactionType);
        }

        if (DateFrom.HasValue)
        {
            // The start bound compares the full DateTime value and is inclusive.
            query = query.Where(t => t.TransactionDate >= DateFrom.Value);
        }

        if (DateTo.HasValue)
        {
            // The DateTo day is included whole, so entries later that same day are in the range.
            query = query.Where(t => t.TransactionDate < DateTo.Value.Date.AddDays(1));
        }

        return query;
    }

    /// <summary>
    /// Each reset raises a change notification only if the value actually changed, and clearing the
    /// customer or type fires its own search before the base clear runs.
    /// </summary>
    protected override async Task ClearFiltersAsync()
    {
        SelectedCustomerId = null;
        SelectedTransactionType = null;
        DateFrom = null;
        DateTo = null;
        await base.ClearFiltersAsync();
    }

    /// <summary>
    /// Rows come untracked with Customer and Currency loaded, and only customer-side entries are
    /// returned. The untracked rows are why SaveAsync must attach edits with Update.
    /// </summary>
    protected override IQueryable<CurrentAccountTransaction> GetBaseQuery(CyriviaDbContext context)
    {
        return context.CurrentAccountTransactions
            .AsNoTracking()
            .Include(t => t.Customer)
            .Include(t => t.Currency)
            .Where(t => t.AccountType == CurrentAccountType.Customer);
    }

    protected override Expression<Func<CurrentAccountTransaction, object>> GetDefaultOrderExpression()
        => t => t.TransactionDate;

    /// <summary>
    /// The number is built from local time to the second, so two records created in the same second
    /// get the same number. The currency falls back from the default currency to the first loaded
    /// one, and then to 0 when no currencies are loaded.
    /// </summary>
    protected override CurrentAccountTransaction CreateNewEntity()
    {
        var transactionNumber = $"CAT{DateTime.Now:yyyyMMddHHmmss}";
        return new CurrentAccountTransaction
        {
            TransactionNumber = transactionNumber,
            TransactionDate = DateTime.Today,
            AccountType = CurrentAccountType.Customer,
            TransactionType = CurrentTransactionType.CUSTOMER_PAYMENT,
            CurrencyId = Currencies.FirstOrDefault(c => c.IsDefault)?.Id ?? Currencies.FirstOrDefault()?.Id ?? 0,
            ExchangeRate = 1,
            Description = string.Empty
        };
    }

    /// <summary>
    /// Copies every scalar field into a separate instance, so changes on the copy leave the source
    /// row untouched. The Customer and Currency navigation objects are not copied.
    /// </summary>
    protected override CurrentAccountTransaction CloneEntity(CurrentAccountTransaction source)
    {
        return new CurrentAccountTransaction
        {
            Id = source.Id,
            TransactionNumber = source.TransactionNumber,
            TransactionDate = source.TransactionDate,
            DueDate = source.DueDate,
            AccountType = source.AccountType,
            CustomerId = source.CustomerId,
            TransactionType = source.TransactionType,
            DebitAmount = source.DebitAmount,
            CreditAmount = source.CreditAmount,
            CurrencyId = source.CurrencyId,
            ExchangeRate = source.ExchangeRate,
            AmountInLocalCurrency = source.AmountInLocalCurrency,
            DocumentType = source.DocumentType,
            DocumentId = source.DocumentId,
            DocumentNumber = source.DocumentNumber,
            Description = source.Description,
            SupplierId = source.SupplierId,
            BalanceAfter = source.BalanceAfter,
            OpenAmount = source.OpenAmount,
            ClosedAmount = source.ClosedAmount,
            IsClosed = source.IsClosed,
            IsAccounted = source.IsAccounted,
            PaymentTermId = source.PaymentTermId,
            CreatedDate = source.CreatedDate,
            CreatedBy = source.CreatedBy,
            ModifiedDate = source.ModifiedDate,
            ModifiedBy = source.ModifiedBy,
            IsActive = source.IsActive,
            IsDeleted = source.IsDeleted
        };
    }

    /// <summary>
    /// Checks run in order and stop at the first failure, which alone is reported. The amount rule
    /// rejects only the case where both debit and credit are zero.
    /// </summary>
    protected override bool ValidateEntity(CurrentAccountTransaction entity)
    {
        if (string.IsNullOrWhiteSpace(entity.TransactionNumber))
        {
            SetError("İşlem numarası boş olamaz!");
            return false;
        }

        if (entity.CustomerId == null)
        {
            SetError("Müşteri seçilmelidir!");
            return false;
        }

        if (entity.DebitAmount == 0 && entity.CreditAmount == 0)
        {
            SetError("Borç veya alacak tutarı girilmelidir!");
            return false;
        }

        return true;
    }

    #endregion

    #region View Details Support

    // F2 / "Detay Görüntüle" cari ekstreye değil hareket detayının kendisine gider.
    public override bool HasDetailsPage => true;

    /// <summary>
    /// Falls back to the selected row when no item is passed; with neither, it reports an error and
    /// returns without opening anything.
    /// </summary>
    protected override Task ViewDetailsAsync(CurrentAccountTransaction? item)
    {
        item ??= SelectedItem;
        if (item == null) { SetError("Lütfen bir hareket seçiniz."); return Task.CompletedTask; }
        // The base Edit is called past the lock on document entries, since viewing changes nothing;
        // view mode is switched on after it returns.
        base.Edit(item); // hareket her zaman Edit düzeni + trigger ile doldurulur
        IsViewMode = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Worked example: DocumentId 42 with DocumentType "INVOICE" counts as document-made and
    /// "opening" does not; DocumentId 42 with a null type counts too, since the null does not equal
    /// "OPENING".
    /// </summary>
    private static bool IsSystemGenerated(CurrentAccountTransaction t) =>
        t.DocumentId.HasValue && !string.Equals(t.DocumentType, "OPENING", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// View mode is reset only after the document-made check passes, so a refused edit leaves
    /// IsViewMode as it was.
    /// </summary>
    protected override void Edit(CurrentAccountTransaction? item)
    {
        item ??= SelectedItem;
        if (item != null && IsSystemGenerated(item))
        {
            SetError($"Bu hareket '{item.DocumentNumber ?? item.DocumentType}' belgesinden üretilmiş — " +
                     "elle düzenlenemez. Düzeltme kaynak belgede yapılmalı. (Detay için sağ-tık → Detay Görüntüle)");
            return;
        }
        IsViewMode = false;
        base.Edit(item);
    }

    /// <summary>
    /// Clears view mode first so that a form opened after viewing an entry becomes editable again.
    /// </summary>
    protected override void NewRecord()
    {
        IsViewMode = false;
        base.NewRecord();
    }

    /// <summary>
    /// A customer change on an existing entry makes both customers' balances be recalculated,
    /// because the entry must leave the old balance and join the new one.
    /// </summary>
    protected override async Task SaveAsync()
    {
        try
        {
            if (IsViewMode)
            {
                IsEditing = false;
                return;
            }

            // Validation errors are set by ValidateEntity itself, so this path returns before
            // IsLoading or ClearError are touched.
            if (!ValidateEntity(EditingItem)) return;

            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();
            // The customer the entry had before this edit, whose balance must also drop it when it moves.
            var oncekiMusteriId = IsNewRecord ? null : await context.CurrentAccountTransactions
                .Where(t => t.Id == EditingItem.Id).Select(t => t.CustomerId).FirstOrDefaultAsync();

            // Only the debit counts when it is positive; otherwise the credit is used. Worked
            // example: debit 0, credit 250, rate 1.5 gives an open amount of 250 and a local
            // amount of 375.
            EditingItem.OpenAmount = EditingItem.DebitAmount > 0
                ? EditingItem.DebitAmount
                : EditingItem.CreditAmount;
            EditingItem.AmountInLocalCurrency = (EditingItem.DebitAmount > 0
                ? EditingItem.DebitAmount
                : EditingItem.CreditAmount) * EditingItem.ExchangeRate;

            if (IsNewRecord)
            {
                context.CurrentAccountTransactions.Add(EditingItem);
                SuccessMessage = "Cari hareket başarıyla oluşturuldu.";
            }
            else
            {
                context.CurrentAccountTransactions.Update(EditingItem);
                SuccessMessage = "Cari hareket başarıyla güncellendi.";
            }

            // Called before SaveChangesAsync, while IsNewRecord still separates a create from an
            // update; the customer name comes from the loaded Customers lookup.
            context.Denetle("Finans",
                IsNewRecord ? "Create" : "Update", "CurrentAccountTransaction", IsNewRecord ? null : EditingItem.Id,
                $"Manuel müşteri cari hareketi {(IsNewRecord ? "oluşturuldu" : "güncellendi")}: " +
                $"{Customers.FirstOrDefault(c => c.Id == EditingItem.CustomerId)?.CompanyName}, borç {EditingItem.DebitAmount:N2} / alacak {EditingItem.CreditAmount:N2}",
                EditingItem.TransactionNumber, "INFO");

            // The entry is saved first so that the balance recalculation, which queries the
            // database, sees the new or changed row.
            await context.SaveChangesAsync();

            // ÖNEMLİ: cari hareket eklenince/değişince müşterinin bakiyesi de güncellenmeli
            if (EditingItem.CustomerId.HasValue)
                await CurrentAccountBalanceUpdater.RecalculateAsync(
                    context, CurrentAccountType.Customer, EditingItem.CustomerId.Value, EditingItem.CurrencyId);
            if (oncekiMusteriId.HasValue && oncekiMusteriId != EditingItem.CustomerId)
                await CurrentAccountBalanceUpdater.RecalculateAsync(
                    context, CurrentAccountType.Customer, oncekiMusteriId.Value, EditingItem.CurrencyId);
            // The second save stores whatever the recalculations changed in this context.
            await context.SaveChangesAsync();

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
    /// The guards run in order: selection, closed entry, document-made entry, then user
    /// confirmation. Any of them returns before a context is opened.
    /// </summary>
    protected override async Task DeleteSelectedAsync()
    {
        if (SelectedItem == null)
        {
            SetError("Lütfen bir hareket seçiniz.");
            return;
        }

        if (SelectedItem.IsClosed)
        {
            SetError("Kapatılmış hareketler silinemez!");
            return;
        }

        // Belge-türetme hareketleri fatura/çek/dekont işlemlerinden otomatik
        // üretilir; buradan silinirse cari bakiye ile belge/hareket defteri
        // ayrışır. Önce kaynak belge iptal edilmeli.
        if (IsSystemGenerated(SelectedItem))
        {
            SetError($"Bu hareket '{SelectedItem.DocumentNumber ?? SelectedItem.DocumentType}' belgesinden üretilmiş — " +
                     "buradan silinemez. Kaynak belgeyi iptal edin/silin.");
            return;
        }

        // Onay
        if (!Views.Dialogs.FinansOnay.Sor(
            $"'{SelectedItem.TransactionNumber}' müşteri cari hareketi kalıcı olarak silinecek. Onaylıyor musunuz?",
            "Silme Onayı",
            $"Tarih: {SelectedItem.TransactionDate:dd.MM.yyyy} · Borç: {SelectedItem.DebitAmount:N2} · " +
            $"Alacak: {SelectedItem.CreditAmount:N2}\nSilme sonrası cari bakiye yeniden hesaplanacak.",
            true))
            return;

        try
        {
            IsLoading = true;

            await using var context = await _contextFactory.CreateDbContextAsync();

            // When the row no longer exists, nothing is removed or recalculated, but the list is
            // still reloaded.
            var transaction = await context.CurrentAccountTransactions.FindAsync(SelectedItem.Id);
            if (transaction != null)
            {
                // Customer and currency are kept before Remove, so the balance can be recalculated
                // once the row is gone.
                var custId = transaction.CustomerId;
                var curId = transaction.CurrencyId;
                context.CurrentAccountTransactions.Remove(transaction);
                context.Denetle("Finans", "HardDelete", "CurrentAccountTransaction", transaction.Id,
                    $"Manuel müşteri cari hareketi kalıcı silindi: {SelectedItem.Customer?.CompanyName}, " +
                    $"borç {transaction.DebitAmount:N2} / alacak {transaction.CreditAmount:N2}", transaction.TransactionNumber, "CRITICAL");
                // The delete is saved before the recalculation so that the removed amount is no
                // longer counted.
                await context.SaveChangesAsync();

                // ÖNEMLİ: cari hareket silinince müşterinin bakiyesi de güncellenmeli
                if (custId.HasValue)
                    await CurrentAccountBalanceUpdater.RecalculateAsync(
                        context, CurrentAccountType.Customer, custId.Value, curId);
                await context.SaveChangesAsync();

                SuccessMessage = "Cari hareket silindi ve bakiye yeniden hesaplandı.";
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

    #endregion

    #region Belgeden açma (Müşteri Cari Takip)

    /// <summary>
    /// Invoice types open the specific invoice by DocumentId, while receipts and checks open only
    /// their list pages. Any other type, including an empty one, reports that it cannot be opened
    /// directly.
    /// </summary>
    [RelayCommand]
    private async Task OpenRelatedDocumentAsync()
    {
        var tx = SelectedItem;
        if (tx == null) { SetError("Lütfen bir hareket seçiniz."); return; }
        if (tx.DocumentId == null) { SetError("Bu hareket bir belgeye bağlı değil (manuel kayıt)."); return; }
        // Returns silently, without an error message, when the main view model cannot be resolved
        // from the service provider.
        if (_serviceProvider.GetService(typeof(MainViewModel)) is not MainViewModel main) return;

        switch ((tx.DocumentType ?? string.Empty).ToUpperInvariant())
        {
            case "SALES_INVOICE":
            case "INVOICE":
                await main.NavigateToSalesInvoiceDetail(tx.DocumentId.Value);
                break;
            case "PAYMENT_RECEIPT":
            case "RECEIPT":
                main.NavigateToPaymentReceipts();
                break;
            case "CHECK":
                main.NavigateToChecksCommand.Execute(null);
                break;
            default:
                SetError($"'{tx.DocumentType}' belge türü için doğrudan açma desteklenmiyor. Belge no: {tx.DocumentNumber}");
                break;
        }
    }

    /// <summary>
    /// Navigates first and loads the statement only if the page that became current is a
    /// CustomerStatementViewModel; rows without a customer do nothing.
    /// </summary>
    [RelayCommand]
    private async Task ViewStatementAsync()
    {
        if (SelectedItem?.CustomerId == null) return;
        if (_serviceProvider.GetService(typeof(MainViewModel)) is MainViewModel main)
        {
            main.NavigateToCustomerStatementCommand.Execute(null);
            if (main.CurrentViewModel is CustomerStatementViewModel statement)
                await statement.LoadForPartnerAsync(SelectedItem.CustomerId.Value);
        }
    }

    /// <summary>Seçili müşterinin açılış bakiyesini girer ya da düzeltir.</summary>
    [RelayCommand]
    private async Task OpenOpeningBalanceAsync()
    {
        // Uses the customer chosen in the filter, not the customer of the selected row, so a
        // customer filter must be set first.
        var customer = Customers.FirstOrDefault(c => c.Id == SelectedCustomerId);
        if (customer == null) { SetError("Lütfen bir müşteri seçiniz."); return; }
        var dialog = new Views.Dialogs.OpeningBalanceDialog(_contextFactory, customer, CurrentAccountType.Customer)
            { Owner = System.Windows.Application.Current.MainWindow };
        // Data is reloaded only when the dialog returns true; a cancelled or closed dialog leaves
        // the page unchanged.
        if (dialog.ShowDialog() != true) return;
        SuccessMessage = "Açılış bakiyesi kaydedildi.";
        await LoadDataAsync();
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Types not listed here fall back to their enum member name, so every value still gets some
    /// text.
    /// </summary>
    public static string GetTransactionTypeText(CurrentTransactionType type) => type switch
    {
        CurrentTransactionType.SalesInvoice => "Satış Faturası",
        CurrentTransactionType.SALES_RETURN => "Satış İadesi",
        CurrentTransactionType.CUSTOMER_PAYMENT => "Müşteri Tahsilat",
        CurrentTransactionType.CUSTOMER_REFUND => "Müşteri İade",
        CurrentTransactionType.CUSTOMER_CHECK => "Müşteri Çeki",
        CurrentTransactionType.OPENING_BALANCE => "Açılış Bakiyesi",
        CurrentTransactionType.ADJUSTMENT => "Düzeltme",
        CurrentTransactionType.DEBIT_NOTE => "Borç Dekontu",
        CurrentTransactionType.CREDIT_NOTE => "Alacak Dekontu",
        CurrentTransactionType.INTEREST => "Faiz",
        CurrentTransactionType.OTHER => "Diğer",
        _ => type.ToString()
    };

    // Bir cari hareket satırından doğrudan Cari Kartı'na git
    protected override (int partnerId, bool isSupplier, string adi)? CariKisayolHedefi()
    {
        var partnerId = SelectedItem?.CustomerId;
        // A null or non-positive customer id yields no shortcut target, because the nullable
        // comparison is false; the flag is false because these are customer entries, not supplier
        // ones.
        return partnerId > 0 ? (partnerId.Value, false, SelectedItem?.Customer?.CariGosterimi ?? "") : null;
    }

    #endregion

    /// <summary>
    /// Each change starts a search without awaiting it, so fast changes can start overlapping
    /// searches.
    /// </summary>
    partial void OnSelectedCustomerIdChanged(int? value) => _ = SearchAsync();
    partial void OnSelectedTransactionTypeChanged(string? value) => _ = SearchAsync();
}
