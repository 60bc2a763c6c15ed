/*
 * Runs the warehouse screen for preparing dispatch lists. It loads active lists in Confirmed,
 * Preparing or PrepareComplete status, and selecting one loads that list's active items as prep
 * lines. A line gets its lot in one of three ways: automatically through the FEFO service, which
 * can split the line across several lots; by picking from available lots in a modal; or by
 * creating a new inventory lot on the spot. Each change is written with its own short-lived
 * DbContext and then the lines are reloaded from the database, so PrepLines is replaced, not
 * patched. A list moves from Confirmed to Preparing on start or on the first bulk save, and to
 * PrepareComplete only once every line is Prepared.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

public partial class DispatchPreparationViewModel : PageViewModel
{
    /// <summary>
    /// No context is held between calls. Queries use AsNoTracking, so each save looks its rows up
    /// again by Id in a fresh context.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Supplies both the automatic FEFO choice (SelectLotsAsync) and the lot list shown in the
    /// selection modal (GetAvailableLotsAsync).
    /// </summary>
    private readonly IFefoLotSelectionService _fefoLotService;

    [ObservableProperty] private ObservableCollection<DispatchListSummary> _dispatchLists = new();
    [ObservableProperty] private DispatchListSummary? _selectedDispatch;
    /// <summary>
    /// Replaced by a new collection on every LoadPrepLinesAsync, so a PrepLineItem held from before
    /// a reload is no longer one of its members.
    /// </summary>
    [ObservableProperty] private ObservableCollection<PrepLineItem> _prepLines = new();
    [ObservableProperty] private PrepLineItem? _selectedPrepLine;
    /// <summary>
    /// The three counters are recomputed at the end of LoadPrepLinesAsync. Lines in any status
    /// other than Prepared or Pending count toward TotalLines but toward neither of the other two.
    /// </summary>
    [ObservableProperty] private int _totalLines;
    [ObservableProperty] private int _preparedLines;
    [ObservableProperty] private int _pendingLines;
    /// <summary>
    /// The selection modal and the create-lot modal are switched against each other: opening
    /// creation closes selection, and cancelling creation reopens selection.
    /// </summary>
    [ObservableProperty] private bool _isLotModalOpen;
    [ObservableProperty] private ObservableCollection<LotAllocationDto> _availableLots = new();
    [ObservableProperty] private LotAllocationDto? _selectedLot;
    /// <summary>
    /// Set to the line's ordered quantity when the modal opens. ConfirmLotSelectionAsync requires
    /// it to be above zero and no more than the chosen lot's ActualAvailable.
    /// </summary>
    [ObservableProperty] private decimal _lotQuantityToAllocate;
    [ObservableProperty] private string _filterStatusText = "";

    // === Yeni Lot Oluşturma State ===
    [ObservableProperty] private bool _isCreateLotModalOpen;
    /// <summary>
    /// Filled with the next free sequence number by OpenCreateLotModalAsync. The user may edit it
    /// before creating the lot.
    /// </summary>
    [ObservableProperty] private string _newLotNumber = "";
    [ObservableProperty] private DateTime? _newLotManufacturingDate = DateTime.Today;
    /// <summary>
    /// Defaults to six months ahead. CreateAndSelectLotAsync rejects any expiry on or before today.
    /// </summary>
    [ObservableProperty] private DateTime _newLotExpiryDate = DateTime.Today.AddMonths(6);
    [ObservableProperty] private decimal _newLotQuantity;
    [ObservableProperty] private string? _newLotNotes;

    public override string RequiredPermissionCode => "SALES.DISPATCH.PREPARE";

    /// <summary>
    /// Computed, not stored, so LoadPrepLinesAsync raises its change notice by hand after updating
    /// the counters. Example: 3 prepared of 8 gives 37.5; with no lines it returns 0 instead of
    /// dividing by zero.
    /// </summary>
    public double PreparationPercent => TotalLines > 0 ? (double)PreparedLines / TotalLines * 100 : 0;

    public DispatchPreparationViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IFefoLotSelectionService fefoLotService)
        : base("Depo Hazırlık", "Çıkış listesi hazırlama ve lot seçimi", "PackageVariant")
    {
        _contextFactory = contextFactory;
        _fefoLotService = fefoLotService;
    }

    /// <summary>
    /// Summary counts are taken in memory from the included Items. Only when nothing is selected is
    /// the first list chosen, which starts loading its lines through OnSelectedDispatchChanged.
    /// </summary>
    [RelayCommand]
    public async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Newest dispatch date first, with Id breaking ties between lists on the same date.
            var dispatches = await context.DispatchLists
                .AsNoTracking()
                .Include(d => d.Warehouse)
                .Include(d => d.Items)
                .Where(d => d.IsActive && !d.IsDeleted
                         && (d.Status == DispatchListStatus.Confirmed
                          || d.Status == DispatchListStatus.Preparing
                          || d.Status == DispatchListStatus.PrepareComplete))
                .OrderByDescending(d => d.DispatchDate)
                .ThenByDescending(d => d.Id)
                .ToListAsync();

            // TotalItems and PreparedItems count only active items. CustomerCount counts distinct
            // customers among them, so items for customers 5, 5 and 9 give 2.
            DispatchLists = new ObservableCollection<DispatchListSummary>(
                dispatches.Select(d => new DispatchListSummary
                {
                    Id = d.Id,
                    DispatchNumber = d.DispatchNumber,
                    DispatchDate = d.DispatchDate,
                    WarehouseName = d.Warehouse?.WarehouseName ?? "",
                    VehiclePlate = d.VehiclePlate,
                    DriverName = d.DriverName,
                    Status = d.Status,
                    StatusText = d.Status switch
                    {
                        DispatchListStatus.Confirmed => "Onaylandı",
                        DispatchListStatus.Preparing => "Hazırlanıyor",
                        DispatchListStatus.PrepareComplete => "Hazır",
                        _ => d.Status.ToString()
                    },
                    TotalItems = d.Items.Count(i => i.IsActive),
                    PreparedItems = d.Items.Count(i => i.IsActive && i.ItemStatus == DispatchItemStatus.Prepared),
                    CustomerCount = d.Items.Where(i => i.IsActive).Select(i => i.CustomerId).Distinct().Count()
                }));

            if (SelectedDispatch == null && DispatchLists.Count > 0)
                SelectedDispatch = DispatchLists.First();
        }
        catch (Exception ex)
        {
            // The error is shown through SetError instead of being rethrown, and the finally block
            // always clears IsLoading.
            SetError($"Yükleme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    partial void OnSelectedDispatchChanged(DispatchListSummary? value)
    {
        // The returned task is discarded, so LoadPrepLinesAsync must catch its own exceptions.
        // Switching quickly between lists can start loads that overlap; a load whose list is no
        // longer selected does not set PrepLines.
        if (value != null)
            _ = LoadPrepLinesAsync(value.Id);
    }

    /// <summary>
    /// Does not touch IsLoading and reports its own errors. Every save path calls it afterwards, so
    /// what the grid shows is always the state read back from the database. Lines are ordered by
    /// route order, then customer name, then product name.
    /// </summary>
    private async Task LoadPrepLinesAsync(int dispatchListId)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();

            var items = await context.DispatchListItems
                .AsNoTracking()
                .Include(i => i.Customer)
                .Include(i => i.Product)
                .Include(i => i.Unit)
                .Include(i => i.SalesOrder).ThenInclude(so => so!.CustomerBranch)
                .Include(i => i.InventoryLot)
                .Include(i => i.WarehouseLocation)
                .Where(i => i.DispatchListId == dispatchListId && i.IsActive)
                .OrderBy(i => i.CustomerRouteOrder)
                .ThenBy(i => i.Customer.CompanyName)
                .ThenBy(i => i.Product.ProductName)
                .ToListAsync();

            if (SelectedDispatch?.Id != dispatchListId) return;

            // Missing navigation rows become empty strings. BranchName comes from the sales
            // order's customer branch, not from the item's customer.
            PrepLines = new ObservableCollection<PrepLineItem>(
                items.Select(i => new PrepLineItem
                {
                    Id = i.Id,
                    DispatchListId = i.DispatchListId,
                    SalesOrderId = i.SalesOrderId,
                    CustomerId = i.CustomerId,
                    CustomerName = i.Customer?.CompanyName ?? "",
                    BranchName = i.SalesOrder?.CustomerBranch?.CompanyName ?? "",
                    ProductId = i.ProductId,
                    ProductCode = i.Product?.ProductCode ?? "",
                    ProductName = i.Product?.ProductName ?? "",
                    UnitId = i.UnitId,
                    UnitCode = i.Unit?.UnitCode ?? "",
                    OrderNumber = i.SalesOrder?.OrderNumber ?? "",
                    OrderedQuantity = i.OrderedQuantity,
                    PreparedQuantity = i.PreparedQuantity,
                    LotId = i.InventoryLotId,
                    LotNumber = i.LotNumber,
                    ExpiryDate = i.ExpiryDate,
                    LocationId = i.WarehouseLocationId,
                    LocationCode = i.WarehouseLocation?.LocationCode,
                    ItemStatus = i.ItemStatus,
                    RouteOrder = i.CustomerRouteOrder
                }));

            // Depo ID'yi set et (çıkış listesinden depo bilgisi al)
            var dispatch = await context.DispatchLists
                .AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == dispatchListId);
            // Checked again because the selection can change during the second query as well.
            if (SelectedDispatch?.Id != dispatchListId) return;
            if (dispatch != null)
            {
                // Every line takes the list's warehouse. The FEFO service and the lot modal search
                // only that warehouse. If the list row is gone, WarehouseId keeps its default.
                foreach (var line in PrepLines)
                    line.WarehouseId = dispatch.WarehouseId;
            }

            TotalLines = PrepLines.Count;
            PreparedLines = PrepLines.Count(l => l.ItemStatus == DispatchItemStatus.Prepared);
            // Uses the same status checks as the counts in the list summaries.
            PendingLines = PrepLines.Count(l => l.ItemStatus == DispatchItemStatus.Pending);
            OnPropertyChanged(nameof(PreparationPercent));
        }
        catch (Exception ex)
        {
            SetError($"Kalem yükleme hatası: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task AutoAssignLotsAsync()
    {
        // Needs a selected list because the lines are reloaded for it at the end.
        if (SelectedDispatch == null) return;

        try
        {
            IsLoading = true;
            ClearError();
            int assigned = 0, failed = 0;

            // Zaten lot atanmış kalemleri atla
            var pendingLines = PrepLines.Where(l => l.ItemStatus == DispatchItemStatus.Pending && string.IsNullOrEmpty(l.LotNumber)).ToList();

            // Only pending lines that have no lot number yet. They are processed one at a time,
            // each asking for its full ordered quantity while excluding its own sales order.
            foreach (var line in pendingLines)
            {
                var result = await _fefoLotService.SelectLotsAsync(
                    line.ProductId, line.WarehouseId, line.OrderedQuantity,
                    excludeSalesOrderId: line.SalesOrderId);

                // An unsuccessful result or an empty lot list counts as failed and leaves the line
                // unchanged, to be assigned by hand.
                if (result.IsSuccess && result.Data?.Count > 0)
                {
                    var firstLot = result.Data.First();
                    line.LotNumber = firstLot.LotNumber;
                    line.ExpiryDate = firstLot.ExpiryDate;
                    line.LocationCode = firstLot.WarehouseLocationCode;
                    // When the first FEFO lot cannot cover the order, the line is split: the first
                    // lot keeps this line and each further lot gets its own part of the same order
                    // line. Example: ordered 120, lots 100 + 50 give parts of 100 and 20.
                    line.PreparedQuantity = result.Data.Count > 1 ? firstLot.QuantityToAllocate : Math.Min(firstLot.ActualAvailable, line.OrderedQuantity);
                    line.LotId = firstLot.InventoryLotId;
                    line.LocationId = firstLot.WarehouseLocationId;
                    // The extra parts are written to the database at once and the line's
                    // OrderedQuantity is reduced. This line's own lot fields are only written by
                    // the SavePrepLinesAsync call after the loop.
                    if (result.Data.Count > 1) await SplitLineByLotsAsync(line, result.Data.Skip(1));
                    assigned++;
                }
                else
                {
                    failed++;
                }
            }

            // DB'ye kaydet
            await SavePrepLinesAsync();

            // Reports how many lines got a lot and how many found no stock.
            FilterStatusText = failed > 0
                ? $"{assigned} kalem lot atandı, {failed} kalem için stok yok — manuel atama gerekli"
                : $"{assigned} kalem için lot otomatik atandı";

            // Reloading is what makes the new split parts appear in the grid.
            await LoadPrepLinesAsync(SelectedDispatch.Id);
        }
        catch (Exception ex)
        {
            SetError($"Otomatik lot atama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task OpenLotSelectionAsync()
    {
        if (SelectedPrepLine == null) return;

        try
        {
            // Lists every available lot of the product in the dispatch's warehouse, not only the
            // FEFO choice.
            var result = await _fefoLotService.GetAvailableLotsAsync(
                SelectedPrepLine.ProductId, SelectedPrepLine.WarehouseId);

            if (result.IsSuccess && result.Data != null)
            {
                AvailableLots = new ObservableCollection<LotAllocationDto>(result.Data);
                // The first lot returned is preselected and the full ordered quantity proposed, so
                // confirming at once takes the service's first lot.
                LotQuantityToAllocate = SelectedPrepLine.OrderedQuantity;
                SelectedLot = AvailableLots.FirstOrDefault();
                IsLotModalOpen = true;
            }
            else
            {
                SetError("Lot bulunamadı: " + result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            SetError($"Lot sorgulama hatası: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task ConfirmLotSelectionAsync()
    {
        // The quantity is checked before anything changes. Example: with 40 available, asking for
        // 50 sets an error and leaves the line as it was.
        if (SelectedPrepLine == null || SelectedLot == null) return;

        if (LotQuantityToAllocate <= 0)
        {
            SetError("Miktar 0'dan büyük olmalı!");
            return;
        }

        if (LotQuantityToAllocate > SelectedLot.ActualAvailable)
        {
            SetError($"Seçilen lot'ta yeterli stok yok! Mevcut: {SelectedLot.ActualAvailable:#,0.##}");
            return;
        }

        // Kalem bilgisini güncelle
        SelectedPrepLine.LotId = SelectedLot.InventoryLotId;
        SelectedPrepLine.LotNumber = SelectedLot.LotNumber;
        SelectedPrepLine.ExpiryDate = SelectedLot.ExpiryDate;
        SelectedPrepLine.LocationCode = SelectedLot.WarehouseLocationCode;
        SelectedPrepLine.LocationId = SelectedLot.WarehouseLocationId;
        // A quantity below the ordered amount is stored as entered, and such a line cannot be
        // marked prepared later.
        SelectedPrepLine.PreparedQuantity = LotQuantityToAllocate;

        IsLotModalOpen = false;
        // The modal closes before the save. A save error is only shown through SetError, and the
        // reload still runs.
        await SaveSingleLineAsync(SelectedPrepLine);
        await LoadPrepLinesAsync(SelectedPrepLine.DispatchListId);
    }

    [RelayCommand]
    private void CloseLotModal()
    {
        IsLotModalOpen = false;
    }

    // === Yeni Lot Oluşturma ===
    [RelayCommand]
    private async Task OpenCreateLotModalAsync()
    {
        // Builds a proposed lot number: today's prefix plus a three-digit sequence one past the
        // highest number already using that prefix.
        if (SelectedPrepLine == null) return;

        // Otomatik lot numarası oluştur: LOT-YYYYMMDD-XXX
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var prefix = $"LOT-{DateTime.Today:yyyyMMdd}-";
            // Sorting as text works because the sequence is zero-padded. If the highest is
            // LOT-yyyyMMdd-007 for today, the proposal ends in 008.
            var lastLotNumber = await context.InventoryLots
                .Where(l => l.LotNumber.StartsWith(prefix))
                .OrderByDescending(l => l.LotNumber)
                .Select(l => l.LotNumber)
                .FirstOrDefaultAsync();

            int nextSeq = 1;
            if (lastLotNumber != null)
            {
                var parts = lastLotNumber.Split('-');
                // The prefix holds two dashes, so the third part is the sequence. If it does not
                // parse, the sequence stays 1.
                if (parts.Length >= 3 && int.TryParse(parts[2], out int seq))
                    nextSeq = seq + 1;
            }

            NewLotNumber = $"{prefix}{nextSeq:000}";
        }
        catch
        {
            // Any query failure falls back to sequence 001 rather than blocking the modal.
            NewLotNumber = $"LOT-{DateTime.Today:yyyyMMdd}-001";
        }

        NewLotManufacturingDate = DateTime.Today;
        NewLotExpiryDate = DateTime.Today.AddMonths(6);
        // Defaults the new lot's quantity to the line's full ordered quantity.
        NewLotQuantity = SelectedPrepLine.OrderedQuantity;
        NewLotNotes = null;
        IsLotModalOpen = false;
        IsCreateLotModalOpen = true;
    }

    [RelayCommand]
    private async Task CreateAndSelectLotAsync()
    {
        // Checks run in order: lot number, expiry, then quantity. The first failure sets its
        // message and returns before the database is touched.
        if (SelectedPrepLine == null) return;

        if (string.IsNullOrWhiteSpace(NewLotNumber))
        {
            SetError("Lot numarası boş olamaz!");
            return;
        }

        if (NewLotExpiryDate <= DateTime.Today)
        {
            SetError("Son kullanma tarihi bugünden sonra olmalı!");
            return;
        }

        if (NewLotQuantity <= 0)
        {
            SetError("Miktar 0'dan büyük olmalı!");
            return;
        }

        try
        {
            IsLoading = true;
            ClearError();

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Lot numarası benzersizlik kontrolü
            var existingLot = await context.InventoryLots
                .FirstOrDefaultAsync(l => l.LotNumber == NewLotNumber && l.ProductId == SelectedPrepLine.ProductId);
            // Uniqueness is checked per product only, so the same lot number may exist for a
            // different product.
            if (existingLot != null)
            {
                SetError($"'{NewLotNumber}' lot numarası bu ürün için zaten mevcut!");
                return;
            }

            // Depo ID'yi dispatch'ten al
            var dispatch = await context.DispatchLists
                .AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == SelectedPrepLine.DispatchListId);
            // Prefers the warehouse stored on the dispatch list and falls back to the line's
            // WarehouseId if the list is not found. The product cost is StandardCost, or ListPrice
            // when that is null.
            var warehouseId = dispatch?.WarehouseId ?? SelectedPrepLine.WarehouseId;

            // Ürünün maliyetini al (UnitCost için)
            var productCost = await context.Set<CYRIVIA.Domain.Entities.MDM.Product>()
                .Where(p => p.Id == SelectedPrepLine.ProductId)
                .Select(p => p.StandardCost ?? p.ListPrice)
                .FirstOrDefaultAsync();

            // The new lot is entirely available and already quality-approved, with no reserved or
            // quarantined stock. It is recorded as a manual entry that points back to the dispatch
            // list.
            var newLot = new InventoryLot
            {
                WarehouseId = warehouseId,
                ProductId = SelectedPrepLine.ProductId,
                UnitId = SelectedPrepLine.UnitId,
                LotNumber = NewLotNumber.Trim(),
                ManufacturingDate = NewLotManufacturingDate,
                ExpiryDate = NewLotExpiryDate,
                Quantity = NewLotQuantity,
                AvailableQuantity = NewLotQuantity,
                ReservedQuantity = 0,
                QuarantineQuantity = 0,
                QualityStatus = QualityStatus.Approved,
                UnitCost = productCost,
                SourceType = "ManualEntry",
                SourceReferenceId = SelectedPrepLine.DispatchListId,
                ReceivedDate = DateTime.UtcNow,
                CreatedDate = DateTime.UtcNow,
                IsActive = true
            };

            context.InventoryLots.Add(newLot);
            // Saving assigns newLot.Id, which the line needs in the next step.
            await context.SaveChangesAsync();

            // Oluşturulan lot'u kalem üzerinde seçili yap
            SelectedPrepLine.LotId = newLot.Id;
            // Location fields are not set here, so the line keeps whatever location it had before.
            SelectedPrepLine.LotNumber = newLot.LotNumber;
            SelectedPrepLine.ExpiryDate = newLot.ExpiryDate;
            // Capped at the order. A lot of 200 against an ordered 120 prepares 120.
            SelectedPrepLine.PreparedQuantity = Math.Min(NewLotQuantity, SelectedPrepLine.OrderedQuantity);

            IsCreateLotModalOpen = false;
            await SaveSingleLineAsync(SelectedPrepLine);
            await LoadPrepLinesAsync(SelectedPrepLine.DispatchListId);

            // Set after the reload, so the success text shows even though the lines were just
            // replaced.
            FilterStatusText = $"Yeni lot '{newLot.LotNumber}' oluşturuldu ve atandı";
        }
        catch (Exception ex)
        {
            SetError($"Lot oluşturma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseCreateLotModal()
    {
        IsCreateLotModalOpen = false;
        IsLotModalOpen = true; // Lot seçim modalına geri dön
    }

    [RelayCommand]
    private async Task MarkLinePreparedAsync(PrepLineItem? line)
    {
        // The command may pass a row, for example from a button inside the grid. Otherwise the
        // selected line is used.
        if (line == null) line = SelectedPrepLine;
        if (line == null) return;

        // A line without a lot number is refused even if its quantity is complete.
        if (string.IsNullOrEmpty(line.LotNumber))
        {
            SetError("Önce lot seçimi yapılmalı!");
            return;
        }

        // A prepared quantity of zero is taken to mean "not entered" and becomes the ordered
        // quantity; a line with less than its ordered quantity is not prepared.
        if (line.PreparedQuantity > 0 && line.PreparedQuantity < line.OrderedQuantity)
        {
            SetError($"Hazırlanan miktar ({line.PreparedQuantity:#,0.##}) sipariş miktarından ({line.OrderedQuantity:#,0.##}) az — eksik kalem hazır işaretlenemez.");
            return;
        }
        line.ItemStatus = DispatchItemStatus.Prepared;
        // Example: prepared 0 with ordered 50 is stored as 50. Prepared 60 with ordered 50 stays
        // 60.
        line.PreparedQuantity = line.PreparedQuantity > 0 ? line.PreparedQuantity : line.OrderedQuantity;
        await SaveSingleLineAsync(line);
        await LoadPrepLinesAsync(line.DispatchListId);
    }

    [RelayCommand]
    private async Task MarkAllPreparedAsync()
    {
        if (SelectedDispatch == null) return;

        // Only lines that have a lot and no shortfall can be marked; the others stay pending and
        // will block CompletePreparationAsync.
        var pendingLines = PrepLines.Where(l => l.ItemStatus != DispatchItemStatus.Prepared && !string.IsNullOrEmpty(l.LotNumber)
            && (l.PreparedQuantity <= 0 || l.PreparedQuantity >= l.OrderedQuantity)).ToList();
        // If no line qualifies, the error covers both cases: everything is already prepared, or
        // lots are missing.
        if (pendingLines.Count == 0)
        {
            SetError("Tüm kalemler zaten hazır veya lot ataması eksik!");
            return;
        }

        foreach (var line in pendingLines)
        {
            line.ItemStatus = DispatchItemStatus.Prepared;
            line.PreparedQuantity = line.PreparedQuantity > 0 ? line.PreparedQuantity : line.OrderedQuantity;
        }
        // Writes every line with a lot or a Prepared status in one save, then reloads.
        await SavePrepLinesAsync();
        await LoadPrepLinesAsync(SelectedDispatch.Id);
    }

    [RelayCommand]
    private async Task CompletePreparationAsync()
    {
        if (SelectedDispatch == null) return;

        // Checks the in-memory lines of the selected list, so they must have been reloaded for
        // that list.
        if (!PrepLines.All(l => l.ItemStatus == DispatchItemStatus.Prepared))
        {
            SetError("Tüm kalemler hazırlanmadan tamamlayamazsınız!");
            return;
        }

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // FindAsync returns a tracked entity, so changing its fields and saving updates that
            // row.
            var dispatch = await context.DispatchLists.FindAsync(SelectedDispatch.Id);
            if (dispatch != null)
            {
                dispatch.Status = DispatchListStatus.PrepareComplete;
                dispatch.PreparedByUser = Environment.UserName;
                // Times here are local DateTime.Now, unlike the new lot's UTC dates.
                dispatch.PreparationEndDate = DateTime.Now;
                dispatch.ModifiedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }

            MessageBox.Show(
                $"'{SelectedDispatch.DispatchNumber}' çıkış listesi hazırlığı tamamlandı!\n\nİrsaliye oluşturulabilir.",
                "Hazırlık Tamamlandı", MessageBoxButton.OK, MessageBoxImage.Information);

            // Reloads the lists so the new status and counts show. The completed list stays
            // listed, because PrepareComplete is one of the loaded statuses.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Tamamlama hatası: {ex.Message}");
        }
    }

    [RelayCommand]
    private async Task StartPreparationAsync()
    {
        // Only a Confirmed list can be started. A list already Preparing or complete is left
        // alone.
        if (SelectedDispatch == null || SelectedDispatch.Status != DispatchListStatus.Confirmed) return;

        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var dispatch = await context.DispatchLists.FindAsync(SelectedDispatch.Id);
            if (dispatch != null)
            {
                dispatch.Status = DispatchListStatus.Preparing;
                dispatch.PreparedByUser = Environment.UserName;
                dispatch.PreparationStartDate = DateTime.Now;
                dispatch.ModifiedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }

            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Başlatma hatası: {ex.Message}");
        }
    }

    /// <summary>Moves each further FEFO lot's share of the line into a new part (SplitFromItemId) with that lot.</summary>
    private async Task SplitLineByLotsAsync(PrepLineItem line, IEnumerable<LotAllocationDto> lots)
    {
        // Works on a tracked copy of the original item, so the parts and the reduced quantity are
        // saved together in one SaveChangesAsync.
        await using var context = await _contextFactory.CreateDbContextAsync();
        var item = await context.DispatchListItems.FindAsync(line.Id);
        if (item == null) return;
        foreach (var lot in lots)
        {
            // ToObject makes a new entity from the item's current values, so each part keeps the
            // original's customer, product, order and other columns.
            var parca = (DispatchListItem)context.Entry(item).CurrentValues.ToObject();
            // An Id of zero lets the database give the part its own key when it is added.
            parca.Id = 0;
            parca.SplitFromItemId = item.Id;
            // Each part orders and prepares exactly its lot's share, and starts as Pending so it
            // must be marked prepared on its own.
            parca.OrderedQuantity = parca.PreparedQuantity = lot.QuantityToAllocate;
            parca.InventoryLotId = lot.InventoryLotId;
            parca.LotNumber = lot.LotNumber;
            parca.ExpiryDate = lot.ExpiryDate;
            parca.WarehouseLocationId = lot.WarehouseLocationId;
            parca.ItemStatus = DispatchItemStatus.Pending;
            // The original's ordered amount drops by each share. For example 120 minus a 20 share
            // leaves 100 on the original.
            item.OrderedQuantity -= lot.QuantityToAllocate;
            context.DispatchListItems.Add(parca);
        }
        // Keeps the in-memory line in step with the reduced amount, so the later bulk save and the
        // checks that follow see the same figure.
        line.OrderedQuantity = item.OrderedQuantity;
        await context.SaveChangesAsync();
    }

    /// <summary>
    /// If the row no longer exists, nothing is written. Errors are shown through SetError and not
    /// thrown, so callers go on to reload.
    /// </summary>
    private async Task SaveSingleLineAsync(PrepLineItem line)
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var item = await context.DispatchListItems.FindAsync(line.Id);
            if (item != null)
            {
                item.InventoryLotId = line.LotId;
                item.LotNumber = line.LotNumber;
                item.ExpiryDate = line.ExpiryDate;
                item.WarehouseLocationId = line.LocationId;
                item.PreparedQuantity = line.PreparedQuantity;
                item.ItemStatus = line.ItemStatus;
                // Every save stamps the Windows user name and the local time, even when only the
                // lot changed.
                item.PreparedByUser = Environment.UserName;
                item.PreparedDate = DateTime.Now;
                item.ModifiedDate = DateTime.Now;
                await context.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            SetError($"Kaydetme hatası: {ex.Message}");
        }
    }

    private async Task SavePrepLinesAsync()
    {
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // Lines with neither a lot id nor Prepared status are skipped and keep their stored
            // values.
            foreach (var line in PrepLines.Where(l => l.LotId.HasValue || l.ItemStatus == DispatchItemStatus.Prepared))
            {
                var item = await context.DispatchListItems.FindAsync(line.Id);
                if (item != null)
                {
                    item.InventoryLotId = line.LotId;
                    item.LotNumber = line.LotNumber;
                    item.ExpiryDate = line.ExpiryDate;
                    item.WarehouseLocationId = line.LocationId;
                    item.PreparedQuantity = line.PreparedQuantity;
                    item.ItemStatus = line.ItemStatus;
                    item.PreparedByUser = Environment.UserName;
                    item.PreparedDate = DateTime.Now;
                    item.ModifiedDate = DateTime.Now;
                }
            }
            // One SaveChangesAsync covers all changed lines.
            await context.SaveChangesAsync();

            // Onaylı liste hazırlanıyor durumuna geçer
            if (SelectedDispatch?.Status == DispatchListStatus.Confirmed)
            {
                // The summary's status can be stale, so the database row's own status is checked
                // again before moving it to Preparing.
                var dispatch = await context.DispatchLists.FindAsync(SelectedDispatch.Id);
                if (dispatch != null && dispatch.Status == DispatchListStatus.Confirmed)
                {
                    dispatch.Status = DispatchListStatus.Preparing;
                    dispatch.PreparedByUser = Environment.UserName;
                    dispatch.PreparationStartDate = DateTime.Now;
                    dispatch.ModifiedDate = DateTime.Now;
                    await context.SaveChangesAsync();
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are reported and not rethrown, so the caller's status text and reload still
            // run.
            SetError($"Toplu kaydetme hatası: {ex.Message}");
        }
    }
}
