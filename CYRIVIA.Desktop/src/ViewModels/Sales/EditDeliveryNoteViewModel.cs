/*
 * Loads one delivery note through IDeliveryNoteService, copies its shipping fields into editable
 * properties and its lines into Lines, and keeps a snapshot of each line's shipped quantity.
 * SaveAsync compares Lines with that snapshot and sends only the changed quantities, which are
 * allowed only on a draft. It then always sends the shipping fields, stopping at the first
 * failure. Saving and confirming both finish by calling InitializeAsync again, which refreshes the
 * note, the snapshot and IsDraft.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// İrsaliye düzenleme: the shipping details of a delivery note (vehicle, driver, carrier) and,
/// while it is a draft, the shipped quantity of its lines; a draft can be confirmed from here.
/// </summary>
public partial class EditDeliveryNoteViewModel : PageViewModel
{
    private readonly IDeliveryNoteService _deliveryNoteService;
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Shipped quantity per detail Id as last loaded. It is the baseline SaveAsync uses to find
    /// edited lines. Duplicate detail Ids would make ToDictionary throw, which is reported as a
    /// load error.
    /// </summary>
    private Dictionary<int, decimal> _loadedQuantities = [];

    /// <summary>
    /// IsDraft and every save or confirm call read the Id and status from here.
    /// </summary>
    [ObservableProperty] private DeliveryNoteDto? _deliveryNote;
    [ObservableProperty] private ObservableCollection<DeliveryNoteDetailDto> _lines = [];
    /// <summary>
    /// The shipping fields are copies, so editing them leaves DeliveryNote unchanged until a save
    /// and reload.
    /// </summary>
    [ObservableProperty] private string? _shippingMethod;
    [ObservableProperty] private string? _carrier;
    [ObservableProperty] private string? _trackingNumber;
    [ObservableProperty] private string? _vehiclePlate;
    [ObservableProperty] private string? _trailerPlate;
    [ObservableProperty] private string? _driverName;
    [ObservableProperty] private string? _driverPhone;
    [ObservableProperty] private string? _driverTcNo;

    /// <summary>Line quantities change only on a draft.</summary>
    public bool IsDraft => DeliveryNote?.Status == DeliveryNoteStatus.Draft;

    public override string? RequiredPermissionCode => "SALES.DELIVERIES.VIEW";

    public EditDeliveryNoteViewModel(IDeliveryNoteService deliveryNoteService, IServiceProvider serviceProvider)
        : base("İrsaliye Düzenle", "Sevk bilgileri ve taslak miktarları", "TruckDelivery")
    {
        _deliveryNoteService = deliveryNoteService;
        _serviceProvider = serviceProvider;
    }

    public async Task InitializeAsync(int deliveryNoteId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            var result = await _deliveryNoteService.GetDeliveryNoteByIdAsync(deliveryNoteId);
            // On failure or missing data an error is shown and the previously loaded state stays.
            if (result.IsFailure || result.Data == null) { SetError(result.ErrorMessage ?? "İrsaliye bulunamadı."); return; }
            var note = result.Data;
            DeliveryNote = note;
            PageTitle = $"İrsaliye {note.DeliveryNoteNumber}";
            // Lines holds the same detail objects as DeliveryNote.Details, ordered by line number.
            // Grid edits change those objects, which is why the loaded quantities are copied into
            // a separate dictionary.
            Lines = new ObservableCollection<DeliveryNoteDetailDto>(note.Details.OrderBy(d => d.LineNumber));
            _loadedQuantities = note.Details.ToDictionary(d => d.Id, d => d.QuantityShipped);
            ShippingMethod = note.ShippingMethod;
            Carrier = note.Carrier;
            TrackingNumber = note.TrackingNumber;
            VehiclePlate = note.VehiclePlate;
            TrailerPlate = note.TrailerPlate;
            DriverName = note.DriverName;
            DriverPhone = note.DriverPhone;
            DriverTcNo = note.DriverTcNo;
            // IsDraft is computed, so its change is raised by hand after DeliveryNote is replaced.
            OnPropertyChanged(nameof(IsDraft));
        }
        catch (Exception ex)
        {
            SetError("İrsaliye yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Saves the changed draft quantities, then the shipping details.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        if (DeliveryNote == null) return;
        try
        {
            IsLoading = true;
            ClearError();
            // Example: a line loaded at 10 and edited to 8 yields an entry with that line's Id and
            // 8. Unchanged lines, and lines whose Id is not in the snapshot, are left out.
            var changed = Lines.Where(l => _loadedQuantities.TryGetValue(l.Id, out var q) && q != l.QuantityShipped)
                .ToDictionary(l => l.Id, l => l.QuantityShipped);
            if (changed.Count > 0)
            {
                // Changed quantities on a non-draft stop the whole save, so the shipping fields
                // are not saved either.
                if (!IsDraft) { SetError("Yalnız taslak irsaliyenin miktarları değiştirilebilir."); return; }
                // With no user, a null Id and an empty username are passed.
                var user = _serviceProvider.GetService<IAuthService>()?.CurrentUser;
                var lineResult = await _deliveryNoteService.UpdateDraftLineQuantitiesAsync(
                    DeliveryNote.Id, changed, user?.Id, user?.Username ?? string.Empty);
                // If this fails, the shipping fields are not sent. If it succeeds and the shipping
                // call then fails, the quantity change is already stored.
                if (lineResult.IsFailure) { SetError(lineResult.ErrorMessage ?? "Miktarlar kaydedilemedi."); return; }
            }
            // Always sent, even when no shipping field was edited.
            var shippingResult = await _deliveryNoteService.UpdateShippingInfoAsync(DeliveryNote.Id, new DeliveryNoteShippingDto
            {
                ShippingMethod = ShippingMethod,
                Carrier = Carrier,
                TrackingNumber = TrackingNumber,
                VehiclePlate = VehiclePlate,
                TrailerPlate = TrailerPlate,
                DriverName = DriverName,
                DriverPhone = DriverPhone,
                DriverTcNo = DriverTcNo
            });
            if (shippingResult.IsFailure) { SetError(shippingResult.ErrorMessage ?? "Sevk bilgileri kaydedilemedi."); return; }
            SetSuccess($"{DeliveryNote.DeliveryNoteNumber} kaydedildi.");
            // The reload makes the saved quantities the new baseline. Its own finally clears
            // IsLoading before this method's finally does.
            await InitializeAsync(DeliveryNote.Id);
        }
        catch (Exception ex)
        {
            SetError("İrsaliye kaydedilemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (DeliveryNote == null) return;
        // Only the Id is sent, so unsaved edits in Lines or the shipping fields are not part of
        // the confirmation. The reload afterwards replaces them with the stored values.
        var result = await _deliveryNoteService.ConfirmDeliveryAsync(DeliveryNote.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "İrsaliye onaylanamadı."); return; }
        SetSuccess($"{DeliveryNote.DeliveryNoteNumber} onaylandı.");
        await InitializeAsync(DeliveryNote.Id);
    }

    [RelayCommand]
    private void GoBack() => _serviceProvider.GetRequiredService<MainViewModel>().GoBack();
}
