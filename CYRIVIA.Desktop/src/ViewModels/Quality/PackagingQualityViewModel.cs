/*
 * Drives the packaging quality screen. It loads three things: recent packed output lines, the
 * witness samples taken in the same window, and the production handoffs still awaiting quality
 * approval. The user can then record a sample for a lot, approve a handoff or mark a sample
 * checked. Every command opens its own short-lived context from the factory or calls the receiving
 * service. Each successful write ends with LoadDataAsync, so the three lists and the HasSample
 * flags are rebuilt from the database. DaysBack is the shared time window, and changing it reloads
 * everything.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Interfaces.Warehouse;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Desktop.ViewModels.Production;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>A packed output line of a packaging order, as the witness-sample screen lists it.</summary>
public record PackagedLotRow(int PackagingOrderId, string OrderNumber, int ProductId, string ProductName,
    string? LotNumber, int ActualQuantity, string UnitCode, DateTime? ProductionDate, DateTime? ExpiryDate, bool HasSample);

/// <summary>
/// Paketleme kalite (şahit numune): son günlerde paketlenen çıktı lotları ve alınmış şahit
/// numuneler; seçili lottan numune kaydı (RetentionSample) oluşturulur, numune kontrol edildi işaretlenir.
/// Depoca teslim alınmış, kalite kontrolü gereken üretim teslimleri de burada kalite onayı alır.
/// </summary>
public partial class PackagingQualityViewModel : PageViewModel
{
    /// <summary>
    /// A factory rather than one context: each load or save creates and disposes its own context,
    /// so no tracked entities survive between commands.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IWarehouseReceivingService _receivingService;
    /// <summary>
    /// Optional; without it, samples are saved with no taker and approvals are sent with user id 0.
    /// </summary>
    private readonly IAuthService? _authService;

    public override string RequiredPermissionCode => "QC.INSPECTIONS.VIEW";

    /// <summary>
    /// Size of the look-back window in days; 7 means lines and samples from seven days before
    /// today's midnight onward.
    /// </summary>
    [ObservableProperty] private int _daysBack = 7;
    [ObservableProperty] private ObservableCollection<PackagedLotRow> _packagedLots = new();
    [ObservableProperty] private PackagedLotRow? _selectedLot;
    [ObservableProperty] private ObservableCollection<RetentionSample> _samples = new();
    [ObservableProperty] private RetentionSample? _selectedSample;
    /// <summary>
    /// Defaults for the next sample; they are not reset after a save, so consecutive samples reuse
    /// the same quantity, storage and retention values.
    /// </summary>
    [ObservableProperty] private decimal _sampleQuantity = 1;
    [ObservableProperty] private string _storageCondition = "4±2°C";
    [ObservableProperty] private string? _storageLocation;
    [ObservableProperty] private int _retentionDays = 90;
    [ObservableProperty] private ObservableCollection<HandoffDto> _qcHandoffs = new();
    [ObservableProperty] private HandoffDto? _selectedHandoff;

    public PackagingQualityViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IWarehouseReceivingService receivingService,
        IAuthService? authService = null)
        : base("Paketleme Kalite (Şahit Numune)", "Paketleme çıktısı şahit numune ve onayı", "FlaskOutline")
    {
        _contextFactory = contextFactory;
        _receivingService = receivingService;
        _authService = authService;
    }

    public Task InitializeAsync() => LoadDataAsync();

    /// <summary>
    /// Fire-and-forget reload: the task is not awaited, and failures show only through the SetError
    /// call inside LoadDataAsync.
    /// </summary>
    partial void OnDaysBackChanged(int value) => _ = LoadDataAsync();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();
            // Example: DaysBack 7 on the 10th gives the 3rd at 00:00; both queries below use this
            // same cutoff.
            var since = DateTime.Today.AddDays(-DaysBack);
            await using var context = await _contextFactory.CreateDbContextAsync();
            var samples = await context.RetentionSamples.AsNoTracking()
                .Where(s => !s.IsDeleted && s.PackagingOrderId != null && s.SampleDate >= since)
                .OrderByDescending(s => s.SampleDate).ToListAsync();
            // Keys are (order id, lot number) pairs. Because the samples query shares the cutoff,
            // a lot whose only sample is older than the window shows HasSample false. A null lot
            // number matches a sample whose lot number is also null.
            var sampled = samples.Select(s => (s.PackagingOrderId, s.LotNumber)).ToHashSet();
            var lines = await context.PackagingOrderLines.AsNoTracking()
                .Where(l => !l.IsDeleted && l.ActualQuantity > 0 && (l.EndTime ?? l.ModifiedDate ?? l.CreatedDate) >= since)
                .OrderByDescending(l => l.Id)
                .Select(l => new
                {
                    l.PackagingOrderId, l.PackagingOrder.OrderNumber, l.TargetProductId, l.TargetProduct.ProductName,
                    l.OutputLotNumber, l.ActualQuantity, l.Unit.UnitCode, l.ProductionDate, l.ExpiryDate
                }).ToListAsync();
            // Missing product names and unit codes become empty strings, so the rows never carry
            // null there.
            PackagedLots = new ObservableCollection<PackagedLotRow>(lines.Select(l => new PackagedLotRow(
                l.PackagingOrderId, l.OrderNumber, l.TargetProductId, l.ProductName ?? "", l.OutputLotNumber, l.ActualQuantity,
                l.UnitCode ?? "", l.ProductionDate, l.ExpiryDate, sampled.Contains((l.PackagingOrderId, l.OutputLotNumber)))));
            Samples = new ObservableCollection<RetentionSample>(samples);
            // Kalite onayı bekleyen teslimler: depoca teslim alınmış, kalite kontrolü gerekli, henüz onaylanmamış
            var teslimler = await _receivingService.GetPendingHandoffsAsync();
            // Returning here leaves the lots and samples already filled but skips setting
            // IsDataInitialized.
            if (!teslimler.IsSuccess) { SetError(teslimler.ErrorMessage ?? "Teslimler yüklenemedi."); return; }
            // Status strings are parsed into enums. A handoff is kept only if it needs quality
            // control, is Received or InQualityCheck, and its quality status is not yet Onayli.
            QcHandoffs = new ObservableCollection<HandoffDto>((teslimler.Data ?? Enumerable.Empty<HandoffDto>()).Where(h => h.QcRequired
                && Enum.Parse<HandoffStatus>(h.Status) is HandoffStatus.Received or HandoffStatus.InQualityCheck
                && Enum.Parse<HandoffQualityStatus>(h.QualityStatus) != HandoffQualityStatus.Onayli));
            IsDataInitialized = true;
        }
        catch (Exception ex)
        {
            SetError($"Veriler yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Seçili paketleme lotundan şahit numune kaydı alır.</summary>
    [RelayCommand]
    private async Task TakeSampleAsync()
    {
        if (SelectedLot == null) { SetError("Önce bir lot seçin."); return; }
        // Zero or negative quantities are rejected before any context is opened.
        if (SampleQuantity <= 0) { SetError("Numune miktarı sıfırdan büyük olmalı."); return; }
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            var user = _authService?.CurrentUser;
            context.RetentionSamples.Add(new RetentionSample
            {
                SampleNumber = $"RS-{DateTime.Now:yyyyMMddHHmmss}",
                SampleDate = DateTime.Now,
                PackagingOrderId = SelectedLot.PackagingOrderId,
                ProductId = SelectedLot.ProductId,
                LotNumber = SelectedLot.LotNumber,
                Quantity = SampleQuantity,
                UnitCode = SelectedLot.UnitCode,
                StorageCondition = StorageCondition,
                StorageLocation = StorageLocation,
                RetentionDays = RetentionDays,
                ExpiryDate = DateTime.Today.AddDays(RetentionDays),
                TakenByUserId = user?.Id,
                TakenByName = user?.FullName ?? user?.Username
            });
            await context.SaveChangesAsync();
            SetSuccess("Şahit numune kaydedildi.");
            // The reload makes the new sample appear and flips the chosen lot's HasSample flag.
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Numune kaydedilemedi: {ex.Message}");
        }
    }

    /// <summary>Seçili teslime kalite onayı verir; teslim Üretimden Mal Kabul'de Onayla ile stoğa alınır.</summary>
    [RelayCommand]
    private async Task ApproveHandoffAsync()
    {
        if (SelectedHandoff == null) { SetError("Önce bir teslim seçin."); return; }
        // The approval is sent with an empty note, and with user id 0 when nobody is signed in;
        // nothing local changes until the reload.
        var result = await _receivingService.ApproveHandoffQualityAsync(SelectedHandoff.Id, _authService?.CurrentUser?.Id ?? 0, string.Empty);
        if (!result.IsSuccess) { SetError(result.ErrorMessage ?? "Kalite onayı yapılamadı."); return; }
        SetSuccess("Teslim kalite onaylandı: " + SelectedHandoff.HandoffNumber);
        await LoadDataAsync();
    }

    /// <summary>Seçili numuneyi kontrol edildi olarak işaretler.</summary>
    [RelayCommand]
    private async Task MarkCheckedAsync()
    {
        // No selection is a silent no-op here, whereas the other commands set an error.
        if (SelectedSample == null) return;
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            // The listed samples were read with AsNoTracking, so the row is fetched again through
            // this context to be tracked, and SaveChangesAsync then writes the three changed
            // fields. If the row is gone, nothing is saved and no message is shown.
            var sample = await context.RetentionSamples.FindAsync(SelectedSample.Id);
            if (sample == null) return;
            sample.IsChecked = true;
            sample.CheckedDate = DateTime.Now;
            sample.CheckedByUserId = _authService?.CurrentUser?.Id;
            await context.SaveChangesAsync();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Numune güncellenemedi: {ex.Message}");
        }
    }
}
