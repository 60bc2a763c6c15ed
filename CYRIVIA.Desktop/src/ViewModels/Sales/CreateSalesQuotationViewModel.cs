/*
 * Backs the screen for creating or editing a sales quotation. It loads lookup lists, keeps an
 * editable grid of quotation lines with an empty template row for entry, prices each line from the
 * selected customer's price map, quantity prices and customer discounts, and writes the quotation
 * and its lines through a fresh database context. Selecting a customer starts a chain of loads:
 * price map, branches, payment term, credit and repricing. A cascade token guards this chain so
 * results from an older selection are dropped, and per-line tokens do the same for repricing.
 * InitializeAsync has to run first, because every lookup and price path reads the collections it
 * fills.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.ViewModels;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Desktop.Views.Shared;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.MDM;
using CYRIVIA.Application.DTOs.MDM;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class CreateSalesQuotationViewModel : PageViewModel, INavigationGuard, CYRIVIA.Desktop.Helpers.IKalemIzgarasiSahibi
    {
        /// <summary>
        /// Each load and each save creates its own short-lived context from this factory, so no
        /// context outlives a single operation.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _dbContextFactory;
        private readonly MainViewModel _mainViewModel;
        private readonly ICustomerDiscountService _customerDiscountService;
        private readonly IPriceService _priceService;
        private readonly IPackageDefinitionProvider _packageDefinitionProvider;
        /// <summary>
        /// Maps a product id to its active package definitions. LoadLookupsAsync replaces the whole
        /// map, and EnsurePackageOptionsLoadedAsync adds to it. For an id that is not in the map,
        /// GetPackageOptionsForProduct returns an empty array.
        /// </summary>
        private Dictionary<int, List<PackageDefinitionDto>> _packageOptionsByProduct = new();

        /// <summary>
        /// Permission code this page reports through its PageViewModel base.
        /// </summary>
        public override string RequiredPermissionCode => "SALES.QUOTATIONS.CREATE";

        /// <summary>Satırın ürününe atanmış aktif koli tanımları (aktif seçim için).</summary>
        public IReadOnlyList<PackageDefinitionDto> GetPackageOptionsForProduct(int productId)
            => _packageOptionsByProduct.TryGetValue(productId, out var l) ? l : Array.Empty<PackageDefinitionDto>();

        /// <summary>
        /// Hands the product ids and the shared map to the helper, tagged with the quotation entity
        /// name. Callers await it before resolving packages for lines whose products may not be in
        /// the map yet.
        /// </summary>
        private Task EnsurePackageOptionsLoadedAsync(IEnumerable<int> productIds)
            => Helpers.AmbalajCozumu.TanimlariYukleAsync(_packageDefinitionProvider, _packageOptionsByProduct, productIds, nameof(SalesQuotation));
        /// <summary>
        /// Holds the last PackageDefinitionId seen for each line. SyncPackageSelections compares
        /// each line against this value to find package choices changed in the grid. Every code
        /// path that sets a package itself also rewrites the entry, so its own change is not
        /// mistaken for a user edit.
        /// </summary>
        private readonly Dictionary<SalesQuotationDetail, int?> _rowPackageSnapshot = new();
        /// <summary>
        /// OnCustomerSelectedAsync takes a token from Begin, and other async work reads Current.
        /// After each await the code checks IsStale, so prices, branches or terms fetched for an
        /// earlier customer are not applied.
        /// </summary>
        private readonly CYRIVIA.Desktop.Helpers.CascadeGuard _customerCascade = new();
        /// <summary>
        /// Per-line request counter shared by discount and quantity repricing. Each request raises
        /// the line's value, and only the request holding the latest value may write its result
        /// back. Removing the entry makes every pending request for that line stale.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<object, int> _lineRepriceTokens = new();
        /// <summary>
        /// Last positive unit price the price service returned for a line.
        /// RefreshLinePriceForQuantityAsync uses it to tell a service-set price from a typed one.
        /// It is cleared when the customer changes and removed when a product is reapplied to the
        /// line.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<object, decimal> _lastResolvedPrice = new();

        [ObservableProperty]
        private string _quotationNumber = string.Empty;

        [ObservableProperty]
        private DateTime _quotationDate = DateTime.Today;

        /// <summary>
        /// A new quotation is valid for 30 days after today. When a loaded quotation has no stored
        /// validity, the load path uses 30 days after its quotation date.
        /// </summary>
        [ObservableProperty]
        private DateTime _validUntil = DateTime.Today.AddDays(30);

        [ObservableProperty]
        private BusinessPartner? _selectedCustomer;

        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _customerBranches = new();

        [ObservableProperty]
        private BusinessPartner? _selectedBranch;

        /// <summary>
        /// True when the customer has at least one active branch. A branch must then be chosen
        /// before CanSave or CanSaveDraft can become true.
        /// </summary>
        [ObservableProperty]
        private bool _customerHasBranches;

        [ObservableProperty]
        private Currency? _selectedCurrency;

        [ObservableProperty]
        private PaymentTerm? _selectedPaymentTerm;

        [ObservableProperty]
        private bool _isCustomerLoading;

        // Kullanıcı vade seçimini manuel değiştirdiyse müşteri otomatik doldurmasın.
        private bool _paymentTermSetByUser;
        /// <summary>
        /// Raised around the code's own assignments to SelectedPaymentTerm, so
        /// OnSelectedPaymentTermChanged does not record them as user choices.
        /// </summary>
        private bool _suppressPaymentTermTracking;

        /// <summary>
        /// Loaded with the selected customer, and cleared when the customer selection is removed.
        /// </summary>
        public CYRIVIA.Desktop.ViewModels.Shared.CustomerCreditStatusViewModel Credit { get; } = new();

        [ObservableProperty]
        private OrderPartyStats? _customerStats;

        [ObservableProperty]
        private OrderPartyStats? _branchStats;

        [ObservableProperty]
        private ProductSalesInfo? _productInfo;

        [ObservableProperty]
        private string? _customerReference;

        [ObservableProperty]
        private string? _contactPerson;

        [ObservableProperty]
        private string? _notes;

        [ObservableProperty]
        private bool _isEditMode;

        [ObservableProperty]
        private ObservableCollection<BusinessPartner> _customers = new();

        [ObservableProperty]
        private ObservableCollection<Currency> _currencies = new();

        [ObservableProperty]
        private ObservableCollection<Product> _products = new();

        [ObservableProperty]
        private ObservableCollection<Unit> _units = new();

        [ObservableProperty]
        private ObservableCollection<PaymentTerm> _paymentTerms = new();

        /// <summary>
        /// Grid rows. A row with ProductId 0 is the empty template row, and totals, counts, tax
        /// rows and saving all skip it.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SalesQuotationDetail> _quotationLines = new();

        [ObservableProperty]
        private SalesQuotationDetail? _selectedDetail;

        // Totals
        [ObservableProperty]
        private decimal _subtotal;

        [ObservableProperty]
        private decimal _totalDiscount;

        [ObservableProperty]
        private decimal _totalTax;

        [ObservableProperty]
        private decimal _grandTotal;

        [ObservableProperty]
        private bool _canSave;

        [ObservableProperty]
        private bool _canSaveDraft;

        [ObservableProperty]
        private bool _isLeaveConfirmOpen;

        /// <summary>
        /// Customer-specific unit prices by product id, filled by LoadCustomerPriceMapAsync. When a
        /// product has no entry or a zero price, ApplyProductToLine falls back to the product's
        /// list price.
        /// </summary>
        private Dictionary<int, decimal> _customerPriceMap = new();
        /// <summary>
        /// Id of the quotation being edited. A value of 0 means a new quotation, and
        /// SaveInternalAsync then inserts instead of updating.
        /// </summary>
        private int _editingId;
        /// <summary>
        /// While true, the customer, branch and currency change handlers return at once. This keeps
        /// bulk assignments during initialization and loading from starting the customer cascade or
        /// repricing.
        /// </summary>
        private bool _suppressReprice;

        public CreateSalesQuotationViewModel(
            IDbContextFactory<CyriviaDbContext> dbContextFactory,
            MainViewModel mainViewModel,
            ICustomerDiscountService customerDiscountService,
            IPriceService priceService,
            IPackageDefinitionProvider packageDefinitionProvider)
            : base("Teklif Oluştur", "Müşteri teklifi hazırlayın", "FileDocumentEditOutline")
        {
            // Services are only stored here; nothing is loaded until InitializeAsync runs.
            _dbContextFactory = dbContextFactory;
            _mainViewModel = mainViewModel;
            _customerDiscountService = customerDiscountService;
            _priceService = priceService;
            _packageDefinitionProvider = packageDefinitionProvider;
        }

        /// <summary>Güncel satırlardan KDV kırılımı (konsolide).</summary>
        public List<CYRIVIA.Desktop.Controls.Invoice.TaxBreakdownRow> TaxRows =>
            OrderStatsProvider.BuildTaxRows(
                QuotationLines, d => d.ProductId > 0, d => d.TaxRate,
                d => d.LineTotal - d.TaxAmount, d => d.TaxAmount);

        // ====== ORDER PARTY STATS ======
        private async Task LoadPartyStatsAsync(int customerId, int? branchId)
        {
            // When branchId is null, the stats cover the customer as a whole, and otherwise that
            // branch. The selection can change during the await, so the result is stored only if
            // the same branch or customer is still selected. Any failure is ignored and leaves the
            // previous stats shown.
            try
            {
                var stats = await OrderStatsProvider.GetPartyStatsAsync(_dbContextFactory, customerId, branchId);
                if (branchId.HasValue)
                {
                    if (SelectedBranch?.Id == branchId.Value) BranchStats = stats;
                }
                else if (SelectedCustomer?.Id == customerId) CustomerStats = stats;
            }
            catch { }
        }

        private async Task LoadProductInfoAsync(int productId, int customerId)
        {
            try
            {
                // The result is stored only if the selected line still holds this product and the
                // same customer is still selected, since either can change while the query runs.
                var info = await OrderStatsProvider.GetProductInfoAsync(_dbContextFactory, productId, customerId);
                if (SelectedDetail?.ProductId == productId && SelectedCustomer?.Id == customerId)
                    ProductInfo = info;
            }
            catch { }
        }

        /// <summary>
        /// These computed values have no backing field. OnIsEditModeChanged raises HeaderTitle, and
        /// RecalculateTotals and RefreshCommandStates raise the line counts, all of which ignore
        /// template rows.
        /// </summary>
        public string HeaderTitle => IsEditMode ? "Teklif Düzenle" : "Yeni Teklif";
        public bool HasValidLines => QuotationLines.Any(d => d.ProductId > 0);
        public bool IsEmpty => !HasValidLines;
        public int LineCount => QuotationLines.Count(d => d.ProductId > 0);

        // ====== FOCUS EVENTS ======
        /// <summary>Ürün arama kutusuna odaklan (host tetikler).</summary>
        public event Action? FocusProductEntryRequested;
        /// <summary>Şube (sevk noktası) seçimine odaklan.</summary>
        public event Action? FocusBranchRequested;
        /// <summary>Tarih alanına odaklan (müşteri/şube seçilince).</summary>
        public event Action? FocusDateRequested;
        /// <summary>DataGrid yeniden render edilsin (tick kolonu vb.).</summary>
        public event Action? RefreshLinesRequested;

        // ====== INITIALIZATION ======
        public async Task InitializeAsync(int? quotationId = null)
        {
            // Lookups load first, because both branches below match ids against them. Any
            // exception becomes an error message, and IsLoading is reset in finally on every path.
            try
            {
                IsLoading = true;
                ClearError();

                await LoadLookupsAsync();

                // A null id or an id of 0 or less starts a blank quotation instead of loading one.
                if (quotationId.HasValue && quotationId.Value > 0)
                {
                    await LoadQuotationAsync(quotationId.Value);
                }
                else
                {
                    _editingId = 0;
                    IsEditMode = false;
                    QuotationNumber = GenerateQuotationNumber();
                    QuotationDate = DateTime.Today;
                    ValidUntil = DateTime.Today.AddDays(30);
                    // Suppression covers the customer, branch and currency reset, so clearing the
                    // customer does not launch OnCustomerSelectedAsync. The currency coded TRY is
                    // preferred, and otherwise the first active currency is used.
                    _suppressReprice = true;
                    SelectedCustomer = null;
                    SelectedBranch = null;
                    CustomerBranches.Clear();
                    CustomerHasBranches = false;
                    SelectedCurrency = Currencies.FirstOrDefault(c => c.CurrencyCode == "TRY") ?? Currencies.FirstOrDefault();
                    SelectedPaymentTerm = null;
                    _suppressReprice = false;
                    CustomerReference = null;
                    ContactPerson = null;
                    Notes = null;

                    // Starts from a single template row, zero totals and save flags computed for
                    // an empty form.
                    QuotationLines.Clear();
                    EnsureEmptyTemplateRow();
                    RecalculateTotals();
                    RefreshCommandStates();
                }
            }
            catch (Exception ex)
            {
                SetError($"Yükleme sırasında hata oluştu: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task LoadLookupsAsync()
        {
            // All lookups are read untracked through one context. Each collection is replaced with
            // a new instance rather than refilled, so bindings receive the new lists.
            using var context = await _dbContextFactory.CreateDbContextAsync();

            // Only active top-level partners, with ParentCustomerId null, of type Customer or Both
            // appear. Branches are loaded separately per customer by LoadCustomerBranchesAsync.
            var musteriler = await context.Set<BusinessPartner>()
                .Where(bp => bp.IsActive
                             && bp.ParentCustomerId == null
                             && (bp.PartnerType == BusinessPartnerType.Customer || bp.PartnerType == BusinessPartnerType.Both))
                .OrderBy(bp => bp.CompanyName)
                .AsNoTracking()
                .ToListAsync();
            await Helpers.PartnerSearchStamp.StampAsync(context, musteriler);
            Customers = new ObservableCollection<BusinessPartner>(musteriler);

            var currencies = await context.Set<Currency>()
                .Where(c => c.IsActive)
                .OrderBy(c => c.CurrencyCode)
                .AsNoTracking()
                .ToListAsync();
            Currencies = new ObservableCollection<Currency>(currencies);

            // Tax is included so ApplyProductToLine can read each product's tax rate without
            // another query.
            var products = await context.Set<Product>()
                .Include(p => p.Tax)
                .Where(p => p.IsActive)
                .OrderBy(p => p.ProductCode)
                .AsNoTracking()
                .ToListAsync();
            Products = new ObservableCollection<Product>(products);

            var units = await context.Set<Unit>()
                .Where(u => u.IsActive)
                .OrderBy(u => u.UnitCode)
                .AsNoTracking()
                .ToListAsync();
            Units = new ObservableCollection<Unit>(units);

            var paymentTerms = await context.Set<PaymentTerm>()
                .Where(pt => pt.IsActive)
                .OrderBy(pt => pt.TermCode)
                .AsNoTracking()
                .ToListAsync();
            PaymentTerms = new ObservableCollection<PaymentTerm>(paymentTerms);

            // Ürünlerin koli tanımlarını bir kez çek (aktif seçim için, DB'ye çıkmadan).
            try
            {
                // Definitions for every active product are fetched in one call. If this fails, the
                // map stays as it was, and options can still be loaded later for specific products
                // through EnsurePackageOptionsLoadedAsync.
                var paketler = await _packageDefinitionProvider.GetActiveDefinitionsAsync(Products.Select(p => p.Id).ToList());
                _packageOptionsByProduct = Helpers.AmbalajCozumu.KoliSozluguKur(paketler);
            }
            catch { }
        }

        private async Task LoadQuotationAsync(int id)
        {
            using var context = await _dbContextFactory.CreateDbContextAsync();
            // Details come with their product and unit, untracked. The grid is given new detail
            // objects, so nothing read from this context is changed afterwards.
            var q = await context.Set<SalesQuotation>()
                .Include(x => x.Details)
                    .ThenInclude(d => d.Product)
                .Include(x => x.Details)
                    .ThenInclude(d => d.Unit)
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id);
            // An unknown id only sets an error. The form keeps whatever state it had, and
            // suppression has not yet been switched on.
            if (q == null)
            {
                SetError("Teklif bulunamadı!");
                return;
            }

            // Suppression stops the assignments below from starting the customer cascade. This
            // method loads branches, credit, prices and stats itself, in the order that branch
            // matching needs.
            _suppressReprice = true;
            _editingId = q.Id;
            IsEditMode = true;
            QuotationNumber = q.QuotationNumber;
            QuotationDate = q.QuotationDate;
            ValidUntil = q.ValidUntil ?? q.QuotationDate.AddDays(30);
            SelectedCustomer = Customers.FirstOrDefault(c => c.Id == q.CustomerId);

            if (SelectedCustomer == null)
            {
                // A customer missing from the active top-level list is fetched by id and inserted
                // first, so the stored selection can still be displayed.
                var customer = await context.Set<BusinessPartner>().AsNoTracking()
                    .FirstOrDefaultAsync(bp => bp.Id == q.CustomerId);
                if (customer != null)
                {
                    Customers.Insert(0, customer);
                    SelectedCustomer = customer;
                }
            }

            if (SelectedCustomer != null)
            {
                // Branches have to be loaded before the stored branch id can be matched. The price
                // map is loaded so that later repricing uses this customer's prices. Stats are
                // requested without waiting for them.
                await LoadCustomerBranchesAsync(SelectedCustomer.Id);
                SelectedBranch = q.CustomerBranchId.HasValue
                    ? CustomerBranches.FirstOrDefault(b => b.Id == q.CustomerBranchId.Value)
                    : null;
                Credit.Load(SelectedCustomer);
                await LoadCustomerPriceMapAsync(SelectedCustomer);
                _ = LoadPartyStatsAsync(SelectedCustomer.Id, null);
                if (SelectedBranch != null) _ = LoadPartyStatsAsync(SelectedCustomer.Id, SelectedBranch.Id);
            }

            SelectedCurrency = Currencies.FirstOrDefault(c => c.Id == q.CurrencyId);
            SelectedPaymentTerm = PaymentTerms.FirstOrDefault(p => p.Id == q.PaymentTermId);
            // A stored payment term that is not in the active list is fetched by id and appended,
            // in the same way as the customer.
            if (SelectedPaymentTerm == null && q.PaymentTermId != null)
            {
                var term = await context.Set<PaymentTerm>().AsNoTracking()
                    .FirstOrDefaultAsync(t => t.Id == q.PaymentTermId.Value);
                if (term != null)
                {
                    PaymentTerms.Add(term);
                    SelectedPaymentTerm = term;
                }
            }
            CustomerReference = q.CustomerReference;
            ContactPerson = q.ContactPerson;
            Notes = q.Notes;

            // The grid and the package snapshot are rebuilt together, so no snapshot entry refers
            // to a row from before the load.
            QuotationLines.Clear();
            _rowPackageSnapshot.Clear();
            // Kolilerini seçtirebilmek için ürünlerin paketlerini yükle
            await EnsurePackageOptionsLoadedAsync(q.Details.Select(x => x.ProductId));
            foreach (var d in q.Details.OrderBy(x => x.LineNumber))
            {
                // Each stored line is split into cases and extra units. A stored UnitsPerCase wins
                // over the resolved definition. Example: quantity 40, 12 per case, 3 cases gives
                // 40 - 36 = 4 extra. With 5 stored cases, 40 - 60 = -20, so the line is shown as 0
                // cases and 40 extra.
                var cozum = Helpers.AmbalajCozumu.Coz(
                    GetPackageOptionsForProduct(d.ProductId), d.PackageDefinitionId, null,
                    Products.FirstOrDefault(p => p.Id == d.ProductId)?.PackQuantity);
                var units = d.UnitsPerCase ?? cozum.KoliIci;
                // When a stored UnitsPerCase exists, the stored package id is kept as it is, even
                // when null. Otherwise the stored id is used, or the id of the resolved
                // definition.
                var paketId = d.UnitsPerCase != null ? d.PackageDefinitionId : (d.PackageDefinitionId ?? cozum.Tanim?.Id);
                var koli = d.CaseQuantity ?? 0m;
                var ek = d.Quantity - koli * units;
                if (ek < 0) { koli = 0m; ek = d.Quantity; }
                var line = new SalesQuotationDetail
                {
                    LineNumber = d.LineNumber,
                    ProductId = d.ProductId,
                    Quantity = d.Quantity,
                    CaseQuantity = koli,
                    UnitsPerCase = units,
                    PackageDefinitionId = paketId,
                    ExtraQuantity = ek,
                    UnitId = d.UnitId,
                    UnitPrice = d.UnitPrice,
                    DiscountPercent = d.DiscountPercent,
                    DiscountAmount = d.DiscountAmount,
                    TaxRate = d.TaxRate,
                    TaxAmount = d.TaxAmount,
                    LineTotal = d.LineTotal,
                    Notes = d.Notes,
                    Product = Products.FirstOrDefault(p => p.Id == d.ProductId) ?? d.Product,
                    Unit = Units.FirstOrDefault(u => u.Id == d.UnitId) ?? d.Unit
                };
                // The snapshot records the loaded package, so SyncPackageSelections sees no change
                // until the user picks another one.
                QuotationLines.Add(line);
                _rowPackageSnapshot[line] = line.PackageDefinitionId;
            }

            // RecalculateTotals runs RecalcLine on every product line, so the shown amounts are
            // recomputed from quantity, price, discount and tax rather than taken from storage.
            EnsureEmptyTemplateRow();
            RecalculateTotals();
            RefreshCommandStates();
            // Suppression is lifted only after every property above has been assigned.
            _suppressReprice = false;
        }

        // ====== ROW MANAGEMENT ======
        private void EnsureEmptyTemplateRow()
        {
            // A new row is added only when no row has ProductId 0, so repeated calls never stack
            // template rows. It is numbered after the existing rows and uses the same 20 percent
            // default tax rate as the other code paths.
            if (QuotationLines.Any(d => d.ProductId == 0)) return;
            QuotationLines.Add(new SalesQuotationDetail
            {
                LineNumber = QuotationLines.Count + 1,
                CaseQuantity = 0m,
                UnitsPerCase = 0,
                ExtraQuantity = 0m,
                Quantity = 0m,
                TaxRate = 20m
            });
        }

        private void RenumberLines()
        {
            // Numbers every row 1..n in grid order, the template row included. SaveInternalAsync
            // numbers product lines again without the template row.
            int n = 1;
            foreach (var line in QuotationLines)
                line.LineNumber = n++;
        }

        [RelayCommand]
        private void AddDetail()
        {
            // Makes sure a template row exists and moves the selection to it for entry.
            EnsureEmptyTemplateRow();
            SelectedDetail = QuotationLines.LastOrDefault(d => d.ProductId == 0);
        }

        [RelayCommand]
        private void RemoveDetail(SalesQuotationDetail? detail)
        {
            // The row's entries are removed from all per-line dictionaries, so any pending price
            // or discount request for it finds no token and discards its result. The remaining
            // rows are then renumbered.
            if (detail == null) return;
            QuotationLines.Remove(detail);
            _lineRepriceTokens.Remove(detail);
            _lastResolvedPrice.Remove(detail);
            _rowPackageSnapshot.Remove(detail);
            RenumberLines();
            EnsureEmptyTemplateRow();
            RecalculateTotals();
            RefreshCommandStates();
            RefreshLinesRequested?.Invoke();
        }

        /// <summary>Aynı ürün zaten varsa satırı o satıra birleştirir; birleştirildiyse true.</summary>
        public bool TryMergeDuplicateLine(SalesQuotationDetail candidate)
        {
            // Merges the candidate into the first other row with the same product. A candidate
            // with no cases and no extra units counts as one case. Example: an existing row of 2
            // cases × 12 + 3 extra, merged with such a candidate, becomes 3 cases, and 3 × 12 + 3
            // = 39.
            if (candidate == null || candidate.ProductId <= 0) return false;
            var existing = QuotationLines.FirstOrDefault(d =>
                d.ProductId == candidate.ProductId && !ReferenceEquals(d, candidate));
            if (existing == null) return false;

            var addCases = candidate.CaseQuantity ?? 0m;
            var addExtra = candidate.ExtraQuantity;
            if (addCases <= 0m && addExtra <= 0m) addCases = 1m;
            // The old quantity is passed to RefreshLinePriceForQuantity, so a price the user typed
            // on the existing row is not overwritten by the price for the new quantity.
            var oldQuantity = existing.Quantity;
            existing.CaseQuantity = (existing.CaseQuantity ?? 0m) + addCases;
            existing.ExtraQuantity += addExtra;
            existing.Quantity = (existing.CaseQuantity ?? 0m) * (existing.UnitsPerCase ?? 1) + existing.ExtraQuantity;

            // Boş yer tutucu satırdaki ürün seçimini sıfırla (tıklama geçici seçim)
            candidate.ProductId = 0;
            candidate.Product = null;
            candidate.Unit = null;
            candidate.UnitId = 0;
            candidate.CaseQuantity = 0m;
            candidate.UnitsPerCase = 0;
            candidate.PackageDefinitionId = null;
            candidate.ExtraQuantity = 0m;
            candidate.Quantity = 0m;
            candidate.UnitPrice = 0m;
            candidate.DiscountPercent = 0m;
            candidate.DiscountAmount = 0m;
            candidate.TaxAmount = 0m;
            candidate.LineTotal = 0m;
            candidate.TaxRate = 20m;
            // The candidate's per-line state is dropped as well, so requests already started for
            // it are discarded when they return.
            _lineRepriceTokens.Remove(candidate);
            _lastResolvedPrice.Remove(candidate);
            _rowPackageSnapshot.Remove(candidate);

            // The merged row is recalculated before its quantity price is requested. Selection
            // then moves to it, which also triggers loading its product info.
            RecalcLine(existing);
            RecalculateTotals();
            RefreshCommandStates();
            RefreshLinePriceForQuantity(existing, oldQuantity);
            RefreshLinesRequested?.Invoke();
            SelectedDetail = existing;
            return true;
        }

        public void EnsureTemplateRowAfterEdit()
        {
            // Host hook after a grid edit. Package changes are applied first, so the totals use
            // quantities rebuilt for the new case size.
            SyncPackageSelections();
            EnsureEmptyTemplateRow();
            RenumberLines();
            RecalculateTotals();
            RefreshCommandStates();
        }

        /// <summary>Aktif koli tanımı seçimi Koli/Adet/Fiyat'ı konteynere göre günceller.</summary>
        private void SyncPackageSelections()
        {
            // For each product row whose package id differs from the snapshot, UnitsPerCase comes
            // from the chosen definition and the quantity is rebuilt. Example: 3 cases + 2 extra
            // with a 24-unit definition gives 74. If the id matches no option, or the definition
            // has 0 units, only the snapshot is updated.
            var degisen = false;
            foreach (var l in QuotationLines.Where(x => x.ProductId > 0))
            {
                _rowPackageSnapshot.TryGetValue(l, out var ilk);
                if (ilk == l.PackageDefinitionId) continue;
                var secim = GetPackageOptionsForProduct(l.ProductId)
                    .FirstOrDefault(o => o.Id == l.PackageDefinitionId);
                if (secim != null && secim.UnitsPerPackage > 0)
                {
                    l.UnitsPerCase = (int)secim.UnitsPerPackage;
                    l.Quantity = (l.CaseQuantity ?? 0m) * l.UnitsPerCase.Value + l.ExtraQuantity;
                    RecalcLine(l);
                    degisen = true;
                }
                _rowPackageSnapshot[l] = l.PackageDefinitionId;
            }
            // Entries for rows no longer in the grid are pruned. ToList copies the keys first so
            // the dictionary is not changed while it is being enumerated.
            foreach (var silinen in _rowPackageSnapshot.Keys.Where(k => !QuotationLines.Contains(k)).ToList())
                _rowPackageSnapshot.Remove(silinen);
            if (degisen) RefreshLinesRequested?.Invoke();
        }

        public void NotifyTotalsChanged()
        {
            // Host hook for edits that change amounts but need no package sync.
            RecalculateTotals();
            RefreshCommandStates();
        }

        // ====== CUSTOMER HANDLING ======
        private async Task LoadCustomerPriceMapAsync(BusinessPartner customer, int? cascadeToken = null)
        {
            // Fetches this customer's prices for every active product in one call. When a cascade
            // token is given, both the result and the empty-map fallback are dropped once the
            // token is stale, so an older customer's map cannot replace a newer one. After a
            // failure the empty map makes lines use list prices.
            try
            {
                var map = await _priceService.GetSalesPricesAsync(
                    customer.Id,
                    Products.Select(p => p.Id).ToList());
                if (cascadeToken.HasValue && _customerCascade.IsStale(cascadeToken.Value)) return;
                _customerPriceMap = map;
            }
            catch
            {
                if (cascadeToken.HasValue && _customerCascade.IsStale(cascadeToken.Value)) return;
                _customerPriceMap = new Dictionary<int, decimal>();
            }
        }

        public void ApplyProductToLine(SalesQuotationDetail detail, Product? fallback = null, bool isProductChange = true)
        {
            // Fills a line after a product pick or a customer change. With isProductChange true,
            // the unit goes back to the product's base unit and the price is reset. With false, as
            // RepriceLines passes, the unit is kept unless it is unset, and a line on another unit
            // keeps its price.
            if (detail == null || detail.ProductId <= 0) return;
            var product = Products.FirstOrDefault(p => p.Id == detail.ProductId) ?? fallback;
            if (product == null) return;
            detail.Product = product;

            if (isProductChange || detail.UnitId <= 0)
            {
                detail.UnitId = product.BaseUnitId;
                detail.Unit = Units.FirstOrDefault(u => u.Id == detail.UnitId);
            }
            else if (detail.Unit == null)
            {
                detail.Unit = Units.FirstOrDefault(u => u.Id == detail.UnitId);
            }

            // Takes the product's tax rate, or 20 when the product has no tax.
            detail.TaxRate = product.Tax?.Rate ?? 20m;
            var isBaseUnit = detail.UnitId <= 0 || detail.UnitId == product.BaseUnitId;
            if (isProductChange || isBaseUnit)
            {
                // The customer price is used only when it is positive, then the list price, then
                // 0. The remembered resolved price is dropped, so the next quantity refresh checks
                // the new price against the service.
                detail.UnitPrice = _customerPriceMap.TryGetValue(product.Id, out var customerPrice) && customerPrice > 0
                    ? customerPrice
                    : (product.ListPrice ?? 0m);
                _lastResolvedPrice.Remove(detail);
            }

            // The package is resolved from the product's options, the line's current id and the
            // product's PackQuantity. A resolved definition id replaces the current id, and
            // otherwise the current id stays. The snapshot is updated so SyncPackageSelections
            // does not treat this as a user change.
            var cozum = Helpers.AmbalajCozumu.Coz(GetPackageOptionsForProduct(detail.ProductId), detail.PackageDefinitionId, null, product.PackQuantity);
            detail.PackageDefinitionId = cozum.Tanim?.Id ?? detail.PackageDefinitionId;
            detail.UnitsPerCase = cozum.KoliIci;
            _rowPackageSnapshot[detail] = detail.PackageDefinitionId;

            // Quantity is cases × units per case (1 when null) + extra units. Example: 2 cases of
            // 12 + 3 gives 27. The discount is reset to 0 first, and the discount request below
            // may set it again when it returns.
            detail.Quantity = (detail.CaseQuantity ?? 0m) * (detail.UnitsPerCase ?? 1) + detail.ExtraQuantity;
            detail.DiscountPercent = 0m;
            RecalcLine(detail);
            RecalculateTotals();

            // Both requests run without being awaited. Their results are applied later, and only
            // if they are still current.
            _ = ApplyCustomerDiscountAsync(detail);
            if (SelectedCustomer != null && SelectedDetail == detail)
                _ = LoadProductInfoAsync(detail.ProductId, SelectedCustomer.Id);
        }

        private async Task ApplyCustomerDiscountAsync(SalesQuotationDetail detail)
        {
            // Without a customer or a product no discount can be asked for, so the line keeps its
            // current percent.
            if (SelectedCustomer == null || detail.ProductId <= 0) return;

            // Raises the same counter that quantity repricing uses, so whichever request starts
            // last is the one that may write.
            var lineToken = _lineRepriceTokens.TryGetValue(detail, out var existing) ? existing + 1 : 1;
            _lineRepriceTokens[detail] = lineToken;
            var cascadeToken = _customerCascade.Current;

            try
            {
                // A quantity of 0 is sent as 1, so the discount rules always receive a positive
                // quantity.
                var qty = detail.Quantity > 0 ? detail.Quantity : 1m;
                var result = await _customerDiscountService.CalculateDiscountAsync(
                    SelectedCustomer.Id,
                    detail.ProductId,
                    detail.UnitPrice,
                    qty);

                // The result is dropped if the customer changed, the row was removed, or a newer
                // request for this row has started.
                if (_customerCascade.IsStale(cascadeToken)
                    || !_lineRepriceTokens.TryGetValue(detail, out var current)
                    || current != lineToken)
                    return;

                // Only a positive discount is applied. A zero result or a failure keeps the 0 that
                // ApplyProductToLine set.
                if (result.IsSuccess && result.Data != null && result.Data.TotalDiscountPercentage > 0)
                {
                    detail.DiscountPercent = result.Data.TotalDiscountPercentage;
                    RecalcLine(detail);
                    RecalculateTotals();
                    RefreshLinesRequested?.Invoke();
                }
            }
            catch { }
        }

        public void RefreshLinePriceForQuantity(SalesQuotationDetail detail, decimal? previousQuantity = null)
        {
            // Grid entry point after a quantity edit, where previousQuantity is the value before
            // the edit. The work runs without being awaited.
            if (detail == null || detail.ProductId <= 0) return;
            _ = RefreshLinePriceForQuantityAsync(detail, previousQuantity);
        }

        private async Task RefreshLinePriceForQuantityAsync(SalesQuotationDetail detail, decimal? previousQuantity)
        {
            if (SelectedCustomer == null) return;
            // The customer id and quantity are captured before any await, so all calls in this run
            // use the same values.
            var customerId = SelectedCustomer.Id;
            var qty = detail.Quantity > 0 ? detail.Quantity : 1m;

            var lineToken = _lineRepriceTokens.TryGetValue(detail, out var t) ? t + 1 : 1;
            _lineRepriceTokens[detail] = lineToken;
            var cascadeToken = _customerCascade.Current;
            // Combines the customer-cascade check and the per-line token check. It is called after
            // every await before anything is written to the row.
            bool Stale() => _customerCascade.IsStale(cascadeToken)
                || !_lineRepriceTokens.TryGetValue(detail, out var c) || c != lineToken;

            var changed = false;
            // When the product cannot be found, the line is treated as on its base unit. Only
            // base-unit lines get a quantity price lookup; every line still goes on to the
            // discount step.
            var product = Products.FirstOrDefault(p => p.Id == detail.ProductId) ?? detail.Product;
            var isBaseUnit = product == null || detail.UnitId <= 0 || detail.UnitId == product.BaseUnitId;
            if (isBaseUnit)
            {
                try
                {
                    // Fiyat, satırın mevcut fiyatına göre kararlaştırılır:
                    // (1) Satır fiyatı önceki miktarın fiyatıyla eşleşmiyorsa (elle değiştirildiyse) ezilmez.
                    //     Önceki miktar verilmediyse ilk dolum sayılır.
                    // (2) Fiyat daha önce çözüldüyse o değerle karşılaştırılır, ek çağrı yapılmaz.
                    var mayUpdate = true;
                    if (previousQuantity != null)
                    {
                        // Example: quantity 10 resolved to 5.00 and was remembered. After the user
                        // changes the quantity to 50, a UnitPrice still at 5.00 allows the price
                        // for 50 to be written. A typed 4.80 stays.
                        if (_lastResolvedPrice.TryGetValue(detail, out var resumed))
                        {
                            mayUpdate = detail.UnitPrice == resumed;
                        }
                        else
                        {
                            // With no remembered price, the price for the previous quantity (0 is
                            // sent as 1) is fetched. The line is updated only if its price equals
                            // that value; a failed lookup or a price of 0 or less blocks the
                            // update.
                            var prevQty = previousQuantity.Value > 0 ? previousQuantity.Value : 1m;
                            var prevPrice = await _priceService.GetProductPriceAsync(customerId, detail.ProductId, prevQty);
                            if (Stale()) return;
                            mayUpdate = prevPrice.IsSuccess && prevPrice.Data > 0m && detail.UnitPrice == prevPrice.Data;
                        }
                    }

                    if (mayUpdate)
                    {
                        var unitPriceResult = await _priceService.GetProductPriceAsync(customerId, detail.ProductId, qty);
                        if (Stale()) return;
                        if (unitPriceResult.IsSuccess && unitPriceResult.Data > 0m)
                        {
                            // A positive result is remembered even when it equals the current
                            // price, so the next quantity edit can be compared without an extra
                            // call.
                            _lastResolvedPrice[detail] = unitPriceResult.Data;
                            if (detail.UnitPrice != unitPriceResult.Data)
                            {
                                detail.UnitPrice = unitPriceResult.Data;
                                changed = true;
                            }
                        }
                    }
                }
                catch { }
            }

            try
            {
                // The discount is computed on the price that may just have been updated. It is
                // applied only when positive and different, so a zero or failed result leaves the
                // current percent as it is.
                var disc = await _customerDiscountService.CalculateDiscountAsync(
                    customerId, detail.ProductId, detail.UnitPrice, qty);
                if (Stale()) return;
                if (disc.IsSuccess && disc.Data != null && disc.Data.TotalDiscountPercentage > 0
                    && detail.DiscountPercent != disc.Data.TotalDiscountPercentage)
                {
                    detail.DiscountPercent = disc.Data.TotalDiscountPercentage;
                    changed = true;
                }
            }
            catch { }

            // The row is recalculated and the grid refreshed only when the price or the discount
            // actually changed.
            if (!changed) return;
            RecalcLine(detail);
            RecalculateTotals();
            RefreshLinesRequested?.Invoke();
        }

        private static void RecalcLine(SalesQuotationDetail d)
        {
            // Example: 10 × 50 = 500 gross. A 10 percent discount gives 50, tax at 20 percent on
            // 450 gives 90, and the line total is 540.
            var gross = d.Quantity * d.UnitPrice;
            d.DiscountAmount = gross * (d.DiscountPercent / 100m);
            d.TaxAmount = (gross - d.DiscountAmount) * (d.TaxRate / 100m);
            d.LineTotal = gross - d.DiscountAmount + d.TaxAmount;
        }

        private void RecalculateTotals()
        {
            // Yalnızca ürünlü satırlar; boş yer tutucu satır toplama girmez
            var validLines = QuotationLines.Where(d => d.ProductId > 0).ToList();

            // Every product row is recalculated first, so the sums match the row amounts. Subtotal
            // is gross before discount, and GrandTotal (Subtotal - discount + tax) equals the sum
            // of the line totals.
            foreach (var d in validLines)
                RecalcLine(d);

            Subtotal = validLines.Sum(d => d.Quantity * d.UnitPrice);
            TotalDiscount = validLines.Sum(d => d.DiscountAmount);
            TotalTax = validLines.Sum(d => d.TaxAmount);
            GrandTotal = Subtotal - TotalDiscount + TotalTax;
            // These computed properties have no backing field, so their change is raised by hand.
            OnPropertyChanged(nameof(LineCount));
            OnPropertyChanged(nameof(HasValidLines));
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(TaxRows));
        }

        private void RefreshCommandStates()
        {
            // Şube zorunluysa onu da dikkate al.
            // IsCustomerLoading true ise kaydet devre dışı — fiyat listesi henüz yüklenmemiş olabilir.
            CanSave = SelectedCustomer != null && SelectedCurrency != null && HasValidLines && !IsCustomerLoading && (!CustomerHasBranches || SelectedBranch != null);
            // A draft needs neither a currency nor product lines, but it still waits for customer
            // loading and a required branch.
            CanSaveDraft = SelectedCustomer != null && !IsCustomerLoading && (!CustomerHasBranches || SelectedBranch != null);
            OnPropertyChanged(nameof(HasValidLines));
            OnPropertyChanged(nameof(LineCount));
            OnPropertyChanged(nameof(IsEmpty));
        }

        // Müşteri değiştiğinde tüm ürünlü satırların fiyatını yeniden çözer.
        private void RepriceLines()
        {
            // Each product row is reapplied with isProductChange false. Units are kept, base-unit
            // prices are read again from the current map, and discounts are reset and requested
            // again for the current customer.
            foreach (var d in QuotationLines.Where(x => x.ProductId > 0).ToList())
                ApplyProductToLine(d, null, false);
            RecalculateTotals();
            RefreshLinesRequested?.Invoke();
        }

        // ====== COMMAND HANDLERS ======
        partial void OnSelectedCustomerChanged(BusinessPartner? value)
        {
            // Ignored during bulk assignment. Otherwise the customer cascade starts without being
            // awaited.
            if (_suppressReprice) return;
            _ = OnCustomerSelectedAsync(value);
        }

        partial void OnSelectedBranchChanged(BusinessPartner? value)
        {
            // Clearing the branch also clears its stats. A chosen branch loads its stats and moves
            // focus on to the date field.
            if (_suppressReprice) return;
            RefreshCommandStates();
            if (value != null && SelectedCustomer != null)
                _ = LoadPartyStatsAsync(SelectedCustomer.Id, value.Id);
            else
                BranchStats = null;
            // Şube seçildi → sevk noktası netleşti; tarihe geç
            if (value != null) FocusDateRequested?.Invoke();
        }

        partial void OnSelectedCurrencyChanged(Currency? value)
        {
            if (_suppressReprice) return;
            RefreshCommandStates();
        }

        partial void OnSelectedPaymentTermChanged(PaymentTerm? value)
        {
            // Only a non-null choice made outside the code's own assignments counts as a user
            // choice. The flag is cleared at the start of each customer selection.
            if (!_suppressPaymentTermTracking && !_suppressReprice && value != null)
                _paymentTermSetByUser = true;
        }

        partial void OnIsEditModeChanged(bool value)
        {
            OnPropertyChanged(nameof(HeaderTitle));
        }

        partial void OnSelectedDetailChanged(SalesQuotationDetail? value)
        {
            // The product info panel follows the selected row. An empty row or a missing customer
            // clears it.
            var pid = value?.ProductId ?? 0;
            if (pid > 0 && SelectedCustomer != null)
                _ = LoadProductInfoAsync(pid, SelectedCustomer.Id);
            else
                ProductInfo = null;
        }

        private async Task OnCustomerSelectedAsync(BusinessPartner? value)
        {
            // The user-choice flag is cleared so the new customer's term can be filled in. A new
            // cascade token makes every earlier request stale, and remembered prices are cleared
            // because they were resolved for the previous customer.
            _paymentTermSetByUser = false;
            var cascadeToken = _customerCascade.Begin();
            _lastResolvedPrice.Clear();

            if (value == null)
            {
                CustomerBranches.Clear();
                CustomerHasBranches = false;
                SelectedBranch = null;
                // The term is cleared under suppression so it does not count as a user choice. The
                // empty price map makes RepriceLines fall back to list prices.
                _suppressPaymentTermTracking = true;
                SelectedPaymentTerm = null;
                _suppressPaymentTermTracking = false;
                _customerPriceMap = new Dictionary<int, decimal>();
                IsCustomerLoading = false;
                Credit.Clear();
            }
            else
            {
                // The loading flag and the refresh turn saving off until the price map is ready.
                // Clearing SelectedBranch runs OnSelectedBranchChanged, which resets BranchStats.
                IsCustomerLoading = true;
                CustomerStats = null;
                ProductInfo = null;
                SelectedBranch = null;
                CustomerBranches.Clear();
                CustomerHasBranches = false;
                RefreshCommandStates();

                await LoadCustomerPriceMapAsync(value, cascadeToken);
                // After each await the run returns at once if a newer selection has begun. The
                // newer run then finishes the loading flag, repricing and focus.
                if (_customerCascade.IsStale(cascadeToken)) return;

                await LoadCustomerBranchesAsync(value.Id, cascadeToken);
                if (_customerCascade.IsStale(cascadeToken)) return;

                // Tek şubeliyse otomatik seç
                if (SelectedBranch == null && CustomerBranches.Count == 1)
                    SelectedBranch = CustomerBranches[0];

                // Fills the payment term only after branches are settled, and before credit is
                // loaded.
                await AutoFillPaymentTermAsync(value, cascadeToken);
                if (_customerCascade.IsStale(cascadeToken)) return;

                Credit.Load(value);
            }

            // Runs for both a cleared and a newly loaded customer, so every row reflects the
            // current price map.
            RepriceLines();

            // The second refresh, after IsCustomerLoading drops, is the one that allows CanSave to
            // become true.
            RefreshCommandStates();
            IsCustomerLoading = false;
            RefreshCommandStates();

            if (value != null)
            {
                _ = LoadPartyStatsAsync(value.Id, null);
                var pid = SelectedDetail?.ProductId ?? 0;
                if (pid > 0) _ = LoadProductInfoAsync(pid, value.Id);
            }

            // Müşteri seçilince odağı sıradaki boş alana taşı
            if (value != null && CustomerHasBranches && SelectedBranch == null)
                FocusBranchRequested?.Invoke();        // Şubeler var, önce şube seçilsin
            else if (value != null)
                FocusDateRequested?.Invoke();          // Şube yok/seçildi → tarih
        }

        /// <summary>Müşteri seçilince vade koşulunu otomatik doldurur (kullanıcı elle seçtiyse dokunmaz).</summary>
        private async Task AutoFillPaymentTermAsync(BusinessPartner customer, int? cascadeToken = null)
        {
            // A user's choice is respected. It is checked again after the await because the user
            // may pick a term during the lookup. When the helper reports nothing found, the term
            // is cleared and an error is shown.
            if (_paymentTermSetByUser) return;
            var (term, found) = await CYRIVIA.Desktop.Helpers.PaymentTermAutoFill.ResolveAsync(
                _dbContextFactory, customer.Id, PaymentTerms);
            if (cascadeToken.HasValue && _customerCascade.IsStale(cascadeToken.Value)) return;
            if (_paymentTermSetByUser) return;
            _suppressPaymentTermTracking = true;
            SelectedPaymentTerm = found ? term : null;
            _suppressPaymentTermTracking = false;
            if (!found)
                SetError("Vade çözümü başarısız oldu (bağlantı hatası olabilir) — müşteriyi yeniden seçin.");
        }

        private async Task LoadCustomerBranchesAsync(int customerId, int? cascadeToken = null)
        {
            try
            {
                // Loads active partners whose ParentCustomerId is this customer. The result, or an
                // error message, is applied only while the token is current. A selected branch
                // that is not in the new list is cleared.
                await using var context = await _dbContextFactory.CreateDbContextAsync();
                var branches = await context.Set<BusinessPartner>()
                    .Where(bp => bp.ParentCustomerId == customerId && bp.IsActive)
                    .OrderBy(bp => bp.CompanyName)
                    .AsNoTracking()
                    .ToListAsync();

                if (cascadeToken.HasValue && _customerCascade.IsStale(cascadeToken.Value)) return;

                CustomerBranches = new ObservableCollection<BusinessPartner>(branches);
                CustomerHasBranches = CustomerBranches.Count > 0;

                if (SelectedBranch != null && CustomerBranches.All(b => b.Id != SelectedBranch.Id))
                    SelectedBranch = null;
            }
            catch (Exception ex)
            {
                if (cascadeToken.HasValue && _customerCascade.IsStale(cascadeToken.Value)) return;
                SetError($"Şube listesi yüklenemedi: {ex.Message}");
            }
        }

        // ====== PRODUCT PICKER ======
        /// <summary>
        /// Çok seçimli ürün seçim penceresi açar; seçilenleri mevcut boş şablon satırın
        /// üstüne satır olarak ekler (müşteri fiyat listesinden fiyat gelir).
        /// </summary>
        [RelayCommand]
        private async Task OpenProductPickerAsync()
        {
            // The dialog is initialized with the customer id, so a customer has to be selected
            // first.
            if (SelectedCustomer == null)
            {
                SetError("Önce müşteri seçin.");
                return;
            }

            try
            {
                var dialogVm = new ProductPickerDialogViewModel(_dbContextFactory, _priceService);

                // For a customer limited to assigned products, the dialog receives only the ids
                // from active, unexpired assignments.
                if (SelectedCustomer.RestrictToAssignedProducts)
                    dialogVm.AllowedProductIds = await LoadAssignedProductIdsAsync(SelectedCustomer.Id);

                await dialogVm.InitializeAsync(SelectedCustomer.Id, false);

                var dialog = new ProductPickerDialog { DataContext = dialogVm, Owner = System.Windows.Application.Current?.MainWindow };
                var ok = dialog.ShowDialog() == true;
                if (!ok || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0)
                    return;

                // Package options are loaded before ApplyProductToLine resolves packages for the
                // picked products.
                await EnsurePackageOptionsLoadedAsync(dialogVm.PickedProducts.Select(p => p.ProductId));
                foreach (var pr in dialogVm.PickedProducts)
                {
                    // Each pick starts as 1 case and 0 extra units. ApplyProductToLine then sets
                    // UnitsPerCase from the resolved package, so the quantity becomes one case of
                    // that size.
                    var candidate = new SalesQuotationDetail
                    {
                        ProductId = pr.ProductId,
                        CaseQuantity = 1,
                        ExtraQuantity = 0m,
                        UnitsPerCase = 1,
                        TaxRate = 20m
                    };

                    // A product already in the grid gets one more case on its existing row instead
                    // of a new row.
                    if (TryMergeDuplicateLine(candidate))
                        continue;

                    // Boş template satırın hemen üstüne ekle (satır ekle sırasını koru)
                    var emptyTemplate = QuotationLines.FirstOrDefault(x => x.ProductId == 0);
                    // Without a template row, the new row is appended at the end.
                    var insertAt = emptyTemplate != null
                        ? QuotationLines.IndexOf(emptyTemplate)
                        : QuotationLines.Count;
                    QuotationLines.Insert(insertAt, candidate);
                    // The picked product is passed as a fallback for a product that is not in the
                    // active product list.
                    ApplyProductToLine(candidate, pr.Product);
                }

                // Afterwards the template row is ensured, rows are renumbered, and focus returns
                // to product entry.
                EnsureEmptyTemplateRow();
                RenumberLines();
                RecalculateTotals();
                RefreshCommandStates();
                RefreshLinesRequested?.Invoke();
                FocusProductEntryRequested?.Invoke();
            }
            catch (Exception ex)
            {
                SetError($"Ürün seçim penceresi açılırken hata: {ex.Message}");
            }
        }

        // Müşteriye atanan ürün kimlikleri (aktif, süresi dolmamış atamalardan)
        private async Task<List<int>> LoadAssignedProductIdsAsync(int customerId)
        {
            await using var context = await _dbContextFactory.CreateDbContextAsync();
            var today = DateTime.Today;

            // Collects direct product assignments and the active items of assigned product lists.
            // Both filters require active, not deleted assignments whose validity covers today
            // inclusively. The two queries are deferred; ToListAsync runs them together, and Union
            // removes duplicate ids.
            var directProducts = context.CustomerProductAssignments
                .Where(a => a.CustomerId == customerId
                            && a.ProductId != null
                            && a.IsActive
                            && !a.IsDeleted
                            && a.EffectiveDate <= today
                            && a.ExpiryDate >= today)
                .Select(a => a.ProductId!.Value);

            var productsFromList = context.CustomerProductAssignments
                .Where(a => a.CustomerId == customerId
                            && a.ProductListId != null
                            && a.IsActive
                            && !a.IsDeleted
                            && a.EffectiveDate <= today
                            && a.ExpiryDate >= today)
                .SelectMany(a => a.ProductList!.Items
                    .Where(i => i.IsActive && !i.IsDeleted)
                    .Select(i => i.ProductId));

            return await directProducts.Union(productsFromList).ToListAsync();
        }

        [RelayCommand]
        private Task SaveApprovedAsync()  => SaveInternalAsync(QuotationStatus.Accepted, exitAfter:true);

        [RelayCommand]
        private Task SaveAndExitAsync()   => SaveInternalAsync(QuotationStatus.PendingApproval, exitAfter:true);

        [RelayCommand]
        private Task SaveAsync() => SaveInternalAsync(QuotationStatus.PendingApproval, exitAfter:false);

        private async Task SaveInternalAsync(QuotationStatus status, bool exitAfter)
        {
            // Saving waits for customer loading, because prices may not have come from the
            // customer's map yet.
            if (IsCustomerLoading)
            {
                SetError("Müşteri bilgileri yükleniyor, lütfen bekleyin.");
                return;
            }

            var lines = QuotationLines.Where(d => d.ProductId > 0).ToList();

            // Each condition is passed with its label. When VarMi is true, its Mesaj is shown and
            // saving stops.
            var eksik = new CYRIVIA.Desktop.Helpers.EksikAlanlar()
                .Ekle(SelectedCustomer == null, "Müşteri")
                .Ekle(SelectedCurrency == null, "Para Birimi")
                .Ekle(lines.Count == 0, "Teklif Kalemi (en az bir satır)");
            if (eksik.VarMi) { SetError(eksik.Mesaj); return; }

            try
            {
                IsLoading = true;
                ClearError();

                // Amounts are recomputed and product rows numbered 1..n without the template row.
                // The header Subtotal here is net of discount, unlike the gross Subtotal property.
                // Example: 500 gross, 50 discount and 90 tax give Subtotal 450, TaxAmount 90 and
                // TotalAmount 540.
                decimal subtotal = 0m;
                decimal taxAmount = 0m;
                int n = 1;
                foreach (var d in lines)
                {
                    var gross = d.Quantity * d.UnitPrice;
                    d.DiscountAmount = gross * (d.DiscountPercent / 100m);
                    d.TaxAmount = (gross - d.DiscountAmount) * (d.TaxRate / 100m);
                    d.LineTotal = gross - d.DiscountAmount + d.TaxAmount;
                    d.LineNumber = n++;
                    subtotal += gross - d.DiscountAmount;
                    taxAmount += d.TaxAmount;
                }

                using var context = await _dbContextFactory.CreateDbContextAsync();

                string savedNumber = QuotationNumber;
                int savedId;

                if (_editingId <= 0)
                {
                    // A blank number is generated. A number already in use by another quotation is
                    // replaced by a newly generated one.
                    var number = string.IsNullOrWhiteSpace(QuotationNumber)
                        ? GenerateQuotationNumber()
                        : QuotationNumber;
                    if (await context.Set<SalesQuotation>().AnyAsync(q => q.QuotationNumber == number))
                        number = GenerateQuotationNumber();

                    // AcceptedDate is set only for Accepted. The details are new objects, so the
                    // grid rows are never attached to this context.
                    var entity = new SalesQuotation
                    {
                        QuotationNumber = number,
                        QuotationDate = QuotationDate,
                        ValidUntil = ValidUntil,
                        CustomerId = SelectedCustomer!.Id,
                        CustomerBranchId = SelectedBranch?.Id,
                        CurrencyId = SelectedCurrency!.Id,
                        PaymentTermId = SelectedPaymentTerm?.Id,
                        CustomerReference = CustomerReference,
                        ContactPerson = ContactPerson,
                        Notes = Notes,
                        Subtotal = subtotal,
                        TaxAmount = taxAmount,
                        TotalAmount = subtotal + taxAmount,
                        Status = status,
                        AcceptedDate = status == QuotationStatus.Accepted ? DateTime.Now : null,
                        Details = lines.Select(d => new SalesQuotationDetail
                        {
                            LineNumber = d.LineNumber,
                            ProductId = d.ProductId,
                            Quantity = d.Quantity,
                            CaseQuantity = d.CaseQuantity,
                            UnitsPerCase = d.UnitsPerCase,
                            PackageDefinitionId = d.PackageDefinitionId,
                            UnitId = d.UnitId,
                            UnitPrice = d.UnitPrice,
                            DiscountPercent = d.DiscountPercent,
                            DiscountAmount = d.DiscountAmount,
                            TaxRate = d.TaxRate,
                            TaxAmount = d.TaxAmount,
                            LineTotal = d.LineTotal,
                            Notes = d.Notes
                        }).ToList()
                    };
                    context.Set<SalesQuotation>().Add(entity);
                    await context.SaveChangesAsync();
                    savedId = entity.Id;
                    savedNumber = entity.QuotationNumber;
                }
                else
                {
                    // Loaded with tracking and its details, so the changes below and the detail
                    // replacement are saved together.
                    var entity = await context.Set<SalesQuotation>()
                        .Include(q => q.Details)
                        .FirstOrDefaultAsync(q => q.Id == _editingId);
                    if (entity == null) { SetError("Kayıt bulunamadı!"); return; }

                    // The quotation number is not changed when an existing record is updated.
                    entity.QuotationDate = QuotationDate;
                    entity.ValidUntil = ValidUntil;
                    entity.CustomerId = SelectedCustomer!.Id;
                    entity.CustomerBranchId = SelectedBranch?.Id;
                    entity.CurrencyId = SelectedCurrency!.Id;
                    entity.PaymentTermId = SelectedPaymentTerm?.Id;
                    entity.CustomerReference = CustomerReference;
                    entity.ContactPerson = ContactPerson;
                    entity.Notes = Notes;
                    entity.Subtotal = subtotal;
                    entity.TaxAmount = taxAmount;
                    entity.TotalAmount = subtotal + taxAmount;
                    entity.Status = status;
                    // A quotation accepted earlier keeps its first acceptance time. Any other
                    // status clears it.
                    if (status == QuotationStatus.Accepted && entity.AcceptedDate == null)
                        entity.AcceptedDate = DateTime.Now;
                    if (status != QuotationStatus.Accepted)
                        entity.AcceptedDate = null;

                    // All stored detail rows are removed and rebuilt from the grid, and both
                    // happen in the same SaveChangesAsync call.
                    context.Set<SalesQuotationDetail>().RemoveRange(entity.Details);
                    foreach (var d in lines)
                    {
                        context.Set<SalesQuotationDetail>().Add(new SalesQuotationDetail
                        {
                            SalesQuotationId = entity.Id,
                            LineNumber = d.LineNumber,
                            ProductId = d.ProductId,
                            Quantity = d.Quantity,
                            CaseQuantity = d.CaseQuantity,
                            UnitsPerCase = d.UnitsPerCase,
                            PackageDefinitionId = d.PackageDefinitionId,
                            UnitId = d.UnitId,
                            UnitPrice = d.UnitPrice,
                            DiscountPercent = d.DiscountPercent,
                            DiscountAmount = d.DiscountAmount,
                            TaxRate = d.TaxRate,
                            TaxAmount = d.TaxAmount,
                            LineTotal = d.LineTotal,
                            Notes = d.Notes
                        });
                    }
                    await context.SaveChangesAsync();
                    savedId = entity.Id;
                }

                // Draft status comes only from LeaveWithSaveAsync. Every status not listed gets
                // the pending-approval message.
                string statusMessage = status switch
                {
                    QuotationStatus.Draft    => "Teklif taslak olarak kaydedildi.",
                    QuotationStatus.Accepted => "Teklif kaydedildi (Onaylı).",
                    _                        => "Teklif kaydedildi (Onay Bekliyor)."
                };

                SetSuccess(statusMessage);

                // When leaving, the grid is cleared so HasUnsavedWork is false before navigation.
                // When staying, the saved id and number switch the form to edit mode, so the next
                // save updates the same record.
                if (exitAfter)
                {
                    QuotationLines.Clear();
                    EnsureEmptyTemplateRow();
                    RecalculateTotals();
                    RefreshCommandStates();
                    _mainViewModel.GoBackToOrNavigate(typeof(SalesQuotationsViewModel));
                }
                else
                {
                    _editingId = savedId;
                    IsEditMode = true;
                    QuotationNumber = savedNumber;
                }
            }
            catch (Exception ex)
            {
                SetError($"Teklif kaydedilirken hata oluştu: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private void GoBack() => _mainViewModel.NavigateToSalesQuotationsRefreshed();

        [RelayCommand]
        private void Cancel() => _mainViewModel.NavigateToSalesQuotationsRefreshed();

        /// <summary>
        /// Builds QT followed by a 14-digit local timestamp to the second, so two numbers generated
        /// within the same second are identical.
        /// </summary>
        private static string GenerateQuotationNumber() => $"QT{DateTime.Now:yyyyMMddHHmmss}";

        // ====== LEAVE CONFIRMATION ======
        public bool HasUnsavedWork => !IsEditMode && QuotationLines.Any(d => d.ProductId > 0);
        /// <summary>
        /// The continuation stored by RequestLeave. It runs only after a successful save or a
        /// discard.
        /// </summary>
        private Action? _pendingLeaveAction;

        public void RequestLeave(Action onConfirmLeave)
        {
            // Stores the continuation and opens the confirmation. One of the three leave commands
            // below closes it.
            _pendingLeaveAction = onConfirmLeave;
            IsLeaveConfirmOpen = true;
        }

        [RelayCommand]
        private async Task LeaveWithSaveAsync()
        {
            // Saves as Draft without leaving. If the save sets an error, the dialog closes and the
            // continuation is dropped, so the user stays on the page.
            await SaveInternalAsync(QuotationStatus.Draft, exitAfter: false);
            if (HasError) { IsLeaveConfirmOpen = false; _pendingLeaveAction = null; return; }
            IsLeaveConfirmOpen = false;
            var action = _pendingLeaveAction;
            _pendingLeaveAction = null;
            action?.Invoke();
            // If navigation ends on the quotation list, that list is reloaded so the new draft
            // appears.
            if (_mainViewModel.CurrentViewModel is SalesQuotationsViewModel sqvm)
                _ = sqvm.LoadDataCommand.ExecuteAsync(null);
        }

        [RelayCommand]
        private void LeaveWithoutSave()
        {
            // The grid is cleared before the continuation runs, so HasUnsavedWork no longer
            // reports work.
            QuotationLines.Clear();
            EnsureEmptyTemplateRow();
            RecalculateTotals();
            RefreshCommandStates();
            IsLeaveConfirmOpen = false;
            var action = _pendingLeaveAction;
            _pendingLeaveAction = null;
            action?.Invoke();
        }

        [RelayCommand]
        private void CancelLeave()
        {
            // Closes the dialog and drops the continuation, leaving the form unchanged.
            IsLeaveConfirmOpen = false;
            _pendingLeaveAction = null;
        }
    }
}
