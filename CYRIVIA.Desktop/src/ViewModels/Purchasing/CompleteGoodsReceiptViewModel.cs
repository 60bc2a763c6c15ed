/*
 * Loads one goods receipt with its lots and putaway locations, lets the user pick a location per
 * lot, then saves the picks and completes the receipt. InitializeAsync must run first: it reads
 * the receipt header, asks the putaway service for lots and locations, and fills Receipt,
 * AvailableLocations and Lines. CompleteAsync relies on that state. It assigns a location to each
 * approved lot that has one, completes the receipt, and navigates back to the receipts list. Both
 * operations report failures through SetError and hold IsLoading true while they run.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.Interfaces.Purchasing;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Desktop.Services;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

public partial class CompleteGoodsReceiptViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IGoodsReceiptPutawayService _putawayService;
    private readonly MainViewModel _mainViewModel;
    /// <summary>
    /// Optional; when absent, CompleteAsync records user id 0 as the completing user.
    /// </summary>
    private readonly IAuthService? _authService;

    [ObservableProperty]
    private GoodsReceipt? _receipt;

    [ObservableProperty]
    private ObservableCollection<ReceiptLocationLine> _lines = new();

    [ObservableProperty]
    private ObservableCollection<PutawayLocationRow> _availableLocations = new();

    [ObservableProperty]
    private string? _successMessage;

    public CompleteGoodsReceiptViewModel(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IGoodsReceiptPutawayService putawayService,
        MainViewModel mainViewModel,
        IAuthService? authService = null)
        : base("Mal Kabul Tamamla", "KK onaylanan ürünleri depoya yerleştirin", "PackageVariantClosedCheck")
    {
        _contextFactory = contextFactory;
        _putawayService = putawayService;
        _mainViewModel = mainViewModel;
        _authService = authService;
    }

    public async Task InitializeAsync(int receiptId)
    {
        try
        {
            IsLoading = true;

            // The context lives only for this header read. AsNoTracking fits because the receipt
            // is only displayed, never saved through this context.
            await using (var context = await _contextFactory.CreateDbContextAsync())
            {
                Receipt = await context.GoodsReceipts
                    .AsNoTracking()
                    .Include(r => r.Supplier)
                    .Include(r => r.PurchaseOrder)
                    .Include(r => r.Warehouse)
                    .FirstOrDefaultAsync(r => r.Id == receiptId);
            }

            if (Receipt == null)
            {
                SetError("Mal kabul kaydı bulunamadı!");
                return;
            }

            var info = await _putawayService.GetAsync(receiptId);
            // A missing receipt header and missing putaway data show the same message, and Lines
            // stays unchanged in both cases.
            if (info == null)
            {
                SetError("Mal kabul kaydı bulunamadı!");
                return;
            }

            var locations = info.AvailableLocations.Select(l => new PutawayLocationRow
            {
                Id = l.Id,
                LocationCode = l.Code,
                LocationName = l.Name,
                Zone = l.Zone,
                Temperature = l.Temperature,
                IsBeklemeAlani = l.IsBeklemeAlani
            }).ToList();

            // Must be filled before the lot loop, because each line's preselected location is
            // looked up in this collection by Id.
            AvailableLocations = new ObservableCollection<PutawayLocationRow>(locations);

            Lines.Clear();
            foreach (var lot in info.Lots)
            {
                var current = AvailableLocations.FirstOrDefault(wl => wl.Id == lot.AssignedLocationId);
                // An assigned holding area is not kept as the default. Example: assigned 5 is a
                // holding area and suggested 9 is listed, so 9 is selected. If 9 is not listed,
                // the result falls back to 5. A non-holding assigned location, when found, wins
                // over the suggestion.
                var targetArea = lot.AtanmisBeklemeAlaniMi ? null : current;
                var suggestedLocation = AvailableLocations.FirstOrDefault(wl => wl.Id == lot.SuggestedLocationId);

                Lines.Add(new ReceiptLocationLine
                {
                    InventoryLotId = lot.LotId,
                    ProductId = lot.ProductId,
                    ProductName = lot.ProductName,
                    LotNumber = lot.LotNumber,
                    Quantity = lot.Quantity,
                    UnitCode = lot.UnitCode,
                    QualityStatus = QualityStatusText(lot.QualityStatus),
                    IsApproved = lot.IsApproved,
                    RequiresTemperatureControl = lot.RequiresTemperatureControl,
                    SelectedLocation = targetArea ?? suggestedLocation ?? current
                });
            }
        }
        catch (Exception ex)
        {
            SetError($"Yükleme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CompleteAsync()
    {
        if (Receipt == null) return;

        try
        {
            IsLoading = true;

            // Lots that are not approved or have no location are skipped silently, and completion
            // still runs for the receipt.
            foreach (var line in Lines.Where(l => l.IsApproved && l.SelectedLocation != null))
            {
                var assign = await _putawayService.AssignLocationAsync(line.InventoryLotId, line.SelectedLocation!.Id);
                if (!assign.IsSuccess)
                {
                    // Returning here leaves any assignments already made earlier in this loop in
                    // place and skips completion.
                    SetError(assign.ErrorMessage ?? "Raf atama başarısız.");
                    return;
                }
            }

            // Id 0 is sent when there is no auth service or no logged-in user.
            var result = await _putawayService.CompleteAsync(Receipt.Id, _authService?.CurrentUser?.Id ?? 0);
            if (!result.IsSuccess)
            {
                SetError(result.ErrorMessage ?? "Tamamlama başarısız.");
                return;
            }

            SuccessMessage = "Mal kabul tamamlandı!";
            // The success message is set just before the page navigates away.
            _mainViewModel.GoBackToOrNavigate(typeof(GoodsReceiptsViewModel));
        }
        catch (Exception ex)
        {
            SetError($"Tamamlama hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static string QualityStatusText(CYRIVIA.Domain.Enums.QualityStatus status)
    {
        // Enum values without a mapped label are shown by their enum name.
        return status switch
        {
            CYRIVIA.Domain.Enums.QualityStatus.Pending => "Beklemede",
            CYRIVIA.Domain.Enums.QualityStatus.Approved => "Onaylandı",
            CYRIVIA.Domain.Enums.QualityStatus.Rejected => "Reddedildi",
            CYRIVIA.Domain.Enums.QualityStatus.Quarantine => "Karantinada",
            _ => status.ToString()
        };
    }

    [RelayCommand]
    private void Cancel()
    {
        // Navigates away without saving, so location choices made on this page are dropped.
        _mainViewModel.GoBackToOrNavigate(typeof(GoodsReceiptsViewModel));
    }
}
