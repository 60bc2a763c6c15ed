/*
 * Shows one delivery note with its lines and offers the next steps from it: editing, creating an
 * invoice, viewing its operation history and going back. InitializeAsync must run first with the
 * note id; until it succeeds, DeliveryNote is null and the commands do nothing.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Views.Dialogs;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>İrsaliye detayı: one delivery note with its lines (and lots), and its invoice step.</summary>
public partial class DeliveryNoteDetailViewModel : PageViewModel
{
    private readonly IDeliveryNoteService _deliveryNoteService;
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty] private DeliveryNoteDto? _deliveryNote;
    [ObservableProperty] private ObservableCollection<DeliveryNoteDetailDto> _lines = [];

    public override string? RequiredPermissionCode => "SALES.DELIVERIES.VIEW";

    public DeliveryNoteDetailViewModel(IDeliveryNoteService deliveryNoteService, IServiceProvider serviceProvider)
        : base("İrsaliye Detayı", "İrsaliye ve kalemleri", "TruckDelivery")
    {
        _deliveryNoteService = deliveryNoteService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolved from the container on every access rather than injected once.
    /// </summary>
    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    public async Task InitializeAsync(int deliveryNoteId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            var result = await _deliveryNoteService.GetDeliveryNoteByIdAsync(deliveryNoteId);
            // A failed call and a successful call with no data both end here, leaving any
            // previously loaded note and lines in place.
            if (result.IsFailure || result.Data == null) { SetError(result.ErrorMessage ?? "İrsaliye bulunamadı."); return; }
            DeliveryNote = result.Data;
            PageTitle = $"İrsaliye {DeliveryNote.DeliveryNoteNumber}";
            // Lines are shown in line-number order, whatever order the service returns them in.
            Lines = new ObservableCollection<DeliveryNoteDetailDto>(DeliveryNote.Details.OrderBy(d => d.LineNumber));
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

    [RelayCommand]
    private async Task EditDeliveryNoteAsync()
    {
        if (DeliveryNote != null) await Main.NavigateToEditDeliveryNote(DeliveryNote.Id);
    }

    [RelayCommand]
    private async Task CreateInvoiceAsync()
    {
        // The invoice screen receives IRSALIYE as the source kind, this note's id, and null for
        // the last argument.
        if (DeliveryNote != null) await Main.NavigateToCreateSalesInvoice("IRSALIYE", DeliveryNote.Id, null);
    }

    /// <summary>İrsaliyenin işlem geçmişi (işlem günlüğü kayıtları).</summary>
    [RelayCommand]
    private void ShowHistory()
    {
        if (DeliveryNote == null) return;
        // History is looked up by the entity name DeliveryNote and this note's id; the number is
        // passed for display in the window.
        IslemGecmisiPenceresi.Goster(_serviceProvider.GetRequiredService<IDbContextFactory<CyriviaDbContext>>(),
            "DeliveryNote", DeliveryNote.Id, DeliveryNote.DeliveryNoteNumber, $"İrsaliye {DeliveryNote.DeliveryNoteNumber} — İşlem Geçmişi");
    }

    [RelayCommand]
    private void GoBack() => Main.GoBack();
}
