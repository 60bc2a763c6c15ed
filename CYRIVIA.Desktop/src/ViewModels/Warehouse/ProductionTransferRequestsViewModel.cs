/*
 * Lists stock transfers of the production-request type. It moves the selected request through
 * preparation: start preparing, mark prepared and ship. Each step is a service call passed to
 * RunAsync. RunAsync needs a selection, then shows either the service error or a fixed success
 * text. On success it reloads the list so the row shows its new state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Warehouse;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Identity;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>Üretim malzeme talepleri (ProductionRequest tipindeki transferler): hazırlamaya başla, hazırlandı, sevk et.</summary>
public partial class ProductionTransferRequestsViewModel : PageViewModel
{
    private readonly IStockTransferService _transferService;
    private readonly ICurrentUserProvider _currentUser;

    public ProductionTransferRequestsViewModel(IStockTransferService transferService, ICurrentUserProvider currentUser)
        : base("Üretim Transfer Talepleri", "Üretim malzeme taleplerini hazırla", "Warehouse")
    {
        _transferService = transferService;
        _currentUser = currentUser;
    }

    [ObservableProperty] private ObservableCollection<StockTransferListDto> _items = new();
    [ObservableProperty] private StockTransferListDto? _selectedItem;

    [RelayCommand]
    public async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            // A single page of at most 500 requests is loaded; requests beyond that page are not
            // listed.
            var page = await _transferService.GetPagedAsync(new StockTransferFilterDto
            {
                TransferType = TransferType.ProductionRequest, PageSize = 500
            });
            Items = new ObservableCollection<StockTransferListDto>(page.Items);
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            ErrorMessage = "Talepler yüklenemedi: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private Task StartPreparingAsync() => RunAsync(id => _transferService.StartPreparingAsync(id, _currentUser.UserId ?? 0), "Hazırlık başladı.");

    [RelayCommand]
    private Task MarkPreparedAsync() => RunAsync(id => _transferService.MarkPreparedAsync(id, _currentUser.UserId ?? 0), "Talep hazırlandı.");

    [RelayCommand]
    private Task ShipAsync() => RunAsync(async id =>
    {
        // Her kalem talep edilen miktarıyla sevk edilir.
        var kalemler = (await _transferService.GetByIdAsync(id)).Data?.Details ?? new();
        // The details are read fresh from the service for the selected id. If that lookup returns
        // no data, the detail list is empty and ship is called with no lines.
        return await _transferService.ShipAsync(id, new ShipTransferDto
        {
            ShippedById = _currentUser.UserId,
            Details = kalemler.Select(d => new ShipDetailDto { DetailId = d.Id, ShippedQuantity = d.RequestedQuantity }).ToList()
        });
    }, "Talep sevk edildi.");

    /// <summary>
    /// Exceptions from the action are not caught here. On a failed result only ErrorMessage is set
    /// and the list is not reloaded.
    /// </summary>
    private async Task RunAsync(Func<int, Task<CYRIVIA.Application.Common.Result<StockTransferDto>>> action, string done)
    {
        // Without a selection the command does nothing and shows no message.
        if (SelectedItem == null) return;
        var result = await action(SelectedItem.Id);
        if (!result.IsSuccess) { ErrorMessage = result.ErrorMessage; return; }
        SuccessMessage = done;
        await LoadDataAsync();
    }
}
