/*
 * Shows one sales invoice fetched through ISalesInvoiceService, with its lines sorted by line
 * number, and offers edit, issue, e-invoice, history and back actions. Issuing and sending the
 * e-invoice call the service with the invoice Id. On success they reload through InitializeAsync,
 * so the screen shows the state the service stored. On failure the screen keeps the loaded invoice
 * and only shows the error.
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

/// <summary>Fatura detayı: one sales invoice with its lines and totals.</summary>
public partial class SalesInvoiceDetailViewModel : PageViewModel
{
    private readonly ISalesInvoiceService _salesInvoiceService;
    private readonly IServiceProvider _serviceProvider;

    [ObservableProperty] private SalesInvoiceDto? _invoice;
    [ObservableProperty] private ObservableCollection<SalesInvoiceDetailDto> _lines = [];

    public override string? RequiredPermissionCode => "SALES.INVOICES.VIEW";

    public SalesInvoiceDetailViewModel(ISalesInvoiceService salesInvoiceService, IServiceProvider serviceProvider)
        : base("Fatura Detayı", "Fatura, kalemleri ve toplamları", "FileDocumentOutline")
    {
        _salesInvoiceService = salesInvoiceService;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Resolved on every access instead of being taken in the constructor.
    /// </summary>
    private MainViewModel Main => _serviceProvider.GetRequiredService<MainViewModel>();

    public async Task InitializeAsync(int invoiceId)
    {
        try
        {
            IsLoading = true;
            ClearError();
            var result = await _salesInvoiceService.GetInvoiceByIdAsync(invoiceId);
            // On failure or missing data the previously loaded Invoice and Lines stay.
            if (result.IsFailure || result.Data == null) { SetError(result.ErrorMessage ?? "Fatura bulunamadı."); return; }
            Invoice = result.Data;
            PageTitle = $"Fatura {Invoice.InvoiceNumber}";
            // Lines is a separate sorted collection. Invoice.Details keeps its own order.
            Lines = new ObservableCollection<SalesInvoiceDetailDto>(Invoice.Details.OrderBy(d => d.LineNumber));
        }
        catch (Exception ex)
        {
            SetError("Fatura yüklenemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task EditInvoiceAsync()
    {
        // Does nothing until an invoice has been loaded.
        if (Invoice != null) await Main.NavigateToEditSalesInvoice(Invoice.Id);
    }

    [RelayCommand]
    private async Task IssueInvoiceAsync()
    {
        if (Invoice == null) return;
        // The service receives only the Id, so the stored invoice is what gets issued.
        var result = await _salesInvoiceService.IssueInvoiceAsync(Invoice.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "Fatura onaylanamadı."); return; }
        SetSuccess($"{Invoice.InvoiceNumber} onaylandı.");
        await InitializeAsync(Invoice.Id);
    }

    [RelayCommand]
    private async Task SendEInvoiceAsync()
    {
        if (Invoice == null) return;
        // Same pattern as issuing: call with the Id, show any error, and reload on success.
        var result = await _salesInvoiceService.GenerateEInvoiceAsync(Invoice.Id);
        if (result.IsFailure) { SetError(result.ErrorMessage ?? "E-fatura gönderilemedi."); return; }
        SetSuccess($"{Invoice.InvoiceNumber} e-fatura olarak gönderildi.");
        await InitializeAsync(Invoice.Id);
    }

    /// <summary>Faturanın işlem geçmişi (işlem günlüğü kayıtları).</summary>
    [RelayCommand]
    private void ShowHistory()
    {
        if (Invoice == null) return;
        // The window gets the context factory, the entity type name "SalesInvoice" with the
        // invoice Id, and the invoice number and title for display.
        IslemGecmisiPenceresi.Goster(_serviceProvider.GetRequiredService<IDbContextFactory<CyriviaDbContext>>(),
            "SalesInvoice", Invoice.Id, Invoice.InvoiceNumber, $"Fatura {Invoice.InvoiceNumber} — İşlem Geçmişi");
    }

    [RelayCommand]
    private void GoBack() => Main.GoBack();
}
