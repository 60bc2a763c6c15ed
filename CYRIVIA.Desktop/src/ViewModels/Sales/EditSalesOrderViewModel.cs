/*
 * Loads one sales order for editing, keeps its header fields and lines, and works out line and
 * order totals, discounts and lock states for the screen. InitializeAsync calls the lookup, order,
 * assigned-product and related-document loaders in turn, then takes a snapshot that the leave
 * guard later compares against. A customer change runs a cascade that reloads branches, addresses
 * and contacts, resolves the payment term, reloads assigned products and reprices every product
 * line; a CascadeGuard version is checked after each await so results from an earlier selection
 * are dropped. Order status, delivery notes, invoices and a CikisListesiKilitMesaji feed computed
 * flags that decide what may be edited or saved. The attribute lists on the backing fields raise
 * change notifications for those flags.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.DTOs.MDM;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Application.DTOs.Sales;
using System.Windows;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Reporting.Sales;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;
using CYRIVIA.Application.Common;
using CYRIVIA.Desktop.Controls.Invoice;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class EditSalesOrderViewModel : PageViewModel, INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
    {
        /// <summary>
        /// Each read opens its own context from this factory; RepriceAllLinesAsync disposes its
        /// context with using once the product query and price calls finish.
        /// </summary>
        private readonly IDbContextFactory<CYRIVIA.Infrastructure.Data.CyriviaDbContext> _dbContextFactory;
        private readonly IPriceService _priceService;
        private readonly ISalesOrderService _salesOrderService;
        private readonly ICustomerDiscountService _discountService;
        private readonly IServiceProvider _serviceProvider;
        private readonly IAuthService _authService;
        /// <summary>
        /// Used only through EnsurePackageOptionsLoadedAsync, which hands it to the loader together
        /// with _packageOptionsByProduct.
        /// </summary>
        private readonly IPackageDefinitionProvider _packageDefinitionProvider;

        /// <summary>
        /// Ürün için bilinen paketleme tanımlarını döndürür.
        /// Tanım yoksa boş liste.
        /// </summary>
        public IReadOnlyList<PackageDefinitionDto> GetPackageOptionsForProduct(int productId)
            => _packageOptionsByProduct.TryGetValue(productId, out var list) ? list : [];

        /// <summary>
        /// GetPackageOptionsForProduct reads nothing but _packageOptionsByProduct, so a product
        /// shows options only after this call has given that dictionary to the loader along with
        /// the "EditSalesOrder" tag.
        /// </summary>
        private Task EnsurePackageOptionsLoadedAsync(IEnumerable<int> productIds) =>
            AmbalajCozumu.TanimlariYukleAsync(_packageDefinitionProvider, _packageOptionsByProduct, productIds, "EditSalesOrder");

        /// <summary>
        /// Package options per product id; a product id with no entry gives an empty list in
        /// GetPackageOptionsForProduct.
        /// </summary>
        private readonly Dictionary<int, List<PackageDefinitionDto>> _packageOptionsByProduct = new();
        // Per-line state is keyed by the line instance; the cascade guard drops results of an
        // earlier customer selection.
        private readonly Dictionary<SalesOrderDetail, int?> _rowPackageSnapshot = new();
        private readonly Dictionary<object, int> _lineRepriceTokens = new();
        /// <summary>
        /// RepriceAllLinesAsync writes the fresh price per line instance here.
        /// ApplyCustomerChangeCascadeAsync clears it at the start of every cascade so prices
        /// resolved for the previous customer do not carry over.
        /// </summary>
        private readonly Dictionary<object, decimal> _lastResolvedPrice = new();
        /// <summary>
        /// Begin hands out a version number; IsStale(version) is true once a newer Begin has run,
        /// which is how late results from a superseded customer selection are detected.
        /// </summary>
        private readonly CascadeGuard _customerCascade = new();
        /// <summary>
        /// RepriceAllLinesAsync applies a customer discount only to lines whose product id is in
        /// this set; any other line gets its discount zeroed.
        /// </summary>
        private HashSet<int> _assignedProductIds = new();
        /// <summary>
        /// Filled by StoreOriginalDetailValues with the product lines only, keyed by the line
        /// instance rather than by product id.
        /// </summary>
        private Dictionary<SalesOrderDetail, OriginalLineValues> _originalDetailValues = new();

        /// <summary>
        /// The constructor only stores its dependencies; nothing is loaded until InitializeAsync
        /// runs.
        /// </summary>
        public EditSalesOrderViewModel(
            IDbContextFactory<CyriviaDbContext> dbContextFactory,
            IPriceService priceService,
            ISalesOrderService salesOrderService,
            ICustomerDiscountService discountService,
            IServiceProvider serviceProvider,
            IAuthService authService,
            IPackageDefinitionProvider packageDefinitionProvider)
            : base("Sipariş Düzenle", "Satış siparişi düzenleme", "CartOutline")
        {
            _dbContextFactory = dbContextFactory;
            _priceService = priceService;
            _salesOrderService = salesOrderService;
            _discountService = discountService;
            _serviceProvider = serviceProvider;
            _authService = authService;
            _packageDefinitionProvider = packageDefinitionProvider;
        }

        /// <summary>Siparişi, seçim listelerini ve bağlı belgeleri yükler.</summary>
        public async Task InitializeAsync(int salesOrderId)
        {
            // Set before loading so the id is held even when a later step fails.
            EditingSalesOrderId = salesOrderId;
            IsLoading = true;
            ClearError();
            try
            {
                // The steps run one after another, not in parallel, so each loader starts only
                // after the previous one has finished.
                await LoadLookupsAsync();
                await LoadOrderAsync(salesOrderId);
                await LoadAssignedProductsAsync();
                await LoadRelatedDocumentsAsync(salesOrderId);
                // Taken only after every load succeeds. If a step throws, _originalSnapshot keeps
                // its earlier value, and while it is null HasUnsavedChanges reports no changes.
                _originalSnapshot = CreateSnapshot();
            }
            catch (Exception ex)
            {
                // Failures are shown through SetError instead of being rethrown; the finally block
                // clears IsLoading either way.
                SetError($"Sipariş yüklenirken hata: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [ObservableProperty]
        private string? _orderNumber;

        // Totals over the lines that carry a product; the empty template row does not count.
        public decimal OrderSubtotal => EditingDetails?.Where(d => d.ProductId > 0).Sum(d => d.OrderedQuantity * d.UnitPrice) ?? 0m;
        /// <summary>
        /// The discount, tax and grand totals add up the amounts already stored on each line; they
        /// are current only after RecalcLine or RepriceAllLinesAsync has written them.
        /// </summary>
        public decimal OrderDiscountTotal => EditingDetails?.Where(d => d.ProductId > 0).Sum(d => d.DiscountAmount) ?? 0m;
        public decimal OrderTaxTotal => EditingDetails?.Where(d => d.ProductId > 0).Sum(d => d.TaxAmount) ?? 0m;
        public decimal OrderGrandTotal => EditingDetails?.Where(d => d.ProductId > 0).Sum(d => d.LineTotalWithTax) ?? 0m;
        /// <summary>
        /// Example: invoiced 1000, paid 600, returned 100 gives 300 remaining.
        /// </summary>
        public decimal TotalRemaining => TotalInvoiced - TotalPaid - TotalReturned;
        public bool ShowRelatedSection => HasDeliveryNotes || HasInvoices || HasReturns;

        /// <summary>
        /// Each product line is recomputed first, then change notifications go out for the computed
        /// totals, which have no backing fields and otherwise would not refresh in bound controls.
        /// </summary>
        private void RecalculateTotals()
        {
            foreach (var d in (EditingDetails ?? []).Where(d => d.ProductId > 0))
                RecalcLine(d);
            OnPropertyChanged(nameof(OrderSubtotal));
            OnPropertyChanged(nameof(OrderDiscountTotal));
            OnPropertyChanged(nameof(OrderTaxTotal));
            OnPropertyChanged(nameof(OrderGrandTotal));
            OnPropertyChanged(nameof(TaxRows));
        }

        /// <summary>
        /// Public entry point that runs the same full recalculation as RecalculateTotals.
        /// </summary>
        public void NotifyTotalsChanged() => RecalculateTotals();

        /// <summary>
        /// Passing branchId loads branch stats, otherwise customer stats; any failure leaves the
        /// earlier stats on screen.
        /// </summary>
        private async Task LoadPartyStatsAsync(int customerId, int? branchId = null)
        {
            try
            {
                var stats = await OrderStatsProvider.GetPartyStatsAsync(_dbContextFactory, customerId, branchId);
                // Only applied while the same customer / branch is still selected.
                if (branchId.HasValue) { if (SelectedBranch?.Id == branchId.Value) BranchStats = stats; }
                else if (SelectedCustomer?.Id == customerId) CustomerStats = stats;
            }
            catch
            {
                // İstatistikler opsiyonel.
            }
        }

        private async Task LoadProductInfoAsync(int productId, int customerId)
        {
            try
            {
                var info = await OrderStatsProvider.GetProductInfoAsync(_dbContextFactory, productId, customerId);
                // Applied only if the selected line still shows the same product and the same
                // customer is selected, so a slow reply for an earlier selection is dropped;
                // errors are ignored.
                if (SelectedDetail?.ProductId == productId && SelectedCustomer?.Id == customerId) ProductInfo = info;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Müşteri iskonto anlık görüntüsünden satırın iskontosu: ürün > kategori > genel (aktif,
        /// tarihte geçerli, miktar aralığında). Kademeler bileşik uygulanır: %10 + %5 = %14,5.
        /// </summary>
        private static (decimal Total, List<decimal> Tiers) SnapshotIskontoCoz(
            List<CustomerDiscountDto> discounts, int productId, int? categoryId, decimal quantity, decimal unitPrice)
        {
            var today = DateTime.Today;
            // Min and max quantity bounds are inclusive and a null bound means no limit, so
            // quantity 5 passes a MinQuantity of 5; the effective and expiry dates are compared
            // with today's date.
            var valid = discounts.Where(d => d.IsActive && d.EffectiveDate <= today
                && (d.ExpiryDate == null || d.ExpiryDate >= today)
                && (d.MinQuantity == null || quantity >= d.MinQuantity)
                && (d.MaxQuantity == null || quantity <= d.MaxQuantity)).ToList();
            // Within each kind the first match in list order wins, and a category rule never
            // matches when the product has no category.
            var discount = valid.FirstOrDefault(d => d.DiscountType == CustomerDiscountType.PRODUCT && d.ProductId == productId)
                ?? valid.FirstOrDefault(d => d.DiscountType == CustomerDiscountType.CATEGORY && categoryId != null && d.CategoryId == categoryId)
                ?? valid.FirstOrDefault(d => d.DiscountType == CustomerDiscountType.GENERAL);
            if (discount == null) return (0m, new List<decimal>());

            // A non-empty Tiers list wins and is ordered by TierSequence; otherwise the three
            // fixed percentages are used. In both cases zero or negative percentages are dropped.
            var tiers = discount.Tiers.Count > 0
                ? discount.Tiers.OrderBy(t => t.TierSequence).Select(t => t.DiscountPercentage).Where(p => p > 0).ToList()
                : new[] { discount.Discount1Percentage, discount.Discount2Percentage, discount.Discount3Percentage }.Where(p => p > 0).ToList();
            // Example: tiers 20 and 10 give 0.8 × 0.9 = 0.72, so the total is 28.00; no tiers give
            // a multiplier of 1 and a total of 0.
            var multiplier = tiers.Aggregate(1m, (m, t) => m * (1m - t / 100m));
            return (Math.Round((1m - multiplier) * 100m, 2), tiers);
        }

        // === Değişiklik takibi ===

        private void StoreOriginalDetailValues() =>
            _originalDetailValues = EditingDetails.Where(d => d.ProductId > 0).ToDictionary(d => d, d => new OriginalLineValues(
                d.CaseQuantity, d.UnitsPerCase, d.ExtraQuantity, d.OrderedQuantity, d.UnitPrice,
                d.DiscountPercentage, d.TaxRate, d.LineTotal, d.LineTotalWithTax));

        /// <summary>Başlık alanları ve satırların karşılaştırılabilir anlık görüntüsü.</summary>
        private Dictionary<string, object> CreateSnapshot() => new()
        {
            ["Customer"] = SelectedCustomer?.Id ?? 0,
            ["Branch"] = SelectedBranch?.Id ?? 0,
            ["Address"] = SelectedShippingAddress?.Id ?? 0,
            ["PaymentTerm"] = SelectedPaymentTerm?.Id ?? 0,
            ["Currency"] = SelectedCurrency?.Id ?? 0,
            ["Delivery"] = RequestedDeliveryDate,
            ["Notes"] = Notes ?? "",
            ["PO"] = CustomerPOReference ?? "",
            ["Lines"] = string.Join(";", EditingDetails.Where(d => d.ProductId > 0).Select(d =>
                $"{d.ProductId}|{d.OrderedQuantity}|{d.UnitPrice}|{d.DiscountPercentage}|{d.PackageDefinitionId}"))
        };

        /// <summary>
        /// CanSave false means a locked order never asks to save. The Lines entry joins all product
        /// lines into one string, so a change to product, quantity, price, discount or package on
        /// any line, or a change in line order, counts as a change.
        /// </summary>
        private bool HasUnsavedChanges()
        {
            if (_originalSnapshot == null || !CanSave) return false;
            var now = CreateSnapshot();
            return now.Any(kv => !_originalSnapshot.TryGetValue(kv.Key, out var old) || !Equals(old, kv.Value));
        }

        /// <summary>
        /// With unsaved changes the callback is held and the confirm dialog opens; one of
        /// LeaveWithSaveAsync, LeaveWithoutSave or CancelLeave then settles it.
        /// </summary>
        public void RequestLeave(Action onConfirmLeave)
        {
            if (!HasUnsavedChanges()) { onConfirmLeave(); return; }
            _pendingLeaveAction = onConfirmLeave;
            IsLeaveConfirmOpen = true;
        }

        [RelayCommand]
        private async Task LeaveWithSaveAsync()
        {
            // HasError after SaveAsync decides whether the held navigation runs.
            await SaveAsync();
            IsLeaveConfirmOpen = false;
            var action = _pendingLeaveAction;
            _pendingLeaveAction = null;
            // A failed save keeps the user on the screen with the error.
            if (!HasError) action?.Invoke();
        }

        [RelayCommand]
        private void LeaveWithoutSave()
        {
            IsLeaveConfirmOpen = false;
            // Clearing the snapshot makes HasUnsavedChanges return false for any later leave
            // request on this instance.
            _originalSnapshot = null;
            var action = _pendingLeaveAction;
            _pendingLeaveAction = null;
            action?.Invoke();
        }

        [RelayCommand]
        private void CancelLeave()
        {
            IsLeaveConfirmOpen = false;
            // The held callback is dropped, so the navigation never happens unless RequestLeave is
            // called again.
            _pendingLeaveAction = null;
        }

        [ObservableProperty]
        private int _editingSalesOrderId;

        /// <summary>
        /// Every computed flag that reads OrderStatus is listed so bound controls refresh when the
        /// status changes; a new flag derived from status must be added here as well.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDraft))]
        [NotifyPropertyChangedFor(nameof(IsConfirmed))]
        [NotifyPropertyChangedFor(nameof(IsInProgress))]
        [NotifyPropertyChangedFor(nameof(IsShipped))]
        [NotifyPropertyChangedFor(nameof(IsDelivered))]
        [NotifyPropertyChangedFor(nameof(IsCancelled))]
        [NotifyPropertyChangedFor(nameof(CanEditCustomer))]
        [NotifyPropertyChangedFor(nameof(CanEditLines))]
        [NotifyPropertyChangedFor(nameof(CanAddRemoveLines))]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyPropertyChangedFor(nameof(ReadOnlyReason))]
        [NotifyPropertyChangedFor(nameof(KilitUyarisiVar))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKilitli))]
        [NotifyPropertyChangedFor(nameof(CanEditSevkHedefi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiDarYolAktif))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKaydedilebilir))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiAciklamasi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiIpucu))]
        private OrderStatus _orderStatus = OrderStatus.Draft;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSuccess))]
        private string? _successMessage;

        /// <summary>
        /// HasDeliveryNotes feeds IsReadOnlyDueToDocuments, so setting it locks customer, line and
        /// save edits and refreshes every flag listed.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanEditCustomer))]
        [NotifyPropertyChangedFor(nameof(CanEditLines))]
        [NotifyPropertyChangedFor(nameof(CanAddRemoveLines))]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyPropertyChangedFor(nameof(ReadOnlyReason))]
        [NotifyPropertyChangedFor(nameof(KilitUyarisiVar))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKilitli))]
        [NotifyPropertyChangedFor(nameof(CanEditSevkHedefi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiDarYolAktif))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKaydedilebilir))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiAciklamasi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiIpucu))]
        private bool _hasDeliveryNotes;

        /// <summary>
        /// Same effect as HasDeliveryNotes: any invoice makes IsReadOnlyDueToDocuments true.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanEditCustomer))]
        [NotifyPropertyChangedFor(nameof(CanEditLines))]
        [NotifyPropertyChangedFor(nameof(CanAddRemoveLines))]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyPropertyChangedFor(nameof(ReadOnlyReason))]
        [NotifyPropertyChangedFor(nameof(KilitUyarisiVar))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKilitli))]
        [NotifyPropertyChangedFor(nameof(CanEditSevkHedefi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiDarYolAktif))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKaydedilebilir))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiAciklamasi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiIpucu))]
        private bool _hasInvoices;

        /// <summary>
        /// These counts appear only in the ReadOnlyReason text and raise no notification for it, so
        /// the text picks them up the next time a lock flag or the status changes.
        /// </summary>
        [ObservableProperty]
        private int _deliveryNoteCount;

        [ObservableProperty]
        private int _invoiceCount;

        /// <summary>
        /// A non-blank value makes CikisListesiKilidiVar true, which blocks CanEditSevkHedefi,
        /// replaces the SevkHedefiAciklamasi and SevkHedefiIpucu texts, and is appended to or
        /// returned by ReadOnlyReason.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CikisListesiKilidiVar))]
        [NotifyPropertyChangedFor(nameof(CanEditCustomer))]
        [NotifyPropertyChangedFor(nameof(CanEditLines))]
        [NotifyPropertyChangedFor(nameof(CanAddRemoveLines))]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        [NotifyPropertyChangedFor(nameof(ReadOnlyReason))]
        [NotifyPropertyChangedFor(nameof(KilitUyarisiVar))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKilitli))]
        [NotifyPropertyChangedFor(nameof(CanEditSevkHedefi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiDarYolAktif))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKaydedilebilir))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiAciklamasi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiIpucu))]
        private string? _cikisListesiKilitMesaji;

        /// <summary>
        /// Customer, branch and address changes all refresh the three SevkHedefi properties that
        /// read the current selection state.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKaydedilebilir))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiAciklamasi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiIpucu))]
        private BusinessPartner? _selectedCustomer;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKaydedilebilir))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiAciklamasi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiIpucu))]
        private BusinessPartner? _selectedBranch;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SevkHedefiKaydedilebilir))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiAciklamasi))]
        [NotifyPropertyChangedFor(nameof(SevkHedefiIpucu))]
        private Address? _selectedShippingAddress;

        [ObservableProperty]
        private string? _salespersonCode;

        [ObservableProperty]
        private string? _salespersonName;

        [ObservableProperty]
        private DateTime? _confirmedDeliveryDate;

        [ObservableProperty]
        private PaymentTerm? _selectedPaymentTerm;

        [ObservableProperty]
        private Currency? _selectedCurrency;

        [ObservableProperty]
        private string? _customerPOReference;

        [ObservableProperty]
        private int? _costCenterId;

        [ObservableProperty]
        private string? _notes;

        /// <summary>
        /// Column n is shown when MaxDiscountTier is at least n; the first discount column has no
        /// flag here.
        /// </summary>
        public bool IsDiscount2ColumnVisible => MaxDiscountTier >= 2;
        public bool IsDiscount3ColumnVisible => MaxDiscountTier >= 3;
        public bool IsDiscount4ColumnVisible => MaxDiscountTier >= 4;
        public bool IsDiscount5ColumnVisible => MaxDiscountTier >= 5;

        [ObservableProperty]
        private CustomerContact? _selectedContact;

        [ObservableProperty]
        private string? _approvedByName;

        [ObservableProperty]
        private string? _approvedByTitle;

        [ObservableProperty]
        private string? _approvedByPhone;

        [ObservableProperty]
        private string? _approvedByEmail;

        [ObservableProperty]
        private SalesOrderDetail? _selectedDetail;

        [ObservableProperty]
        private OrderPartyStats _customerStats;

        [ObservableProperty]
        private OrderPartyStats _branchStats;

        [ObservableProperty]
        private ProductSalesInfo _productInfo;

        public bool HasSuccess => !string.IsNullOrEmpty(SuccessMessage);
        public bool IsDraft => OrderStatus == OrderStatus.Draft;
        public bool IsConfirmed => OrderStatus == OrderStatus.Confirmed;
        public bool IsInProgress => OrderStatus == OrderStatus.InProgress;
        public bool IsShipped => OrderStatus == OrderStatus.Shipped;
        public bool IsDelivered => OrderStatus == OrderStatus.Delivered;
        public bool IsCancelled => OrderStatus == OrderStatus.Cancelled;
        /// <summary>
        /// Any delivery note or invoice makes the order read-only for customer, lines and save,
        /// whatever its status.
        /// </summary>
        public bool IsReadOnlyDueToDocuments => HasDeliveryNotes || HasInvoices;
        /// <summary>
        /// Draft allows customer edits, line edits, adding and removing lines, and saving.
        /// Confirmed allows only line edits and saving. Every other status, and any delivery note
        /// or invoice, blocks all four.
        /// </summary>
        public bool CanEditCustomer => IsDraft && !IsReadOnlyDueToDocuments;
        public bool CanEditLines => (IsDraft || IsConfirmed) && !IsReadOnlyDueToDocuments;
        public bool CanAddRemoveLines => IsDraft && !IsReadOnlyDueToDocuments;
        /// <summary>
        /// Also false while a customer cascade is running, so a save cannot write half-repriced
        /// lines.
        /// </summary>
        public bool CanSave => (IsDraft || IsConfirmed) && !IsReadOnlyDueToDocuments && !IsCustomerCascadeRunning;
        public bool CanEditDiscount => CanEditLines;
        /// <summary>
        /// Delivered and Cancelled orders lock the branch and shipping address completely.
        /// </summary>
        public bool SevkHedefiKilitli => IsDelivered || IsCancelled;
        public bool CikisListesiKilidiVar => !string.IsNullOrWhiteSpace(CikisListesiKilitMesaji);
        public bool CanEditSevkHedefi => !SevkHedefiKilitli && !CikisListesiKilidiVar && !IsCustomerCascadeRunning;
        /// <summary>
        /// Outside Draft the branch and address are saved through the separate SevkHedefi path; in
        /// Draft the normal save covers them. Example: a Confirmed order with an invoice has
        /// CanSave false, yet SevkHedefiKaydedilebilir stays true when there is no
        /// CikisListesiKilitMesaji and no cascade is running.
        /// </summary>
        public bool SevkHedefiDarYolAktif => !SevkHedefiKilitli && !IsDraft;
        /// PATCH'in fiili giriş koşulu — XAML butonu bununla kapatır.
        public bool SevkHedefiKaydedilebilir => SevkHedefiDarYolAktif && CanEditSevkHedefi;

        /// <summary>
        /// A CikisListesiKilitMesaji, when present, replaces the fixed explanation.
        /// </summary>
        public string SevkHedefiAciklamasi => CikisListesiKilidiVar
            ? CikisListesiKilitMesaji!
            : "Şube ve sevkiyat adresi bu siparişte ayrı kaydedilir: kayıt yalnız bu iki başlık " +
              "alanını yazar — satırlara, fiyata, iskontoya ve vadeye DOKUNULMAZ; kesilmiş " +
              "irsaliye/faturalar kendi adres kopyasını korur, değişiklik yalnız SONRAKİ kesimleri etkiler.";

        public string SevkHedefiIpucu
        {
            get
            {
                // Checks run in this order: a locked status first, then the CikisListesi message,
                // then Draft versus non-Draft wording.
                if (SevkHedefiKilitli)
                    return "Teslim edilmiş / iptal edilmiş siparişin sevk bilgileri değiştirilemez.";
                if (CikisListesiKilidiVar)
                    return CikisListesiKilitMesaji!;
                return IsDraft
                    ? "Taslak siparişte şube ve sevk adresi normal 'Kaydet' ile yazılır."
                    : "Değişikliği 'SEVK BİLGİSİNİ KAYDET' ile yazın — yalnız şube ve sevk adresi " +
                      "güncellenir; satırlara, fiyata, iskontoya ve vadeye DOKUNULMAZ, kesilmiş " +
                      "irsaliye/faturalar etkilenmez.";
            }
        }

        /// <summary>
        /// Raises every SevkHedefi flag plus ReadOnlyReason and KilitUyarisiVar, and re-evaluates
        /// SaveSevkHedefiCommand, because the attribute lists notify properties but not command
        /// CanExecute.
        /// </summary>
        private void SevkHedefiBayraklariniTazele()
        {
            OnPropertyChanged(nameof(SevkHedefiKilitli));
            OnPropertyChanged(nameof(CanEditSevkHedefi));
            OnPropertyChanged(nameof(SevkHedefiDarYolAktif));
            OnPropertyChanged(nameof(SevkHedefiKaydedilebilir));
            OnPropertyChanged(nameof(SevkHedefiAciklamasi));
            OnPropertyChanged(nameof(SevkHedefiIpucu));
            OnPropertyChanged(nameof(ReadOnlyReason));
            OnPropertyChanged(nameof(KilitUyarisiVar));
            ((IRelayCommand)SaveSevkHedefiCommand).NotifyCanExecuteChanged();
        }

        public string? ReadOnlyReason
        {
            get
            {
                // Precedence runs documents, then status, then the CikisListesi message; null
                // means nothing is locked. Example: 2 delivery notes and 1 invoice give the first
                // text with the counts 2 and 1. Delivered and Cancelled texts carry no SevkNotu.
                if (HasDeliveryNotes && HasInvoices)
                    return $"Bu sipariş için {DeliveryNoteCount} irsaliye ve {InvoiceCount} fatura mevcut. Satır düzenlemesi kapalıdır." + SevkNotu;
                if (HasDeliveryNotes)
                    return $"Bu sipariş için {DeliveryNoteCount} irsaliye oluşturulmuş. Satır düzenlemesi kapalıdır." + SevkNotu;
                if (HasInvoices)
                    return $"Bu sipariş için {InvoiceCount} fatura kesilmiş. Satır düzenlemesi kapalıdır." + SevkNotu;
                if (IsInProgress)
                    return "Bu sipariş bir çıkış listesine alınmış (İşlemde) — satır ve başlık düzenlemesi kapalıdır." + SevkNotu;
                if (IsShipped)
                    return "Bu sipariş sevk edilmiş — satır ve başlık düzenlemesi kapalıdır." + SevkNotu;
                if (IsDelivered)
                    return "Bu sipariş teslim edilmiş — düzenlenemez.";
                if (IsCancelled)
                    return "Bu sipariş iptal edilmiş — düzenlenemez.";
                if (CikisListesiKilidiVar)
                    return CikisListesiKilitMesaji;
                return null;
            }
        }

        /// <summary>
        /// Adds the CikisListesi message when present, else a hint that branch and address can
        /// still be saved, else nothing.
        /// </summary>
        private string SevkNotu => CikisListesiKilidiVar
            ? " " + CikisListesiKilitMesaji
            : SevkHedefiKaydedilebilir
                ? " Sevk adresi ve şube DÜZENLENEBİLİR: değiştirip 'SEVK BİLGİSİNİ KAYDET' düğmesine basın (fiyat/vade değişmez)."
                : "";

        /// <summary>
        /// The lock banner shows whenever ReadOnlyReason returns any text.
        /// </summary>
        public bool KilitUyarisiVar => ReadOnlyReason != null;

        public event Action? RefreshLinesRequested;

        /// <summary>
        /// Rebuilt from the current lines on every read with no caching, which is why
        /// RecalculateTotals raises a notification for it.
        /// </summary>
        public List<TaxBreakdownRow> TaxRows =>
            OrderStatsProvider.BuildTaxRows(EditingDetails ?? Enumerable.Empty<SalesOrderDetail>());

        private async Task ApplyCustomerChangeCascadeAsync(BusinessPartner customer)
        {
            // The version taken here is checked after each await below; a newer customer selection
            // makes it stale.
            var cascadeVersion = _customerCascade.Begin();
            _lastResolvedPrice.Clear();
            // Keeps CanSave off until the lines carry prices and discounts for the new customer.
            IsCustomerCascadeRunning = true;
            try
            {
                // Branch & Addresses belong to the customer; clear stale data + spinner.
                SelectedBranch = null;
                // The three loads run in parallel and each receives the cascade version.
                await Task.WhenAll(
                    LoadCustomerBranchesAsync(customer.Id, cascadeVersion),
                    LoadCustomerAddressesAsync(customer.Id, cascadeVersion),
                    LoadCustomerContactsAsync(customer.Id, cascadeVersion));

                // The version check catches a newer cascade; the reference check catches a
                // customer that changed without starting one.
                if (_customerCascade.IsStale(cascadeVersion) || SelectedCustomer != customer)
                    return;

                // The default address is chosen first, otherwise the first address; with no
                // addresses the selection becomes null.
                SelectedShippingAddress = ShippingAddresses.FirstOrDefault(a => a.IsDefault)
                                        ?? ShippingAddresses.FirstOrDefault();

                // Contact and approver fields belonged to the previous customer, so they are
                // cleared rather than kept.
                SelectedContact = null;
                ApprovedByName = null;
                ApprovedByTitle = null;
                ApprovedByPhone = null;
                ApprovedByEmail = null;

                await ResolvePaymentTermFromCustomerAsync(customer, cascadeVersion);
                if (_customerCascade.IsStale(cascadeVersion) || SelectedCustomer != customer)
                    return;

                await LoadAssignedProductsAsync(cascadeVersion);

                // Repricing runs last so it sees the new branch and the newly loaded
                // assigned-product set.
                await RepriceAllLinesAsync(customer, cascadeVersion);
            }
            catch (Exception ex)
            {
                SetError("Müşteri bilgileri yüklenirken hata: " + ex.Message);
            }
            finally
            {
                // Only the latest cascade clears the flag; a superseded run leaves it set so the
                // newer run keeps saving disabled until it finishes.
                if (!_customerCascade.IsStale(cascadeVersion))
                    IsCustomerCascadeRunning = false;
            }
        }

        /// <summary>
        /// Without a cascade version no staleness check is made, so callers outside a cascade
        /// always get the result written.
        /// </summary>
        private async Task ResolvePaymentTermFromCustomerAsync(
            BusinessPartner customer, int? cascadeVersion = null)
        {
            var (match, ok) =
                await PaymentTermAutoFill.ResolveAsync(_dbContextFactory, customer.Id, PaymentTerms);

            if (cascadeVersion.HasValue && _customerCascade.IsStale(cascadeVersion.Value))
                return; // bu müşteri artık bağlam değil — geçmiş bayat vadeyi yazmasın
            // A failed lookup clears the term instead of keeping the previous customer's term, and
            // asks the user to pick the customer again.
            if (!ok)
            {
                SelectedPaymentTerm = null;
                SetError("Vade çözümü başarısız oldu (bağlantı hatası olabilir) — müşteriyi yeniden seçin.");
                return;
            }
            SelectedPaymentTerm = match;
        }

        private async Task RepriceAllLinesAsync(BusinessPartner customer, int cascadeVersion)
        {
            var lines = EditingDetails.Where(x => x.ProductId > 0).ToList();
            // With no product lines, totals are still recalculated so amounts left from removed
            // lines are cleared.
            if (lines.Count == 0)
            {
                RecalculateTotals(); // clear any stale subtotal/tax from leftover lines
                return;
            }
            // Filled inside the background task and read only after Task.WhenAll, so the UI thread
            // never reads it while it is still being written.
            var priceByLine = new Dictionary<SalesOrderDetail, decimal>();
            List<CustomerDiscountDto> discounts = new();
            var excludedIds = new HashSet<int>();
            var discountSnapshotOk = false;
            // Prices and the discount snapshot are fetched in parallel; a failure in either leaves
            // the other usable.
            await Task.WhenAll(
                Task.Run(async () =>
                {
                    var readScope = SatirFiyatKapsami.Endirect;
                    using var ctx = await _dbContextFactory.CreateDbContextAsync();
                    // One query loads all the needed products; a line whose product is not found
                    // gets no price entry and keeps its current price.
                    var products = await ctx.Products.AsNoTracking()
                        .Where(p => lines.Select(l => l.ProductId).Contains(p.Id))
                        .ToDictionaryAsync(p => p.Id);
                    foreach (var line in lines)
                    {
                        // Each line has its own try so one failing price lookup does not stop the
                        // rest.
                        try
                        {
                            if (products.TryGetValue(line.ProductId, out var product))
                                priceByLine[line] = await _priceService.GetGuncelBirimFiyatAsync(
                                    product, null, null, readScope, customer.Id, SelectedBranch?.Id);
                        }
                        catch { /* swallow — line keeps existing price */ }
                    }
                }),
                Task.Run(async () =>
                {
                    try
                    {
                        var snapshot = await _discountService.GetCustomerDiscountsAsync(customer.Id);
                        if (snapshot.IsSuccess && snapshot.Data != null)
                        {
                            discounts = snapshot.Data;
                            discountSnapshotOk = true;
                        }
                    }
                    catch { /* swallow — iskonto atlanır, fiyat/adet bozulmaz */ }
                }));

            // Checked before any line is touched, so a superseded cascade writes nothing.
            if (_customerCascade.IsStale(cascadeVersion) || SelectedCustomer != customer)
                return;

            foreach (var line in lines)
            {
                if (priceByLine.TryGetValue(line, out var p))
                {
                    line.UnitPrice = p;
                    _lastResolvedPrice[line] = p;
                }
                // When the snapshot failed, the discount fields are left as they were instead of
                // being zeroed.
                if (discountSnapshotOk)
                {
                    // The product from the Products list is preferred and the line's own Product
                    // is the fallback; it supplies the exemption flag and the category.
                    var product = Products.FirstOrDefault(p => p.Id == line.ProductId) ?? line.Product;
                    // A discount applies only to assigned products with a positive unit price that
                    // are not marked discount-exempt.
                    var apply =
                        _assignedProductIds.Contains(line.ProductId)
                        && line.UnitPrice > 0
                        && !excludedIds.Contains(line.ProductId)
                        && product?.IsDiscountExempt != true;
                    if (apply)
                    {
                        var (total, tiers) = SnapshotIskontoCoz(
                            discounts, line.ProductId, product?.CategoryId,
                            line.OrderedQuantity, line.UnitPrice);
                        line.DiscountPercentage = total;
                        ApplyDiscountTiers(line, tiers);
                    }
                    else
                    {
                        // A line that does not qualify loses any earlier discount, including all
                        // five tier columns.
                        line.DiscountPercentage = 0m;
                        ApplyDiscountTiers(line, null);
                    }
                }
                // Example: quantity 10, price 20, discount 14.5, tax 20 gives gross 200, discount
                // 29, line total 171, tax 34.2 and 205.2 with tax.
                var gross = line.OrderedQuantity * line.UnitPrice;
                line.DiscountAmount = gross * (line.DiscountPercentage / 100);
                line.LineTotal = gross - line.DiscountAmount;
                line.TaxAmount = line.LineTotal * (line.TaxRate / 100);
                line.LineTotalWithTax = line.LineTotal + line.TaxAmount;
            }
            RecalculateTotals();
        }

        /// <summary>
        /// Spreads up to five tiers into the five columns in order; missing tiers become 0, null
        /// clears all five, and tiers after the fifth are ignored. Example: [10, 5] gives 10, 5, 0,
        /// 0, 0.
        /// </summary>
        private static void ApplyDiscountTiers(SalesOrderDetail line, List<decimal>? tiers)
        {
            line.Discount1Pct = tiers != null && tiers.Count > 0 ? tiers[0] : 0m;
            line.Discount2Pct = tiers != null && tiers.Count > 1 ? tiers[1] : 0m;
            line.Discount3Pct = tiers != null && tiers.Count > 2 ? tiers[2] : 0m;
            line.Discount4Pct = tiers != null && tiers.Count > 3 ? tiers[3] : 0m;
            line.Discount5Pct = tiers != null && tiers.Count > 4 ? tiers[4] : 0m;
        }

        /// <summary>
        /// Raises a notification for CanSave, which reads this flag.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanSave))]
        private bool _isCustomerCascadeRunning;

        private bool _isOrderLoading;
        private int _pendingLineReprices;

        private int _loadedCustomerId;
        private int? _loadedCustomerBranchId;
        private int _loadedShippingAddressId;

        [ObservableProperty]
        private bool _hasReturns;

        [ObservableProperty]
        private bool _hasDeliveryStep;

        [ObservableProperty]
        private bool _hasInvoiceStep;

        [ObservableProperty]
        private bool _hasEInvoiceStep;

        [ObservableProperty]
        private bool _hasPaymentStep;

        [ObservableProperty]
        private DateTime? _deliveryStepDate;

        [ObservableProperty]
        private DateTime? _invoiceStepDate;

        [ObservableProperty]
        private DateTime? _eInvoiceStepDate;

        [ObservableProperty]
        private DateTime? _paymentStepDate;

        [ObservableProperty]
        private decimal _totalInvoiced;

        [ObservableProperty]
        private decimal _totalPaid;

        [ObservableProperty]
        private decimal _totalReturned;

        [ObservableProperty]
        private int _selectedRelatedTabIndex;

        [ObservableProperty]
        private DeliveryNote? _selectedRelatedDeliveryNote;

        [ObservableProperty]
        private SalesInvoice? _selectedRelatedInvoice;

        /// <summary>
        /// Snapshot that HasUnsavedChanges compares against; null means no changes are reported.
        /// </summary>
        private Dictionary<string, object>? _originalSnapshot;

        /// <summary>
        /// Opened by RequestLeave when there are unsaved changes and closed by each of the three
        /// leave commands.
        /// </summary>
        [ObservableProperty]
        private bool _isLeaveConfirmOpen;

        /// <summary>
        /// Navigation callback held while the confirm dialog is open; each leave command clears it
        /// before running it or instead of running it.
        /// </summary>
        private Action? _pendingLeaveAction;
    }
}
