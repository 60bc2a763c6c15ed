/*
 * Lists delivery notes through the delivery note service and runs actions on the selected note.
 * LoadDataAsync turns the filter properties into a filter object and replaces the whole list.
 * Actions that change a note call the service, report the result and reload, reselecting the same
 * note by id where it still exists. Editing, creating and invoicing navigate through
 * MainViewModel. Cancel and delete show a confirmation box before calling the service.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Domain.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// İrsaliyeler: the delivery note list, filtered by text, date and status, with the note's next
/// steps (new, edit, confirm, shipping info, cancel, delete, invoice, export).
/// </summary>
public partial class DeliveryNotesViewModel : PageViewModel, ICariyeGoreSuzulebilir
{
    private readonly IDeliveryNoteService _deliveryNoteService;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>Asks the view to export its grid.</summary>
    public event Action? ExportToExcelRequested;

    [ObservableProperty] private ObservableCollection<DeliveryNoteDto> _deliveryNotes = [];
    [ObservableProperty] private DeliveryNoteDto? _selectedDeliveryNote;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// The list opens on the last month with no end date.
    /// </summary>
    [ObservableProperty] private DateTime? _startDate = DateTime.Today.AddMonths(-1);
    [ObservableProperty] private DateTime? _endDate;
    [ObservableProperty] private DeliveryNoteStatus? _selectedStatus;
    /// <summary>
    /// Set when filtering by a partner from another screen; it is cleared by ClearFiltersAsync.
    /// </summary>
    [ObservableProperty] private int? _customerId;
    [ObservableProperty] private int _totalCount;

    public DeliveryNoteStatus[] Statuses { get; } = Enum.GetValues<DeliveryNoteStatus>();

    public override string? RequiredPermissionCode => "SALES.DELIVERIES.VIEW";

    public DeliveryNotesViewModel(IDeliveryNoteService deliveryNoteService, IServiceProvider serviceProvider)
        : base("İrsaliyeler", "Sevk irsaliyesi ve FEFO lot seçimi", "TruckDelivery")
    {
        _deliveryNoteService = deliveryNoteService;
        _serviceProvider = serviceProvider;
    }

    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            var filter = new DeliveryNoteFilterDto
            {
                StartDate = StartDate,
                EndDate = EndDate?.Date.AddDays(1).AddTicks(-1),
                CustomerId = CustomerId,
                CustomerSearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                Status = SelectedStatus,
                PageSize = 1000
            };
            var page = await _deliveryNoteService.GetDeliveryNotesAsync(filter);
            DeliveryNotes = new ObservableCollection<DeliveryNoteDto>(page.Items);
            TotalCount = page.TotalCount;
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError("İrsaliyeler yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    public override void OnNavigatedBack()
    {
        base.OnNavigatedBack();
        // The id is taken before reloading because the reload replaces every list object,
        // including the selected one.
        var selectedId = SelectedDeliveryNote?.Id;
        // Not awaited, so the return completes before the data arrives.
        _ = ReloadAsync(selectedId);
    }

    private async Task ReloadAsync(int? selectedId)
    {
        await LoadDataAsync();
        // Reselects by id because the reloaded list holds new objects; if the note is now filtered
        // out, the selection becomes null.
        if (selectedId != null) SelectedDeliveryNote = DeliveryNotes.FirstOrDefault(d => d.Id == selectedId);
    }

    public async Task CariyeGoreSuzAsync(int partnerId, string ad)
    {
        // Filtering by a partner clears the text and the start date so all of that partner's notes
        // are listed; status and end date remain as they were.
        CustomerId = partnerId;
        SearchText = string.Empty;
        StartDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task ClearFiltersAsync()
    {
        SearchText = string.Empty;
        SelectedStatus = null;
        CustomerId = null;
        // Restores the same defaults the fields start with.
        StartDate = DateTime.Today.AddMonths(-1);
        EndDate = null;
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task NewDeliveryNoteAsync() => await Main.NavigateToCreateDeliveryNote(null);

    [RelayCommand]
    private async Task EditDeliveryNoteAsync()
    {
        if (SelectedDeliveryNote == null) { SetError("Lütfen bir irsaliye seçiniz!"); return; }
        await Main.NavigateToEditDeliveryNote(SelectedDeliveryNote.Id);
    }

    [RelayCommand]
    private async Task ConfirmDeliveryNoteAsync()
    {
        if (SelectedDeliveryNote == null) { SetError("Lütfen bir irsaliye seçiniz!"); return; }
        var result = await _deliveryNoteService.ConfirmDeliveryAsync(SelectedDeliveryNote.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "İrsaliye onaylanamadı."); return; }
        SetSuccess($"{SelectedDeliveryNote.DeliveryNoteNumber} onaylandı.");
        await ReloadAsync(SelectedDeliveryNote.Id);
    }

    [RelayCommand]
    private async Task EditShippingInfoAsync()
    {
        if (SelectedDeliveryNote == null) { SetError("Lütfen bir irsaliye seçiniz!"); return; }
        var note = SelectedDeliveryNote;
        var dlg = new ShippingInfoDialog(note) { Owner = System.Windows.Application.Current.MainWindow };
        // A cancelled dialog or an empty result saves nothing.
        if (dlg.ShowDialog() != true || dlg.Result == null) return;
        // The dialog has no field for the driver's ID number, so the stored one is sent back as is.
        dlg.Result.DriverTcNo = note.DriverTcNo;
        var result = await _deliveryNoteService.UpdateShippingInfoAsync(note.Id, dlg.Result);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "Sevk bilgileri kaydedilemedi."); return; }
        SetSuccess($"{note.DeliveryNoteNumber} sevk bilgileri kaydedildi.");
        await ReloadAsync(note.Id);
    }

    [RelayCommand]
    private async Task CancelDeliveryNoteAsync()
    {
        if (SelectedDeliveryNote == null) { SetError("Lütfen bir irsaliye seçiniz!"); return; }
        // Nothing is sent unless the user answers Yes.
        if (MessageBox.Show($"{SelectedDeliveryNote.DeliveryNoteNumber} numaralı irsaliye iptal edilsin mi?", "İrsaliye İptali",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var result = await _deliveryNoteService.CancelDeliveryNoteAsync(SelectedDeliveryNote.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "İrsaliye iptal edilemedi."); return; }
        SetSuccess($"{SelectedDeliveryNote.DeliveryNoteNumber} iptal edildi.");
        await ReloadAsync(SelectedDeliveryNote.Id);
    }

    [RelayCommand]
    private async Task DeleteDeliveryNoteAsync()
    {
        if (SelectedDeliveryNote == null) { SetError("Lütfen bir irsaliye seçiniz!"); return; }
        if (MessageBox.Show($"{SelectedDeliveryNote.DeliveryNoteNumber} numaralı irsaliye silinsin mi?", "İrsaliye Sil",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var result = await _deliveryNoteService.DeleteDeliveryNoteAsync(SelectedDeliveryNote.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "İrsaliye silinemedi."); return; }
        SetSuccess($"{SelectedDeliveryNote.DeliveryNoteNumber} silindi.");
        // The list reloads without reselecting, since the note no longer exists.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task CreateInvoiceAsync()
    {
        if (SelectedDeliveryNote == null) { SetError("Lütfen bir irsaliye seçiniz!"); return; }
        await Main.NavigateToCreateSalesInvoice("IRSALIYE", SelectedDeliveryNote.Id, null);
    }

    [RelayCommand]
    private void ExportExcel() => ExportToExcelRequested?.Invoke();
}
