/*
 * Loads one product into a detail page and fills each tab's data only when that tab is first
 * requested. InitializeAsync reads the product and its lookups in one context and copies the
 * values into observable properties. It then passes that same context to the header-statistics and
 * packaging loaders, and calls the data and alternative-group loaders without it. LoadTabDataAsync
 * sends a tab index to its loader and sets that tab's flag only after the loader finishes, and
 * RefreshAsync clears those flags before running InitializeAsync again. ProductId must be set
 * before any loader runs, since each one filters on it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.MDM
{
    public partial class ProductDetailViewModel : PageViewModel
    {
        /// <summary>
        /// Each load opens its own context from this factory and disposes it when the method
        /// returns, so no context is held between loads.
        /// </summary>
        private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
        /// <summary>
        /// The edit view model, the navigation service and the main view model are resolved from
        /// here when a command runs, not taken through the constructor.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public ProductDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
            : base("Ürün Detayı", "Ürün kartı, stok, ambalaj ve hareketler", "PackageVariant")
        {
            _contextFactory = contextFactory;
            _serviceProvider = serviceProvider;
        }

        public override string RequiredPermissionCode => "MDM.PRODUCTS.VIEW";

        /// <summary>
        /// Zero counts as no product: LoadTabDataAsync and EditProductAsync return at once on it,
        /// and every loader filters its query by this id.
        /// </summary>
        [ObservableProperty] private int _productId;
        [ObservableProperty] private string? _productCode;
        [ObservableProperty] private string? _productName;
        [ObservableProperty] private string? _productType;
        /// <summary>
        /// RecentOrders and RecentPurchases are cleared and refilled in place by their loaders,
        /// while RecentProductions is replaced with a new collection on each load.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ProductOrderItem> _recentOrders = new();
        [ObservableProperty] private ObservableCollection<ProductPurchaseItem> _recentPurchases = new();
        [ObservableProperty] private ObservableCollection<ProductProductionItem> _recentProductions = new();

        /// <summary>Yarı mamul: paketleme emirlerinde kaynak ürün olarak geçer.</summary>
        public bool IsSemiFinished => ProductType == "YariMamul";
        /// <summary>Mamul: paketleme emirlerinde hedef ürün olarak geçer.</summary>
        public bool IsFinished => ProductType == "Mamul";

        /// <summary>Ürün kartını, başlık istatistiklerini, barkod / ambalaj bilgisini ve alternatif grubunu yükler.</summary>
        public async Task InitializeAsync(int productId)
        {
            // Set before the try, so the id holds even when the product is not found and
            // RefreshAsync reloads the same id.
            ProductId = productId;
            try
            {
                // The finally block resets this on every exit, including the early return when the
                // product is not found.
                IsLoading = true;
                ClearError();
                // This context is shared with LoadProductListAsync and LoadPackagingInfoAsync,
                // which are awaited, so both finish before it is disposed at the end of the
                // method.
                await using var context = await _contextFactory.CreateDbContextAsync();
                var p = await context.Products.AsNoTracking()
                    .Include(x => x.Category).Include(x => x.Brand).Include(x => x.BaseUnit)
                    .Include(x => x.Currency).Include(x => x.Tax).Include(x => x.AccountingGroup)
                    .FirstOrDefaultAsync(x => x.Id == productId);
                // On a missing product the method returns before any card value or flag is set, so
                // values from an earlier load stay on screen and IsDataInitialized is not set
                // here.
                if (p == null)
                {
                    SetError("Ürün bulunamadı.");
                    return;
                }

                ProductCode = p.ProductCode;
                ProductName = p.ProductName;
                ProductType = p.ProductType;
                // For example, code "P001" and name "Sugar" give the title "P001 - Sugar".
                Title = $"{p.ProductCode} - {p.ProductName}";
                CategoryName = p.Category?.CategoryName ?? "-";
                BrandName = p.Brand?.BrandName ?? "-";
                // Falls back from the unit name to the unit code, and to a dash when the product
                // has no base unit.
                UnitName = p.BaseUnit?.UnitName ?? p.BaseUnit?.UnitCode ?? "-";
                CurrencyCode = p.Currency?.CurrencyCode ?? "-";
                AccountingGroupName = p.AccountingGroup?.GroupName ?? "-";
                // Unlike the other lookups, a missing tax stays null rather than becoming a dash.
                TaxCode = p.Tax?.TaxCode;
                IsActive = p.IsActive;
                Gtin = p.GTIN;
                ImageUrl = p.ImageUrl;
                IsHalalCertified = p.IsHalalCertified;
                IsOrganicCertified = p.IsOrganicCertified;
                IsDiscountExempt = p.IsDiscountExempt;
                RequiresLotTracking = p.RequiresLotTracking;
                RequiresExpiryDate = p.RequiresExpiryDate;
                RequiresTemperatureControl = p.RequiresTemperatureControl;
                ContainsGluten = p.ContainsGluten;
                CertificationNumber = p.CertificationNumber;
                StandardCost = p.StandardCost;
                ListPrice = p.ListPrice;
                NetWeight = p.NetWeight;
                GrossWeight = p.GrossWeight;
                ShelfLifeDays = p.ShelfLifeDays;
                PackQuantity = p.PackQuantity;
                CasesPerPallet = p.CasesPerPallet;

                // Awaited one after another. A throw in any of them skips the rest and the loaded
                // flags below, then goes to the catch.
                await LoadProductListAsync(context);
                await LoadPackagingInfoAsync(context);
                await LoadDataAsync();
                await LoadAlternativeGroupAsync();
                // General and Packaging are marked loaded here because their data comes from this
                // method, not from LoadTabDataAsync.
                GeneralTabLoaded = true;
                PackagingTabLoaded = true;
                IsDataInitialized = true;
            }
            catch (Exception ex)
            {
                // GetBaseException returns the innermost exception, so the message shows the root
                // cause instead of a wrapper.
                SetError("Ürün yüklenirken hata: " + ex.GetBaseException().Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>Sekme ilk açıldığında verisini yükler (0 genel, 1 reçete, 2 stok, 3 ambalaj, 4 fiyat, 5 satış, 6 satın alma, 7 üretim, 8 geçmiş).</summary>
        private async Task LoadTabDataAsync(int tabIndex)
        {
            // Prevents tab queries from running before InitializeAsync has set a product id.
            if (ProductId == 0) return;
            try
            {
                // Indexes 0 and 3 have no case because InitializeAsync fills them. Each when
                // clause skips a tab that is already loaded, and a loader that throws leaves its
                // flag false, so the next request for that tab tries again.
                switch (tabIndex)
                {
                    case 1 when !BomTabLoaded: await LoadBomListAsync(); BomTabLoaded = true; break;
                    case 2 when !StockTabLoaded: await LoadStockLotsAsync(); StockTabLoaded = true; break;
                    case 4 when !PricesTabLoaded: await LoadPurchasePriceHistoryAsync(); PricesTabLoaded = true; break;
                    case 5 when !OrdersTabLoaded: await LoadRecentSalesHistoryAsync(); OrdersTabLoaded = true; break;
                    case 6 when !PurchasingTabLoaded: await LoadRecentPurchasesAsync(); PurchasingTabLoaded = true; break;
                    case 7 when !ProductionTabLoaded: await LoadRecentProductionsAsync(); ProductionTabLoaded = true; break;
                    case 8 when !HistoryTabLoaded: await LoadInventoryHistoryAsync(); HistoryTabLoaded = true; break;
                }
            }
            catch (Exception ex)
            {
                SetError("Sekme verisi yüklenirken hata: " + ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Has no try of its own, so a failure propagates to the catch in LoadTabDataAsync.
        /// </summary>
        private async Task LoadBomListAsync()
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Sorting a bool descending puts active bills first, and within each group the newest
            // ValidFrom comes first.
            var boms = await context.BillOfMaterials.AsNoTracking()
                .Where(b => b.ProductId == ProductId && !b.IsDeleted)
                .OrderByDescending(b => b.IsActive).ThenByDescending(b => b.ValidFrom)
                .Select(b => new BomListItem
                {
                    Id = b.Id,
                    BOMCode = b.BOMCode,
                    BOMVersion = b.BOMVersion,
                    BOMType = b.BOMType ?? string.Empty,
                    BatchSize = b.BatchSize,
                    BatchSizeUnit = b.BatchSizeUnit != null ? b.BatchSizeUnit.UnitCode ?? string.Empty : string.Empty,
                    ExpectedYield = b.ExpectedYield,
                    ValidFrom = b.ValidFrom,
                    ValidTo = b.ValidTo,
                    IsActive = b.IsActive
                })
                .ToListAsync();
            BomList = new ObservableCollection<BomListItem>(boms);
            // Selects the first row, which is an active bill when one exists, or null when the
            // list is empty.
            SelectedBom = BomList.FirstOrDefault();
        }

        /// <summary>
        /// Catches its own errors, so a failed query sets the error message and leaves BomDetails
        /// as it was.
        /// </summary>
        private async Task LoadBomDetailsAsync(int bomId)
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                // A missing component or unit gives empty text here, not the dash used elsewhere
                // on the page.
                var details = await context.BOMDetails.AsNoTracking()
                    .Where(d => d.BOMId == bomId && !d.IsDeleted)
                    .OrderBy(d => d.ItemSequence)
                    .Select(d => new BomDetailItem
                    {
                        Sequence = d.ItemSequence,
                        ProductCode = d.ComponentProduct != null ? d.ComponentProduct.ProductCode ?? string.Empty : string.Empty,
                        ProductName = d.ComponentProduct != null ? d.ComponentProduct.ProductName ?? string.Empty : string.Empty,
                        Quantity = d.Quantity,
                        UnitCode = d.Unit != null ? d.Unit.UnitCode ?? string.Empty : string.Empty,
                        ScrapPercentage = d.ScrapPercentage
                    })
                    .ToListAsync();
                BomDetails = new ObservableCollection<BomDetailItem>(details);
            }
            catch (Exception ex)
            {
                SetError("Reçete kalemleri yüklenirken hata: " + ex.GetBaseException().Message);
            }
        }

        private async Task LoadRecentProductionsAsync()
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The projection reads only the listed columns, and the line name is taken through the
            // navigation inside the same query, limited to the 50 orders with the latest planned
            // start.
            var orders = await context.ProductionOrders.AsNoTracking()
                .Where(o => o.ProductId == ProductId)
                .OrderByDescending(o => o.PlannedStartDate)
                .Take(50)
                .Select(o => new { o.OrderNumber, o.PlannedStartDate, o.PlannedQuantity, o.ActualQuantity, LineName = o.ProductionLine != null ? o.ProductionLine.LineName : null, o.Status })
                .ToListAsync();
            // A missing production line shows as a dash, and ActualQuantity stays null when
            // nothing has been reported.
            RecentProductions = new ObservableCollection<ProductProductionItem>(orders.Select(o => new ProductProductionItem
            {
                OrderNumber = o.OrderNumber,
                PlannedStartDate = o.PlannedStartDate,
                PlannedQuantity = o.PlannedQuantity,
                ActualQuantity = o.ActualQuantity,
                ProductionLineName = o.LineName ?? "-",
                Status = o.Status.GetDescription()
            }));
        }

        private static string GetBarcodeTypeName(BarcodeType type) => type.GetDescription();

        private static string GetPackagingLevelName(PackagingLevel level) => level.GetDescription();

        /// <summary>Ürün kartını düzenleme sayfasında açar.</summary>
        [RelayCommand]
        private async Task EditProductAsync()
        {
            // Does nothing when no product is loaded.
            if (ProductId == 0) return;
            var edit = _serviceProvider.GetRequiredService<EditProductViewModel>();
            // Awaited before navigating, so the edit page is already filled when it appears.
            await edit.InitializeForEditAsync(ProductId);
            edit.SetReturnToDetail(ProductId);
            await _serviceProvider.GetRequiredService<CYRIVIA.Desktop.Services.INavigationService>().NavigateToAsync(edit);
        }

        /// <summary>Seçilen alternatif ürünün detayına geçer.</summary>
        [RelayCommand]
        private async Task OpenAlternativeAsync(AlternativeProductItem? item)
        {
            // A null item or the product already shown is ignored, so selecting the current row
            // does not reload the page.
            if (item == null || item.IsCurrent) return;
            await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToProductDetail(item.Id);
        }

        [RelayCommand]
        private Task RefreshAsync()
        {
            // General and Packaging are left alone because InitializeAsync sets both again. The
            // other seven are cleared so that the next LoadTabDataAsync call for each tab reloads
            // it.
            BomTabLoaded = StockTabLoaded = PricesTabLoaded = OrdersTabLoaded = PurchasingTabLoaded = ProductionTabLoaded = HistoryTabLoaded = false;
            // Returns the InitializeAsync task directly so the command completes only when the
            // reload finishes.
            return InitializeAsync(ProductId);
        }

        /// <summary>
        /// Each [ObservableProperty] field generates a public property, e.g. CategoryName from
        /// _categoryName, that raises PropertyChanged. Bind to and assign the property, not the
        /// field, or the view won't refresh. The class must stay partial for the generator.
        /// </summary>
        [ObservableProperty] private string _categoryName;
        [ObservableProperty] private string _brandName;
        [ObservableProperty] private string _unitName;
        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private string? _gtin;
        [ObservableProperty] private string? _imageUrl;
        /// <summary>
        /// Holds the rendered barcode image. Assigning a new instance notifies any bound image
        /// control.
        /// </summary>
        [ObservableProperty] private System.Windows.Media.ImageSource? _barcodeImageSource;
        [ObservableProperty] private bool _isHalalCertified;
        [ObservableProperty] private bool _isOrganicCertified;
        [ObservableProperty] private bool _isDiscountExempt;
        [ObservableProperty] private bool _requiresLotTracking;
        [ObservableProperty] private bool _requiresExpiryDate;
        [ObservableProperty] private bool _requiresTemperatureControl;
        [ObservableProperty] private bool _containsGluten;
        [ObservableProperty] private string? _certificationNumber;
        [ObservableProperty] private string? _taxCode;

        // Financial & Logistical
        [ObservableProperty] private decimal? _standardCost;
        /// <summary>
        /// Prices and weights are nullable, so null means "no value given" and stays distinct from
        /// an entered 0.
        /// </summary>
        [ObservableProperty] private decimal? _listPrice;
        /// <summary>
        /// Non-nullable but has no initializer, so it is null until InitializeAsync assigns a value
        /// or a dash.
        /// </summary>
        [ObservableProperty] private string _currencyCode;
        [ObservableProperty] private decimal? _netWeight;
        [ObservableProperty] private decimal? _grossWeight;
        [ObservableProperty] private int? _shelfLifeDays;
        [ObservableProperty] private int? _packQuantity;
        [ObservableProperty] private int? _casesPerPallet;
        /// <summary>
        /// Not assigned in InitializeAsync, unlike the weights above it.
        /// </summary>
        [ObservableProperty] private decimal? _pieceNetWeightKg;

        // Dynamic Per-Packaging Logistics
        [ObservableProperty] private int? _dynPackQuantity;
        /// <summary>
        /// These per-case values are kept apart from PackQuantity and CasesPerPallet above. Nothing
        /// here keeps the two sets in sync.
        /// </summary>
        [ObservableProperty] private decimal? _caseNetWeightKg;
        [ObservableProperty] private decimal? _caseTareWeightKg;
        [ObservableProperty] private decimal? _caseGrossWeightKg;
        [ObservableProperty] private decimal? _caseLength;
        [ObservableProperty] private decimal? _caseWidth;
        [ObservableProperty] private decimal? _caseHeight;
        [ObservableProperty] private int? _dynCasesPerPallet;
        [ObservableProperty] private string? _cartonProductName;

        /// <summary>
        /// Null until InitializeAsync runs, then the group name or a dash.
        /// </summary>
        [ObservableProperty] private string _accountingGroupName;
        /// <summary>
        /// Unlike the nullable fields, these read 0 until set, which looks the same as a real zero.
        /// </summary>
        [ObservableProperty] private decimal _currentStock;
        /// <summary>
        /// LoadProductListAsync always sets this to 0.
        /// </summary>
        [ObservableProperty] private int _pendingOrdersCount;
    }
}
