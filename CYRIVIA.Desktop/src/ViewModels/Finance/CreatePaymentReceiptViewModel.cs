/*
 * View model for one payment receipt, or a payment voucher when IsPaymentMode is set, whose rows
 * each carry their own payment method. InitializeAsync sets the mode, awaits LoadLookupsAsync,
 * resets the header and seeds one blank row. Every row added to Lines gets OnLineChanged as its
 * Changed callback. A row edit then keeps a blank tail row, copies the customer name into empty
 * drawer fields, and refreshes the computed totals through NotifyFormState. The _bulkLoadingLines
 * flag stops that cascade while rows are loaded in bulk. MethodAccount maps each method to a
 * ledger code and name, with checks and notes depending on the mode.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Gartevia;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Finance;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    /// <summary>
    /// Multi-method receipt entry: one receipt header, many receipt-line rows,
    /// each row chooses a payment method (Nakit / Banka / Kredi Kartı / Çek / Senet).
    /// Loads the selected customer's open invoices and suggests allocations.
    /// </summary>
    public partial class CreatePaymentReceiptViewModel : PageViewModel
    {
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        private readonly IServiceProvider _serviceProvider;
        private readonly IPaymentReceiptService _service;
        private readonly IAuthService? _auth;
        private readonly ITcmbExchangeRateService? _tcmbService;
        /// <summary>Organisation's primary currency id (for "is this foreign?").</summary>
        private int _defaultCurrencyId;
        [ObservableProperty] private string? _exchangeRateInfo;
        /// <summary>Programmatic rate sets (TCMB fetch / editing) must not re-fetch.</summary>
        private bool _suppressRateFetch;

        [ObservablePropertyAttribute] private decimal _voucherDebit;
        [ObservablePropertyAttribute] private decimal _voucherCredit;
        [ObservablePropertyAttribute] private bool _voucherBalanced;
        [ObservablePropertyAttribute] private bool _hasChecks;

        [ObservablePropertyAttribute] private bool _isRisky;
        [ObservablePropertyAttribute] private decimal _selectedInvoiceTotal;

        [ObservablePropertyAttribute] private CYRIVIA.Domain.Entities.MDM.BusinessPartner? _selectedCustomer;
        [ObservablePropertyAttribute] private int? _selectedCustomerId;
        [ObservablePropertyAttribute] private Currency? _selectedCurrency;
        [ObservablePropertyAttribute] private string? _receiptDescription;
        [ObservablePropertyAttribute] private PaymentReceiptLineItem? _selectedLine;
        [ObservablePropertyAttribute] private decimal _totalOpen;
        [ObservablePropertyAttribute] private decimal _overdueTotal;
        [ObservablePropertyAttribute] private DateTime? _oldestDueDate;
        [ObservablePropertyAttribute] private int _maxOverdueDays;
        [ObservablePropertyAttribute] private bool _hasOpenInvoices;
        [ObservablePropertyAttribute] private bool _isPaymentMode;
        /// <summary>
        /// A null value means a new record. EditingId, IsEditMode and FormTitle are all computed
        /// from it, and InitializeAsync clears it.
        /// </summary>
        private int? _editingId;

        public ObservableCollection<CYRIVIA.Domain.Entities.MDM.BusinessPartner> Customers { get; } = new();
        public ObservableCollection<AccountOption> CashRegisters { get; } = new();
        public ObservableCollection<AccountOption> BankAccounts { get; } = new();
        public ObservableCollection<AccountOption> PosAccounts { get; } = new();
        public ObservableCollection<CYRIVIA.Domain.Entities.MDM.Currency> Currencies { get; } = new();
        public ObservableCollection<string> BankNames { get; } = new();
        public ObservableCollection<OpenInvoiceVM> OpenInvoices { get; } = new();
        public ObservableCollection<AccountBalanceRow> BalanceRows { get; } = new();
        [ObservablePropertyAttribute]

        private ObservableCollection<Infrastructure.Services.Gartevia.AccountingPreviewVoucherRow> _voucherRows = new();

        [ObservablePropertyAttribute]

        private string _avgDueText = "";
        [ObservablePropertyAttribute]

        private string _checkWeightedDueText = "";

        [ObservablePropertyAttribute]

        private string _riskText = "";

        [ObservablePropertyAttribute] private string _receiptNumber = "(otomatik)";
        [ObservablePropertyAttribute] private DateTime _receiptDate = DateTime.Today;
        [ObservablePropertyAttribute] private ObservableCollection<PaymentReceiptLineItem> _lines = new();
        [ObservablePropertyAttribute] private string _urgencyText = "";
        [ObservablePropertyAttribute] private decimal _exchangeRate = 1m;

        private readonly Dictionary<string, string> _ctrlLeaf = new();
        private Dictionary<string, decimal> _glBalanceCache = new();
        private string _glBalanceCacheKey = "";

        public CreatePaymentReceiptViewModel(
            IDbContextFactory<CyriviaDbContext> contextFactory,
            IServiceProvider serviceProvider,
            IPaymentReceiptService service,
            IAuthService? auth = null,
            ITcmbExchangeRateService? tcmbService = null)
            : base("Tahsilat Makbuzu", "Müşteriden çok-yöntemli tahsilat", "Cash")
        {
            _contextFactory = contextFactory;
            _serviceProvider = serviceProvider;
            _service = service;
            _auth = auth;
            _tcmbService = tcmbService;
            // Rows added to Lines get their Changed callback in this handler, which includes the
            // blank tail rows added by EnsureEmptyLine.
            Lines.CollectionChanged += OnLinesCollectionChanged;
        }

        /// <summary>
        /// Falls back to 0 when no auth service was injected or no user is signed in.
        /// </summary>
        private int CurrentUserId => _auth?.CurrentUser?.Id ?? 0;

        public override string RequiredPermissionCode => "FIN.RECEIPTS.VIEW";

        public string PartnerLabel => IsPaymentMode ? "SATICI" : "MÜŞTERİ";

        public string OpenInvoicesTitle => IsPaymentMode ? "Açık Alış Faturaları" : "Açık Faturalar";

        public string TotalLabel => IsPaymentMode ? "TOPLAM TEDİYE" : "TOPLAM TAHSİLAT";

        public string LineCountFormat => IsPaymentMode ? "{0} tediye satırı" : "{0} tahsilat satırı";

        /// <summary>
        /// Recomputed on every read, and NotifyFormState raises it. For example, three real rows in
        /// payment mode give "3 tediye satırı".
        /// </summary>
        public string LineCountText => string.Format(LineCountFormat, FilledLineCount);
        /// <summary>Header mode for a new record (the save buttons pick this).</summary>
        public PaymentReceiptType ReceiptMode => IsPaymentMode
            ? PaymentReceiptType.Payment : PaymentReceiptType.Receipt;

        /// <summary>
        /// Only rows that report IsRealLine are counted, so the blank tail row never adds to the
        /// total. For example, rows of 100, 250 and a blank row give 350.
        /// </summary>
        public decimal GrandTotal => Lines.Where(l => l.IsRealLine).Sum(l => l.Amount);

        public int FilledLineCount => Lines.Count(l => l.IsRealLine);

        public bool IsEmpty => FilledLineCount == 0;

        public bool HasOverdue => OverdueTotal > 0m;

        public int? EditingId => _editingId;
        public bool IsEditMode => _editingId.HasValue;
        public bool IsSubmitted { get; private set; }

        /// <summary>True when the selected transaction currency is not the
        /// organisation's primary one.</summary>
        public bool IsForeignCurrency => SelectedCurrency != null
            && SelectedCurrency.Id != _defaultCurrencyId
            && !string.Equals(SelectedCurrency.CurrencyCode, "TRY",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Loads master data for the header drop-downs. Call once when the page
        /// opens.
        /// </summary>
        public async Task InitializeAsync(
            PaymentReceiptType receiptType = PaymentReceiptType.Receipt,
            CYRIVIA.Domain.Entities.Finance.PaymentMethod? baslangicYontemi = null)
        {
            // Clears the submitted flag and the edit id first, so a reused instance always opens
            // as a new record.
            IsSubmitted = false;
            _editingId = null;
            // The mode must be set before any row is built, because NewLine copies it into each
            // row and MethodAccount reads it.
            IsPaymentMode = receiptType == PaymentReceiptType.Payment;
            await LoadLookupsAsync();
            // ResetForm picks its currency from Currencies and then empties Lines, so it runs
            // after the lookup call and before the blank row is seeded.
            ResetForm();
            ReceiptNumber = "(otomatik)";

            // Always start with one empty line so the user has a visible target to fill.
            EnsureEmptyLine();

            // Hızlı makbuz: satır-1 yöntemi kısayoldan gelmiş.
            if (baslangicYontemi.HasValue)
                BaslangicYonteminiUygula(baslangicYontemi.Value);
            // Raised again here so that totals and derived state reflect a method change made by
            // the shortcut, which adds no item to the collection.
            NotifyFormState();

            // IsEditMode and FormTitle have no backing fields, so their change notifications are
            // raised by hand after _editingId is set.
            OnPropertyChanged(nameof(IsEditMode));
            OnPropertyChanged(nameof(FormTitle));
        }

        /// <summary>Hızlı makbuz: dialog'dan seçilen yöntem satır 1'e aktarılır.
        /// Doldurulmuş / edit modunda dokunulmaz.</summary>
        public void BaslangicYonteminiUygula(
            CYRIVIA.Domain.Entities.Finance.PaymentMethod yontem)
        {
            // The shortcut applies only to a fresh form. It needs no edit id, no real row yet and
            // a first row still on CASH, so a method the user already chose is kept.
            if (IsEditMode) return;
            if (Lines.Any(l => l.IsRealLine)) return;
            var ilk = Lines.FirstOrDefault();
            if (ilk is null) return;
            if (ilk.PaymentMethod != CYRIVIA.Domain.Entities.Finance.PaymentMethod.CASH) return;
            ilk.PaymentMethod = yontem;
        }

        /// <summary>Dynamic title: "Yeni Tahsilat Makbuzu" when no EditingId,
        /// "Tahsilat Makbuzu Düzenle" when editing.</summary>
        public string FormTitle => IsEditMode
            ? (IsPaymentMode ? "Tediye Makbuzu Düzenle" : "Tahsilat Makbuzu Düzenle")
            : (IsPaymentMode ? "Yeni Tediye Makbuzu" : "Yeni Tahsilat Makbuzu");

        private bool _bulkLoadingLines;

        private void OnLineChanged()
        {
            // During bulk loading, row callbacks are ignored, so the cascade does not run once for
            // every loaded row.
            if (_bulkLoadingLines) return;
            // The tail row is ensured first, so the renumbering and the notification that follow
            // include it.
            EnsureEmptyLine();
            FillDrawerFromCustomer();
            NotifyFormState();
        }

        private void ApplyCurrencyToLines()
        {
            // When no currency is selected, null is pushed into every row.
            int? cid = SelectedCurrency?.Id;
            // Loops over a snapshot, so a row callback that appends a blank tail row during the
            // loop does not change the collection being enumerated.
            foreach (var line in Lines.ToList())
            {
                line.ReceiptCurrencyId = cid;
                // Re-validate picks against the new currency.
                if (line.SelectedCash is null
                    || !line.IsCurrencyCompatible(line.SelectedCash))
                    line.SelectedCash = line.FirstCompatibleOption(CashRegisters);
                // Bank and POS picks are checked against the row's own BankPosOptions, while
                // NewLine seeds them from BankAccounts.
                if (line.SelectedBankPos is null
                    || !line.IsCurrencyCompatible(line.SelectedBankPos))
                    line.SelectedBankPos = line.FirstCompatibleOption(line.BankPosOptions);
            }
        }

        private void ResetForm()
        {
            ReceiptNumber = "(otomatik)";
            ReceiptDate = DateTime.Today;
            SelectedCustomer = null; SelectedCustomerId = null;
            // Prefers the currency flagged IsDefault, then the first in the list, and stays null
            // when Currencies is empty.
            SelectedCurrency = Currencies.FirstOrDefault(c => c.IsDefault) ?? Currencies.FirstOrDefault();
            ReceiptDescription = null;
            // Clear raises a Reset event that carries no NewItems, so no callbacks are hooked.
            // NotifyFormState still runs unless bulk loading is active.
            Lines.Clear(); OpenInvoices.Clear();
            // The chained assignment sets both OverdueTotal and TotalOpen to zero.
            OverdueTotal = TotalOpen = 0; OldestDueDate = null; MaxOverdueDays = 0; HasOpenInvoices = false; UrgencyText = "";
        }

        /// <summary>Builds a new (empty) line with compatible cash and bank options pre-selected.</summary>
        private PaymentReceiptLineItem NewLine()
        {
            var item = new PaymentReceiptLineItem
            {
                IsPaymentMode = IsPaymentMode,
                AvailableCashRegisters = CashRegisters,
                AvailableBankAccounts  = BankAccounts,
                AvailablePosAccounts   = PosAccounts,
                AvailableBankNames     = BankNames,
            };
            // The currency is set before the picks are made, in the same order
            // ApplyCurrencyToLines uses when the currency changes.
            item.ReceiptCurrencyId = SelectedCurrency?.Id;
            item.SelectedCash = item.FirstCompatibleOption(CashRegisters);
            item.SelectedBankPos = item.FirstCompatibleOption(BankAccounts);
            // OnLinesCollectionChanged assigns the same callback again when the row is added. The
            // result is identical, so the order of the two assignments does not matter.
            item.Changed = OnLineChanged;
            return item;
        }

        /// <summary>
        /// Keeps one blank tail row so new rows can always be added at the end.
        /// </summary>
        private void EnsureEmptyLine()
        {
            var last = Lines.LastOrDefault();
            // An empty list or a real last row gets a new blank row. For example, [real, real]
            // becomes [real, real, blank], while [real, blank] is left as it is.
            if (last is null || last.IsRealLine)
                Lines.Add(NewLine());
            RenumberLines();
        }

        /// <summary>
        /// Keeps line numbers unique and gapless.
        /// </summary>
        private void RenumberLines()
        {
            // Numbers are reassigned from 1 in collection order, so rows numbered 1, 3, 4 after a
            // removal become 1, 2, 3.
            int i = 1;
            foreach (var row in Lines)
                row.LineNumber = i++;
        }

        private void OnLinesCollectionChanged(object? sender,
            System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Hooking happens before the bulk check, so rows added during a bulk load still get
            // their callback even though the refresh is skipped.
            if (e.NewItems != null)
                foreach (PaymentReceiptLineItem added in e.NewItems)
                    added.Changed = OnLineChanged;
            if (_bulkLoadingLines) return;
            NotifyFormState();
        }

        private void NotifyFormState()
        {
            // These values are computed from Lines and have no setters of their own, so each one
            // is raised explicitly whenever the rows change.
            OnPropertyChanged(nameof(GrandTotal));
            OnPropertyChanged(nameof(FilledLineCount));
            OnPropertyChanged(nameof(LineCountText));
            OnPropertyChanged(nameof(IsEmpty));
            RebuildAccountingPreview();
            RecalcAnalytics();
        }

        /// <summary>
        /// Pours the customer's name into every instrument line's drawer field
        /// where still empty (receipt mode only).
        /// </summary>
        private void FillDrawerFromCustomer()
        {
            // Drawer names are filled only for receipts; in payment mode the organisation itself
            // is the drawer side.
            if (IsPaymentMode) return;
            var name = SelectedCustomer?.CompanyName;
            if (string.IsNullOrWhiteSpace(name)) return;
            // Only instrument rows whose drawer is blank are filled, so a name the user typed is
            // never overwritten.
            foreach (var l in Lines.Where(x => x.IsInstrument && string.IsNullOrWhiteSpace(x.DrawerName)))
                l.DrawerName = name;
        }

        /// <summary>
        /// Checks and notes switch between the received and the given ledgers by mode. For example,
        /// CHECK maps to ("101", "Alınan Çekler") on a receipt and to ("103", "Verilen Çekler") on
        /// a payment. Any other method falls back to 102.
        /// </summary>
        private (string ledger, string name) MethodAccount(CYRIVIA.Domain.Entities.Finance.PaymentMethod m) => m switch
        {
            PaymentMethod.CASH             => ("100", "Kasa"),
            PaymentMethod.BANK_TRANSFER    => ("102", "Bankalar"),
            PaymentMethod.CREDIT_CARD      => ("108", "POS / Kredi Kartı"),
            PaymentMethod.CHECK            => IsPaymentMode ? ("103", "Verilen Çekler") : ("101", "Alınan Çekler"),
            PaymentMethod.PROMISSORY_NOTE  => IsPaymentMode ? ("321", "Borç Senetleri") : ("121", "Alacak Senetleri"),
            _                              => ("102", "Bankalar"),
        };
    }
}
