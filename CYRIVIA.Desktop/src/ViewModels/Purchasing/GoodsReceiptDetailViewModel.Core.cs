/*
 * Loads one goods receipt for display. InitializeAsync stores the receipt id and the tab to open.
 * LoadAsync then reads the header (with supplier, warehouse and order) and its lines from a
 * short-lived context, and afterwards runs the linked-order and quality loads one after another.
 * Any exception along that path ends in a single error message, and IsLoading is always reset. The
 * static helpers turn inspection statuses, results and limits into display text and into a status
 * kind of ok, warn, bad or neutral.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Quality;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// Giriş kaydı detayı: the receipt header and lines, the purchase orders it is tied to, and (on
/// the Kalite tab) the results and photos of its inspection orders.
/// </summary>
public partial class GoodsReceiptDetailViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    /// <summary>
    /// Both services are optional: GetService leaves them null when they are not registered, so
    /// every use must allow for null.
    /// </summary>
    private readonly IQualityPhotoService? _photoService;
    private readonly IAuthorizationService? _authorizationService;

    [ObservableProperty] private int _receiptId;
    [ObservableProperty] private int? _purchaseOrderId;
    [ObservableProperty] private GoodsReceipt? _receipt;
    [ObservableProperty] private ObservableCollection<GoodsReceiptDetail> _details = new();
    [ObservableProperty] private ObservableCollection<LinkedOrderGroup> _linkedOrders = new();
    [ObservableProperty] private bool _hasLinkedOrders;
    [ObservableProperty] private ObservableCollection<ReceiptQualityGroup> _qualityOrders = new();
    [ObservableProperty] private bool _hasQualityData;
    [ObservableProperty] private int _selectedTabIndex;

    /// <summary>
    /// With no authorization service registered, the photos are shown; otherwise the
    /// QC.INSPECTIONS.VIEW permission decides.
    /// </summary>
    public bool CanViewQualityPhotos => _authorizationService?.HasPermission("QC.INSPECTIONS.VIEW") ?? true;

    public GoodsReceiptDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IServiceProvider serviceProvider)
        : base("Giriş Kaydı Detayı", "Mal kabul belgesi, bağlı siparişler ve kalite sonuçları", "TruckCheck")
    {
        _contextFactory = contextFactory;
        _photoService = serviceProvider.GetService<IQualityPhotoService>();
        _authorizationService = serviceProvider.GetService<IAuthorizationService>();
    }

    public async Task InitializeAsync(int receiptId, GoodsReceiptDetailTab tab)
    {
        ReceiptId = receiptId;
        // The enum's numeric value is used directly as the tab index, so its values must follow
        // the order of the tabs.
        SelectedTabIndex = (int)tab;
        await LoadAsync();
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // The context is disposed at the end of this block, before the linked-order and
            // quality loads run.
            await using (var context = await _contextFactory.CreateDbContextAsync())
            {
                Receipt = await context.GoodsReceipts.AsNoTracking()
                    .Include(r => r.Supplier).Include(r => r.Warehouse).Include(r => r.PurchaseOrder)
                    .FirstOrDefaultAsync(r => r.Id == ReceiptId);
                // Returning here still runs the finally block. IsDataInitialized stays unchanged,
                // and Details keeps whatever it held before.
                if (Receipt == null) { SetError("Giriş kaydı bulunamadı."); return; }
                PurchaseOrderId = Receipt.PurchaseOrderId;
                PageTitle = $"Giriş Kaydı {Receipt.ReceiptNumber}";
                Details = new ObservableCollection<GoodsReceiptDetail>(await context.GoodsReceiptDetails.AsNoTracking()
                    .Include(d => d.Product).Include(d => d.Unit)
                    .Where(d => d.ReceiptId == ReceiptId).OrderBy(d => d.LineNumber).ToListAsync());
            }
            // These two loads run in sequence after the header and lines are set. An exception in
            // either one skips IsDataInitialized and is reported by the catch below.
            await LoadLinkedOrdersAsync();
            await LoadQualityAsync();
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Giriş kaydı yüklenemedi: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Both text helpers use the enum value's GetDescription.
    /// </summary>
    private static string InspectionDurumMetni(InspectionOrderStatus status) => status.GetDescription();

    private static string InspectionSonucMetni(InspectionResult result) => result.GetDescription();

    /// <summary>"min – max unit", one side alone as "≥ min" / "≤ max", "—" without limits.</summary>
    private static string LimitMetni(decimal? min, decimal? max, string? unit)
    {
        // Each bound is formatted with up to three decimals and trailing zeros dropped, so min 1.5
        // and max 2.00 become 1.5 and 2. A side that is null is left out, and with neither bound
        // the text is a dash.
        var text = (min, max) switch
        {
            ({ } a, { } b) => $"{a:0.###} – {b:0.###}",
            ({ } a, null) => $"≥ {a:0.###}",
            (null, { } b) => $"≤ {b:0.###}",
            _ => "—"
        };
        // The unit is appended only when it is present and at least one limit exists, so the
        // no-limit case stays a bare dash rather than a dash followed by a unit.
        return string.IsNullOrWhiteSpace(unit) || text == "—" ? text : $"{text} {unit}";
    }

    /// <summary>ok / bad by the parameter's result; neutral while pending or not measured.</summary>
    private static string ParametreDurumTuru(InspectionResult result, decimal? actual) => result switch
    {
        InspectionResult.Pass => "ok",
        InspectionResult.Conditional => "warn",
        InspectionResult.Fail => "bad",
        _ => actual.HasValue ? "warn" : "neutral"
    };
}
