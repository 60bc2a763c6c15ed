/*
 * Drives warehouse acceptance of goods handed off by production. Pending handoffs come from the
 * receiving service. Selecting one loads the active locations of its target warehouse and
 * preselects a location and the produced quantity. Accept sends the counted quantity, variance
 * reason and notes. When the accept result does not report a required quality check, Accept also
 * runs the confirm step, so stock is created in one action. Otherwise the handoff waits until
 * Confirm is run for it. Both actions reload the pending list afterwards.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Identity;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Warehouse;

/// <summary>
/// Üretimden mal kabul: üretimin depoya teslim ettiği bekleyen kayıtlar (IWarehouseReceivingService);
/// seçilen teslim, lokasyon ve sayılan miktarla kabul edilip stoğa alınır. Kalite kontrolü gereken teslim
/// Paketleme Kalite'de onaylandıktan sonra Onayla ile stoğa alınır.
/// </summary>
public partial class ProductionReceivingViewModel : PageViewModel
{
    private readonly IWarehouseReceivingService _receivingService;
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly ICurrentUserProvider _currentUser;

    public ProductionReceivingViewModel(IWarehouseReceivingService receivingService, IDbContextFactory<CyriviaDbContext> contextFactory,
        ICurrentUserProvider currentUser)
        : base("Üretimden Mal Kabul", "Üretimden depo teslim alma ve stok oluşturma", "Warehouse")
    {
        _receivingService = receivingService;
        _contextFactory = contextFactory;
        _currentUser = currentUser;
    }

    public override string RequiredPermissionCode => "WH.PRODRECEIVE.VIEW";

    [ObservableProperty] private ObservableCollection<HandoffDto> _pendingHandoffs = new();
    [ObservableProperty] private HandoffDto? _selectedHandoff;
    [ObservableProperty] private List<WarehouseLocation> _locations = new();
    [ObservableProperty] private WarehouseLocation? _selectedLocation;
    [ObservableProperty] private decimal _receivedQuantity;
    [ObservableProperty] private string? _varianceReason;
    [ObservableProperty] private string? _notes;

    /// <summary>
    /// Entry point for the host page; it runs the same load as the refresh command.
    /// </summary>
    public async Task InitializeAsync() => await LoadDataAsync();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        IsLoading = true;
        try
        {
            var result = await _receivingService.GetPendingHandoffsAsync();
            // A service failure is shown through ErrorMessage. There is no catch here, so a thrown
            // exception reaches the caller while finally still clears IsLoading.
            if (!result.IsSuccess) { ErrorMessage = result.ErrorMessage; return; }
            // Null Data yields an empty list.
            PendingHandoffs = new ObservableCollection<HandoffDto>(result.Data ?? Enumerable.Empty<HandoffDto>());
            IsDataInitialized = true;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Runs on every selection change. Locations are cleared first so the previous handoff's list
    /// is not shown while the query runs, and a null selection leaves them empty.
    /// </summary>
    async partial void OnSelectedHandoffChanged(HandoffDto? value)
    {
        Locations = new();
        if (value == null) return;
        // The counted quantity starts at the produced quantity. The user edits it to record a
        // difference, with VarianceReason explaining it.
        ReceivedQuantity = value.ProducedQuantity;
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Only active locations of the handoff's target warehouse are offered, ordered by code.
        Locations = await context.WarehouseLocations.AsNoTracking()
            .Where(l => l.WarehouseId == value.TargetWarehouseId && l.IsActive).OrderBy(l => l.LocationCode).ToListAsync();
        // The target location is preferred, then the suggested one, then the first location by
        // code. The result is null when the warehouse has no active locations, and that blocks
        // both Accept and Confirm.
        SelectedLocation = Locations.FirstOrDefault(l => l.Id == (value.TargetLocationId ?? value.SuggestedLocationId)) ?? Locations.FirstOrDefault();
    }

    [RelayCommand]
    private async Task AcceptAsync()
    {
        if (SelectedHandoff == null || SelectedLocation == null) { ErrorMessage = "Teslim ve lokasyon seçiniz."; return; }
        // RequireQualityCheck is copied from the listed handoff. ReceivedBy falls back to 0 when
        // there is no current user id.
        var result = await _receivingService.AcceptHandoffAsync(SelectedHandoff.Id, new AcceptHandoffRequest
        {
            LocationId = SelectedLocation.Id, ReceivedQuantity = ReceivedQuantity, VarianceReason = VarianceReason,
            ReceivedBy = _currentUser.UserId ?? 0, Notes = Notes, RequireQualityCheck = SelectedHandoff.QcRequired
        });
        if (!result.IsSuccess) { ErrorMessage = result.ErrorMessage; return; }
        // Kalite kontrolü gerekmeyen teslim kabulle birlikte stoğa alınır (lot + üretim girişi hareketi).
        if (result.Data?.QcRequired != true)
        {
            // The condition is also met when Data or its flag is null, so in that case stock is
            // created right after acceptance too.
            var stok = await _receivingService.ConfirmAndCreateInventoryAsync(SelectedHandoff.Id, SelectedLocation.Id, _currentUser.UserId ?? 0);
            // If this step fails, the accept call has already succeeded. The error is shown and no
            // reload runs.
            if (!stok.IsSuccess) { ErrorMessage = stok.ErrorMessage; return; }
        }
        SuccessMessage = "Teslim kabul edildi: " + SelectedHandoff.HandoffNumber;
        await LoadDataAsync();
    }

    /// <summary>Kalite onaylı teslimi seçili lokasyonda stoğa alır (lot + üretim girişi hareketi).</summary>
    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (SelectedHandoff == null || SelectedLocation == null) { ErrorMessage = "Teslim ve lokasyon seçiniz."; return; }
        // Stock goes to the location selected now, which need not be the one chosen at acceptance.
        var stok = await _receivingService.ConfirmAndCreateInventoryAsync(SelectedHandoff.Id, SelectedLocation.Id, _currentUser.UserId ?? 0);
        if (!stok.IsSuccess) { ErrorMessage = stok.ErrorMessage; return; }
        SuccessMessage = "Teslim stoğa alındı: " + SelectedHandoff.HandoffNumber;
        // The reload removes handoffs the service no longer reports as pending.
        await LoadDataAsync();
    }
}
