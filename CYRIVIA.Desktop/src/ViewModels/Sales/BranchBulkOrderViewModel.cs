/*
 * Builds a grid of branches by products for a chain customer and turns it into one sales order per
 * branch. Selecting a customer resets the page and loads the active branches into a cache. Picking
 * products adds columns, and RebuildRows rebuilds every row from that cache while carrying entered
 * quantities over by (branch, product). Cell edits call back to recompute row and column totals
 * and to re-evaluate the save command. Last year's orders, sales and returns for a window around
 * the order date become per-cell tooltips, and a three-row history window dims unused columns
 * during keyboard entry. Saving checks product assignment, asks for confirmation, commits through
 * the branch service with progress reporting and writes each branch's outcome back to its row.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Domain.Entities.MDM;
using MdmWarehouse = CYRIVIA.Domain.Entities.MDM.Warehouse;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Zincir müşterinin ŞUBELERİNE matris toplu sipariş (roadmap §12.5).
/// Satır = şube, kolon = ürün, hücre = koli (+ iki aşamalı koli-başına palet).
/// Her şube kendi siparişi olur.
/// </summary>
public partial class BranchBulkOrderViewModel : PageViewModel
{
    /// <summary>
    /// Used to open short-lived contexts in InitializeAsync, and passed as-is to each product
    /// picker dialog.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IBulkOrderImportService _bulkService;
    private readonly IBranchBulkOrderService _branchService;
    private readonly IPriceService _priceService;
    private readonly IAuthService _authService;
    private readonly IDialogService _dialogService;
    private readonly MainViewModel _mainViewModel;

    // varsayılan aralığı yalnız KULLANICI dokunmadıysa otomatik; dokunduysa saygı gör
    private bool _analysisOverridden;
    /// <summary>
    /// Set to true only while SetDefaultAnalysisRange writes the range, so the AnalysisStart and
    /// AnalysisEnd handlers can tell a default from a user edit. Without it, the defaults would set
    /// _analysisOverridden themselves. Nothing in this class clears _analysisOverridden, so after
    /// the first manual edit, OrderDate changes no longer move the range.
    /// </summary>
    private bool _settingAnalysis;

    /// <summary>
    /// Filled by InitializeAsync with every partner type except suppliers, sorted by code and
    /// capped at the first 3000.
    /// </summary>
    [ObservableProperty] private ObservableCollection<BusinessPartner> _customers = new();
    /// <summary>
    /// Setting this runs OnSelectedCustomerChanged, which wipes the grid and reloads the branches
    /// for the new customer.
    /// </summary>
    [ObservableProperty] private BusinessPartner? _selectedCustomer;

    [ObservableProperty] private ObservableCollection<MdmWarehouse> _warehouses = new();
    [ObservableProperty] private MdmWarehouse? _selectedWarehouse;

    /// <summary>Tüm şubelere aynı sipariş tarihi atanır.</summary>
    [ObservableProperty] private DateTime _orderDate = DateTime.Today;
    /// <summary>
    /// Defaults to the day after today and goes to the commit options unchanged; it is not checked
    /// against OrderDate.
    /// </summary>
    [ObservableProperty] private DateTime _requestedDeliveryDate = DateTime.Today.AddDays(1);

    /// <summary>Matris kolonları — her ürün bir kolon.</summary>
    [ObservableProperty] private ObservableCollection<BranchOrderProductColumn> _productColumns = new();

    /// <summary>Satırlar = şubeler (zincirin aktif şubeleri).</summary>
    [ObservableProperty] private ObservableCollection<BranchOrderRow> _branchRows = new();

    /// <summary>Kolon toplamları şerit satırı (koli).</summary>
    [ObservableProperty] private ObservableCollection<BranchOrderColumnSummary> _columnSummaries = new();

    // Geçen yıl analiz aralığı (OrderDate'ten tahmin edilir, el ile düzeltilebilir)
    [ObservableProperty] private DateTime _analysisStart;
    /// <summary>
    /// Treated as an inclusive day: LoadReferenceAsync passes AnalysisEnd.Date plus one day as the
    /// exclusive upper bound.
    /// </summary>
    [ObservableProperty] private DateTime _analysisEnd;
    /// <summary>
    /// Optional text copied into the commit options as-is; null is allowed.
    /// </summary>
    [ObservableProperty] private string? _customerReference;

    // Şube listesi (zincirin aktif şubeleri) — müşteri seçilince cache'lenir.
    private System.Collections.Generic.List<BranchCacheItem> _branchCache = new();

    /// <summary>
    /// While true, CanSave returns false and MoveColumn ignores drags, so the grid cannot change
    /// shape in the middle of a commit.
    /// </summary>
    [ObservableProperty] private bool _isCommitting;
    /// <summary>
    /// CommitProgress, CommitTotal and CommitCurrent are written only by the Progress callback in
    /// SaveAsync and are not reset after a commit ends.
    /// </summary>
    [ObservableProperty] private int _commitProgress;
    [ObservableProperty] private int _commitTotal;

    [ObservableProperty] private string _commitCurrent = "";

    // §12.8 — tarihçe penceresi: son 3 tamamlanmış satırın ürünleri aktif, diğerleri soluk
    private readonly System.Collections.Generic.HashSet<int> _activeColumns = new();
    /// <summary>
    /// Holds row indexes in the order they were completed, most recent last, with no duplicates;
    /// _activeColumns holds the column indexes used by the last three. Both refer to positions in
    /// the grid, so RebuildRows clears them.
    /// </summary>
    private readonly System.Collections.Generic.List<int> _completedRowOrder = new();

    /// <summary>
    /// Matris boşken gösterilecek açıklama metni.
    /// </summary>
    public string MatrisBosDurumMetni =>
        SelectedCustomer == null ? "Bir zincir müşteri seçin.\nŞubeler satır, ürünler kolon olarak matriste görünecek."
        : _branchCache.Count == 0
            ? $"“{SelectedCustomer.CompanyName}” için aktif şube bulunamadı.\nBu ekran şube bazlı çalışır; müşteri kartından şube tanımlayın ya da başka bir zincir müşteri seçin."
            : $"“{SelectedCustomer.CompanyName}” için {_branchCache.Count} şube hazır.\nŞimdi “Ürün Ekle” ile ürün kolonlarını belirleyin.";

    /// <summary>
    /// Computed rather than stored, so each method that changes columns or rows raises its change
    /// notification by hand.
    /// </summary>
    public bool HasMatrix => ProductColumns.Count > 0 && BranchRows.Count > 0;
    public bool HasBranches => _branchCache.Count > 0;

    public BranchBulkOrderViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IBulkOrderImportService bulkService,
        IBranchBulkOrderService branchService,
        IPriceService priceService,
        IAuthService authService,
        IDialogService dialogService,
        MainViewModel mainViewModel)
        : base("Şube Toplu Sipariş", "Zincir müşteri şubelerine matris toplu sipariş — geçen yıl analiziyle", "TableLarge")
    {
        _contextFactory = contextFactory;
        _bulkService = bulkService;
        _branchService = branchService;
        _priceService = priceService;
        _authService = authService;
        _dialogService = dialogService;
        _mainViewModel = mainViewModel;

        // Gives the analysis range its first value from the default OrderDate of today: the same
        // day a year earlier, from seven days before to seven days after.
        SetDefaultAnalysisRange();
    }

    /// <summary>
    /// Must be called by the view before use; it fills only the customer and warehouse lists. On
    /// failure, the error text is shown and the existing lists stay as they were.
    /// </summary>
    public async Task InitializeAsync()
    {
        IsLoading = true;
        ClearError();
        SuccessMessage = null;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            // Customers whose codes sort after the first 3000 cannot be selected here.
            Customers = new ObservableCollection<BusinessPartner>(
                await context.BusinessPartners.AsNoTracking()
                    .Where(p => p.PartnerType != CYRIVIA.Domain.Enums.BusinessPartnerType.Supplier)
                    .OrderBy(p => p.PartnerCode).Take(3000).ToListAsync());

            Warehouses = new ObservableCollection<MdmWarehouse>(
                await context.Warehouses.AsNoTracking().OrderBy(w => w.WarehouseCode).ToListAsync());
        }
        catch (Exception ex) { SetError("Veriler yüklenemedi: " + ex.Message); }
        finally { IsLoading = false; }
    }

    private async Task OnCustomerSelectedAsync(BusinessPartner? value)
    {
        // Yeni zincir = temiz sayfa.
        ProductColumns.Clear();
        _branchCache.Clear();
        // Assigns new collections instead of clearing the existing ones, so bound grids rebind to
        // an empty grid at once.
        BranchRows = new ObservableCollection<BranchOrderRow>();
        ColumnSummaries = new ObservableCollection<BranchOrderColumnSummary>();
        OnPropertyChanged(nameof(HasBranches));
        OnPropertyChanged(nameof(HasMatrix));
        OnPropertyChanged(nameof(MatrisBosDurumMetni));
        // CanSave looks at BranchRows, so the command must re-check after the rows are replaced.
        SaveCommand.NotifyCanExecuteChanged();

        // A null selection leaves the page empty, with the hint text asking for a customer.
        if (value == null) return;
        try
        {
            IsLoading = true;
            ClearError();
            var branches = await _bulkService.GetCustomerBranchesAsync(value.Id);
            // Discards the result if the user picked another customer during the await; otherwise
            // a slow reply could fill the grid with the wrong chain's branches.
            if (!ReferenceEquals(SelectedCustomer, value)) return;
            _branchCache = branches.Select(b => new BranchCacheItem(b.Id, b.CompanyName, b.PartnerCode, b.ShippingAddressId)).ToList();
            // With no product columns yet, this produces rows that have no cells; the grid appears
            // once products are picked.
            RebuildRows();
            OnPropertyChanged(nameof(HasBranches));
            // No branches is not treated as an exception: the rows stay empty and an explanatory
            // error is shown.
            if (_branchCache.Count == 0)
                SetError($"“{value.CompanyName}” için aktif şube bulunamadı — bu ekran şube bazlı çalışır. Müşteri kartından şube tanımlayın ya da başka bir zincir müşteri seçin.");
        }
        catch (Exception ex) { SetError("Şubeler yüklenemedi: " + ex.Message); }
        finally { IsLoading = false; OnPropertyChanged(nameof(MatrisBosDurumMetni)); }
    }

    // ───────────────────────── product columns ─────────────────────────

    [RelayCommand]
    private async Task PickProductsAsync()
    {
        // Products are looked up per customer, so picking requires a selected customer first.
        if (SelectedCustomer == null) { SetError("Önce müşteri seçin."); return; }
        try
        {
            // A new dialog model is created each time, so earlier picks are not carried into it.
            var dialogVm = new ProductPickerDialogViewModel(_contextFactory, _priceService);
            await dialogVm.InitializeAsync(SelectedCustomer.Id, true);
            var win = new CYRIVIA.Desktop.Views.Shared.ProductPickerDialog
            { DataContext = dialogVm, Owner = System.Windows.Application.Current?.MainWindow };
            // A cancelled dialog, an unsuccessful result or an empty pick leaves the grid
            // untouched.
            if (win.ShowDialog() != true || !dialogVm.WasSuccessful || dialogVm.PickedProducts.Count == 0) return;

            // §12.7 — dialog kolon sınırı yok: seçilenlerden henüz kolonu olmayanlar eklenir
            var existing = ProductColumns.Select(c => c.ProductId).ToHashSet();
            foreach (var row in dialogVm.PickedProducts)
            {
                // HashSet.Add returns false for products that already have a column or that repeat
                // within the pick, so each product gets at most one column. New ones are appended
                // after the existing columns.
                if (!existing.Add(row.ProductId)) continue;
                ProductColumns.Add(new BranchOrderProductColumn
                {
                    ProductId = row.ProductId,
                    ProductCode = row.ProductCode,
                    ProductName = row.ProductName,
                    BaseUnitId = row.Product.BaseUnitId,
                    UnitCode = row.UnitCode,
                    TaxRate = row.TaxRate,
                    PackQuantity = row.PackQuantity,
                    CasesPerPallet = row.CasesPerPallet
                });
            }
            // Order matters: cells copy ColumnIndex during RebuildRows, and LoadReferenceAsync
            // reads ProductColumns[cell.ColumnIndex], so indexes must be renumbered first.
            ReindexColumns();
            RebuildRows();
            await LoadReferenceAsync();
        }
        catch (Exception ex) { SetError("Ürün seçme hatası: " + ex.Message); }
    }

    /// <summary>
    /// Quantities in the remaining columns survive because RebuildRows keys them by (branch,
    /// product); the removed product's entries are dropped.
    /// </summary>
    [RelayCommand]
    private void RemoveColumn(BranchOrderProductColumn? col)
    {
        if (col == null) return;
        ProductColumns.Remove(col);
        ReindexColumns();
        RebuildRows();
        // Not awaited; LoadReferenceAsync catches its own exceptions and shows them through
        // SetError.
        _ = LoadReferenceAsync();
    }

    /// <summary>
    /// Keeps each column's ColumnIndex equal to its position after any add, remove or move.
    /// </summary>
    private void ReindexColumns()
    {
        for (int i = 0; i < ProductColumns.Count; i++)
            ProductColumns[i].ColumnIndex = i;
    }

    /// <summary>
    /// Ürün kolonunu başka bir konuma taşı (sürükle-sırala); satırlar ve
    /// toplamlar yeni sıraya göre yeniden kurulur.
    /// </summary>
    public void MoveColumn(int oldIndex, int newIndex)
    {
        // Ignores drags during a commit, and ignores out-of-range indexes, fewer than two columns
        // or a move onto the same spot.
        if (IsCommitting) return;
        if (ProductColumns.Count < 2 || oldIndex < 0 || newIndex < 0 ||
            oldIndex >= ProductColumns.Count || newIndex >= ProductColumns.Count ||
            oldIndex == newIndex) return;

        // For example, columns A, B, C with Move(0, 2) become B, C, A, and ReindexColumns numbers
        // them 0, 1, 2.
        ProductColumns.Move(oldIndex, newIndex);
        ReindexColumns();
        RebuildRows();
        _ = LoadReferenceAsync();
    }

    // ───────────────────────── grid shape ─────────────────────────

    /// <summary>
    /// Şubeler × kolonlar matrisini kur/güncelle. Yalnız zincirin şubeleri gösterilir.
    /// </summary>
    private void RebuildRows()
    {
        // mevcut hücre değerlerini korumak için anahtar (şube, ürün) → değerler
        var qtyByKey = new System.Collections.Generic.Dictionary<(int, int), decimal?>();
        // Values are keyed by (branch id, product id) rather than by position, so after a reorder
        // each value follows its product to the new column.
        var palByKey = new System.Collections.Generic.Dictionary<(int, int), decimal?>();
        foreach (var row in BranchRows)
            foreach (var c in row.Cells)
            {
                // Only non-null values are stored; GetValueOrDefault below returns null for a
                // missing key, so a new cell starts empty.
                if (c.OrderQty.HasValue) qtyByKey[(c.BranchId, c.ProductId)] = c.OrderQty;
                if (c.PaletQty.HasValue) palByKey[(c.BranchId, c.ProductId)] = c.PaletQty;
            }

        var newRows = new System.Collections.Generic.List<BranchOrderRow>();
        // Counts rows in branch cache order and becomes each cell's RowIndex.
        int branchIndex = 0;
        foreach (var b in _branchCache)
        {
            var row = new BranchOrderRow
            {
                BranchId = b.Id,
                BranchName = b.CompanyName,
                ExternalCode = b.PartnerCode,
                ShippingAddressId = b.ShippingAddressId
            };
            for (int ci = 0; ci < ProductColumns.Count; ci++)
            {
                var col = ProductColumns[ci];
                // Each cell copies its column's mode and packing when it is built. A null
                // PackQuantity becomes 1, so one case equals one unit.
                var cell = new BranchOrderCell
                {
                    BranchId = b.Id,
                    ProductId = col.ProductId,
                    ColumnIndex = ci,
                    RowIndex = branchIndex,
                    IsCaseMode = col.IsCaseMode,
                    PackQuantity = col.PackQuantity ?? 1,
                    CasesPerPallet = col.CasesPerPallet,
                    OrderQty = qtyByKey.GetValueOrDefault((b.Id, col.ProductId)),
                    PaletQty = palByKey.GetValueOrDefault((b.Id, col.ProductId))
                };
                // Every cell reports quantity changes here so that totals and the save command's
                // state stay current.
                cell.QtyChanged = OnCellQtyChanged;
                row.Cells.Add(cell);
            }
            newRows.Add(row);
            branchIndex++;
        }

        // Completed rows and active columns are stored as indexes into the old layout, so they are
        // reset. This returns the history window to every column being active.
        _completedRowOrder.Clear();
        _activeColumns.Clear();
        BranchRows = new ObservableCollection<BranchOrderRow>(newRows);
        // One summary per column, numbered by position, to match the cells built above.
        ColumnSummaries = new ObservableCollection<BranchOrderColumnSummary>(
            ProductColumns.Select((c, i) => new BranchOrderColumnSummary { ColumnIndex = i }));
        RecomputeTotals();
        OnPropertyChanged(nameof(HasMatrix));
        OnPropertyChanged(nameof(MatrisBosDurumMetni));
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Called by any cell on a quantity change; it recomputes all totals rather than only the
    /// affected row and column.
    /// </summary>
    private void OnCellQtyChanged() { RecomputeTotals(); SaveCommand.NotifyCanExecuteChanged(); }

    // ───────────────────────── hızlı giriş: tarihçe penceresi + Enter ───────────────────────── (§12.8)

    /// <summary>Tarihçe penceresi kuralı: 3 satır tamamlanana dek tüm kolonlar aktif.</summary>
    private bool IsColumnActive(int colIndex) => _completedRowOrder.Count < 3 || _activeColumns.Contains(colIndex);

    /// <summary>
    /// Returns true when no active column exists to the right of colIndex, and also for an
    /// out-of-range row. Before three rows are completed every column is active, so only the last
    /// column returns true.
    /// </summary>
    public bool IsLastActiveInRow(int rowIndex, int colIndex)
    {
        if (rowIndex < 0 || rowIndex >= BranchRows.Count) return true;
        var cells = BranchRows[rowIndex].Cells;
        for (int c = colIndex + 1; c < cells.Count; c++)
            if (IsColumnActive(c)) return false;
        return true;
    }

    /// <summary>
    /// Searches right in the same row, then the first active column of each later row, and returns
    /// null past the last row. Example with active columns {0, 2} out of three: (1, 0) gives (1,
    /// 2), and (1, 2) gives (2, 0).
    /// </summary>
    public (int Row, int Col)? NextEditableCell(int rowIndex, int colIndex)
    {
        if (BranchRows.Count == 0 || ProductColumns.Count == 0) return null;
        if (rowIndex >= 0 && rowIndex < BranchRows.Count)
        {
            var cells = BranchRows[rowIndex].Cells;
            for (int c = colIndex + 1; c < cells.Count; c++)
                if (IsColumnActive(c)) return (rowIndex, c);
        }
        for (int r = rowIndex + 1; r < BranchRows.Count; r++)
        {
            // A result of -1 means the row has no active column, so the search moves on to the
            // next row.
            int c = FirstActiveCol(r);
            if (c >= 0) return (r, c);
        }
        return null;
    }

    /// <summary>
    /// Shares IsColumnActive with the other navigation helpers, so every row has the same active
    /// columns.
    /// </summary>
    private int FirstActiveCol(int rowIndex)
    {
        var cells = BranchRows[rowIndex].Cells;
        for (int c = 0; c < cells.Count; c++)
            if (IsColumnActive(c)) return c;
        return -1;
    }

    /// <summary>
    /// The first row has no row above it and is ignored; only the one cell at colIndex gets its
    /// case and pallet values copied.
    /// </summary>
    public void CopyFromPreviousRow(int rowIndex, int colIndex)
    {
        if (rowIndex <= 0 || rowIndex >= BranchRows.Count) return;
        var prevCells = BranchRows[rowIndex - 1].Cells;
        var curCells = BranchRows[rowIndex].Cells;
        if (colIndex < 0 || colIndex >= prevCells.Count || colIndex >= curCells.Count) return;
        curCells[colIndex].OrderQty = prevCells[colIndex].OrderQty;
        curCells[colIndex].PaletQty = prevCells[colIndex].PaletQty;
    }

    /// <summary>
    /// Rows with no quantity are ignored, so skipping a branch with Enter does not shift the
    /// window.
    /// </summary>
    public void RowCompleted(int rowIndex)
    {
        if (rowIndex < 0 || rowIndex >= BranchRows.Count) return;
        if (!BranchRows[rowIndex].Cells.Any(c => c.HasQty)) return; // boş satır tarihçe penceresini bozmasın
        // Remove followed by Add moves a re-completed row to the end without duplicating it. For
        // example, [0, 1, 2] with row 0 completed again becomes [1, 2, 0].
        _completedRowOrder.Remove(rowIndex);
        _completedRowOrder.Add(rowIndex);
        RecomputeActiveColumns();
    }

    /// <summary>
    /// Active columns are the union of columns holding a quantity in the last three completed rows.
    /// For example, if those rows used columns {0, 1}, {1} and {3}, the active set is {0, 1, 3}.
    /// </summary>
    private void RecomputeActiveColumns()
    {
        _activeColumns.Clear();
        if (_completedRowOrder.Count >= 3)
        {
            foreach (int r in _completedRowOrder.Skip(_completedRowOrder.Count - 3))
            {
                // Skips stored indexes that are past the current row count.
                if (r >= BranchRows.Count) continue;
                foreach (var cell in BranchRows[r].Cells)
                    if (cell.HasQty) _activeColumns.Add(cell.ColumnIndex);
            }
        }
        // Pushes the result into every cell so the view can dim inactive columns.
        foreach (var row in BranchRows)
            foreach (var cell in row.Cells)
                cell.IsActiveColumn = IsColumnActive(cell.ColumnIndex);
    }

    /// <summary>
    /// Both totals are in cases: each row total sums its cells' TotalCases, and each column total
    /// sums the cell at that position across rows. The ci bound guards against rows with fewer
    /// cells.
    /// </summary>
    private void RecomputeTotals()
    {
        foreach (var row in BranchRows)
            row.RowTotal = row.Cells.Sum(c => c.TotalCases);
        for (int ci = 0; ci < ColumnSummaries.Count; ci++)
            ColumnSummaries[ci].Total = BranchRows.Sum(r => ci < r.Cells.Count ? r.Cells[ci].TotalCases : 0m);
    }

    // ───────────────────────── geçen yıl referansı ─────────────────────────

    private async Task LoadReferenceAsync()
    {
        // There is nothing to query without a customer, product columns and branch rows, so
        // existing tips are left as they are.
        if (SelectedCustomer == null || ProductColumns.Count == 0 || BranchRows.Count == 0) return;
        try
        {
            var branchIds = BranchRows.Select(r => r.BranchId).ToList();
            var productIds = ProductColumns.Select(c => c.ProductId).ToList();
            // The exclusive end is AnalysisEnd plus one day, so the whole last day counts.
            // ToDictionary throws on a repeated (branch, product) pair, which the catch below
            // reports.
            var rowsRef = (await _branchService.LoadReferenceAsync(
                SelectedCustomer.Id, branchIds, productIds, AnalysisStart.Date, AnalysisEnd.Date.AddDays(1)))
                .ToDictionary(r => (r.BranchId, r.ProductId));

            foreach (var row in BranchRows)
            {
                foreach (var cell in row.Cells)
                {
                    // Relies on ColumnIndex matching the column's position, which ReindexColumns
                    // guarantees.
                    var col = ProductColumns[cell.ColumnIndex];
                    if (rowsRef.TryGetValue((cell.BranchId, cell.ProductId), out var r))
                    {
                        // A cell counts as having history when any of the three past figures is
                        // above zero.
                        cell.HasHistory = r.HistOrderQty > 0 || r.HistSales > 0 || r.HistReturns > 0;
                        cell.TipOrder = FmtTip("Sipariş", r.HistOrderQty, col);
                        cell.TipSales = FmtTip("Satış", r.HistSales, col);
                        cell.TipReturns = FmtTip("İade", r.HistReturns, col);
                    }
                    else
                    {
                        // Cells with no reference row are reset, so tips from a previous range or
                        // customer do not linger.
                        cell.HasHistory = false;
                        cell.TipOrder = cell.TipSales = cell.TipReturns = "";
                    }
                }
            }
        }
        catch (Exception ex) { SetError("Analiz yüklenemedi: " + ex.Message); }
    }

    /// <summary>
    /// Unit mode shows base units only. Case mode divides by PackQuantity and rounds to one
    /// decimal; for example, 125 units with 12 per case gives 10.4166, shown as "Satış: 10.4 koli
    /// (125 ad.)". The format uses the current culture's decimal separator.
    /// </summary>
    private static string FmtTip(string label, decimal baseQty, BranchOrderProductColumn col)
    {
        if (!col.IsCaseMode) return $"{label}: {baseQty:0.#} ad.";
        return $"{label}: {Math.Round(baseQty / col.PackQuantity!.Value, 1):0.#} koli ({baseQty:0.#} ad.)";
    }

    // ───────────────────────── analysis window ─────────────────────────

    partial void OnSelectedCustomerChanged(BusinessPartner? value) => _ = OnCustomerSelectedAsync(value);

    /// <summary>
    /// Moves the analysis window along with OrderDate unless the user has edited it.
    /// </summary>
    partial void OnOrderDateChanged(DateTime value)
    {
        if (_analysisOverridden) return;
        SetDefaultAnalysisRange();
        _ = LoadReferenceAsync();
    }

    /// <summary>
    /// A user edit to either end marks the range as overridden and reloads the tips; the default
    /// assignments skip this because of _settingAnalysis.
    /// </summary>
    partial void OnAnalysisStartChanged(DateTime value) { if (!_settingAnalysis) { _analysisOverridden = true; _ = LoadReferenceAsync(); } }
    partial void OnAnalysisEndChanged(DateTime value) { if (!_settingAnalysis) { _analysisOverridden = true; _ = LoadReferenceAsync(); } }

    /// <summary>
    /// Sets the window from one year before OrderDate minus seven days to that date plus seven
    /// days, which is 15 days counting both ends.
    /// </summary>
    private void SetDefaultAnalysisRange()
    {
        _settingAnalysis = true;
        AnalysisStart = OrderDate.AddYears(-1).AddDays(-7);
        AnalysisEnd = OrderDate.AddYears(-1).AddDays(7);
        _settingAnalysis = false;
    }

    // ───────────────────────── save ─────────────────────────

    private bool CanSave() => !IsCommitting && SelectedCustomer != null &&
        BranchRows.Any(r => r.HasShippingAddress && r.Cells.Any(c => c.HasQty));

    /// <summary>
    /// CanSave enables the command only when no commit is running, a customer is selected and at
    /// least one row has both a shipping address and a quantity.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // Checked again here because the command can be run before its CanExecute state is
        // refreshed.
        if (SelectedCustomer == null) return;

        // Tanımlı ürün ön-kontrolü: müşteriye tanımlı olmayan ürün varsa kayıt yapılmaz.
        var pickedProductIds = ProductColumns.Select(c => c.ProductId).Distinct().ToList();
        // Any product not assigned to the customer, or a failed check, stops the save before the
        // confirmation dialog appears.
        if (pickedProductIds.Count > 0)
        {
            try
            {
                var missing = await _bulkService.GetMissingProductAssignmentsAsync(SelectedCustomer.Id, pickedProductIds);
                if (missing.Count > 0)
                {
                    SetError("Bu müşteri şu ürünleri sipariş edemez (müşteriye tanımlı değil): " +
                             string.Join(", ", missing.Select(a => $"{a.ProductCode} · {a.ProductName}")) +
                             " — ürün kolonunu kaldırın veya Müşteri > Tanımlı Ürünler ekranından atama yapın.");
                    return;
                }
            }
            catch (Exception ex)
            {
                SetError("Tanımlı ürün kontrolü yapılamadı: " + ex.Message);
                return;
            }
        }

        // These two counts only build the confirmation text. The options below include every row,
        // with Lines limited to cells that have a quantity.
        var lines = BranchRows.Where(r => r.HasShippingAddress && r.Cells.Any(c => c.HasQty)).ToList();
        int skippedNoAddress = BranchRows.Count(r => !r.HasShippingAddress && r.Cells.Any(c => c.HasQty));

        string warn = skippedNoAddress > 0
            ? $"\n\n⚠ {skippedNoAddress} şube sevk adresi olmadığı için atlanacak."
            : "";
        var confirm = _dialogService.ShowConfirmation(
            $"{lines.Count} şube için ONAYLI satış siparişi oluşturulacak.\nSipariş tarihi: {OrderDate:dd.MM.yyyy}{warn}\n\nDevam edilsin mi?",
            "Şube Toplu Sipariş");
        if (!confirm) return;

        try
        {
            // Setting IsCommitting and refreshing the command disables saving and column moves
            // until the finally block runs.
            IsCommitting = true;
            ClearError();
            SaveCommand.NotifyCanExecuteChanged();

            // ClientOperationKeyPrefix combines the user id with a new Guid, so each save attempt
            // gets a different key prefix.
            var options = new BranchBulkOrderCommitOptions
            {
                CustomerId = SelectedCustomer.Id,
                OrderDate = OrderDate,
                RequestedDeliveryDate = RequestedDeliveryDate,
                WarehouseId = SelectedWarehouse?.Id,
                CreatedBy = _authService.CurrentUser?.Id,
                CustomerReference = CustomerReference,
                // nonce: her kayıt denemesi yeni bir işlem anahtarı alır
                ClientOperationKeyPrefix = $"{_authService.CurrentUser?.Id}:{Guid.NewGuid():N}",
                Branches = BranchRows.Select(r => new BranchBulkOrderBranchInput
                {
                    BranchId = r.BranchId,
                    BranchName = r.BranchName,
                    ShippingAddressId = r.ShippingAddressId,
                    Lines = r.Cells.Where(c => c.HasQty).Select(c =>
                    {
                        // Finds the cell's product through ColumnIndex.
                        var col = ProductColumns[c.ColumnIndex];
                        // OrderedQuantity is always in base units. In case mode the case count and
                        // units per case are also sent; in unit mode they are null.
                        return new BranchBulkOrderLineInput
                        {
                            ProductId = col.ProductId,
                            UnitId = col.BaseUnitId,
                            // stok kesintisi her zaman baz birimde (Adet) kalır
                            OrderedQuantity = c.TotalUnits,
                            // koli modunda koli adedi ve koli içi adet de gönderilir
                            CaseQuantity = col.IsCaseMode ? c.TotalCases : null,
                            UnitsPerCase = col.IsCaseMode ? col.PackQuantity : null,
                            TaxRate = col.TaxRate
                        };
                    }).ToList()
                }).ToList()
            };

            // Progress<T> captures the current synchronization context when it is created, so the
            // callback updates bound properties on that context.
            var progress = new Progress<BranchBulkOrderCommitProgress>(p =>
            {
                CommitProgress = p.Processed;
                CommitTotal = p.Total;
                CommitCurrent = p.Current;
            });

            var result = await _branchService.CommitAsync(options, progress);

            // A blocked result shows the reason and leaves the row statuses unchanged.
            if (result.IsBlocked)
            {
                SetError(result.BlockedReason!);
                return;
            }

            // şube bazlı sonucu satırlara işle
            var byBranch = result.BranchResults.ToDictionary(r => r.BranchId);
            // Rows missing from BranchResults keep their previous status.
            foreach (var row in BranchRows)
            {
                // A row with no order id shows the service message, or "atlandı" when there is
                // none. A confirmed order shows a tick and its number; an unconfirmed one is
                // marked "(taslak)".
                if (byBranch.TryGetValue(row.BranchId, out var r))
                    row.RowStatus = r.OrderId == null ? (r.Message ?? "atlandı")
                        : (r.IsConfirmed ? "✓ " + r.OrderNumber : "⚠ " + r.OrderNumber + " (taslak)");
            }

            // Builds one summary from the result's counts and realized total, formatted with two
            // decimals.
            var msg = $"{result.SuccessCount} sipariş oluşturuldu ve onaylandı."
                      + (result.UnconfirmedCount > 0 ? $" {result.UnconfirmedCount} taslak kaldı." : "")
                      + (result.FailedCount > 0 ? $" {result.FailedCount} başarısız/atlandı." : "")
                      + $" Toplam: {result.RealizedTotal:N2} ₺";
            SetSuccess(msg);
        }
        catch (Exception ex)
        {
            SetError("Kaydetme hatası: " + ex.Message);
        }
        finally
        {
            // Runs on success, on a block and on an error alike, so saving and moving columns
            // become possible again.
            IsCommitting = false;
            SaveCommand.NotifyCanExecuteChanged();
        }
    }

    // ───────────────────────── misc ─────────────────────────

    private record BranchCacheItem(int Id, string CompanyName, string PartnerCode, int? ShippingAddressId);

    /// <summary>
    /// Navigates through the main view model's command; the grid's contents are not saved or
    /// cleared here.
    /// </summary>
    [RelayCommand]
    private void GoBack() => _mainViewModel.NavigateToSalesOrdersCommand.Execute(null);
}
