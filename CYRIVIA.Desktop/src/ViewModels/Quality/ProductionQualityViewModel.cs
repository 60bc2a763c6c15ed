/*
 * Runs quality control for production output lots that are still untested, turning each selected
 * lot into either an approved, usable lot or a rejected, quarantined one. LoadDataAsync fills the
 * pending list, and selecting a lot resets the inspection and sample form through
 * OnSelectedLotChanged. The approve and reject commands each open their own context, check that
 * the lot is still NotTested, find the production batch whose number and product match the lot,
 * add an inspection record, change the lot and batch, save everything in one SaveChangesAsync, and
 * reload the list.
 */
using System.Collections.ObjectModel;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.Quality;

/// <summary>
/// Üretim çıktısı için QC: üretimden gelen, henüz test edilmemiş lotları listeler;
/// kalite onayı verilince lot DOĞRUDAN KULLANILABİLİR olur.
/// Reddedilirse karantinaya alınır. Onayla birlikte şahit numune
/// (retention) alınır.
/// </summary>
public partial class ProductionQualityViewModel : PageViewModel
{
    /// <summary>
    /// A new short-lived context is created from this factory for each load or command, so no
    /// tracked entities carry over between operations.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IAuthService _authService;

    /// <summary>
    /// Rebuilt as a new collection on every load rather than changed in place; PendingCount is kept
    /// in step with it.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ProductionQcItem> _pendingLots = new();
    [ObservableProperty] private ProductionQcItem? _selectedLot;
    [ObservableProperty] private int _pendingCount;
    /// <summary>
    /// Copied into the inspection's QualityScore on both approve and reject; the form resets it to
    /// 100 whenever a different lot is selected.
    /// </summary>
    [ObservableProperty] private decimal _qualityScore = 100m;
    /// <summary>
    /// On approve, this chooses the inspection result "CONDITIONAL" when true and "PASS" when
    /// false; reject ignores it.
    /// </summary>
    [ObservableProperty] private bool _conditionalAccept;
    [ObservableProperty] private string? _inspectionNotes;

    // Şahit numune (retention)
    [ObservableProperty] private decimal _sampleQuantity = 1m;
    [ObservableProperty] private string _sampleUnitCode = "KG";
    [ObservableProperty] private string _storageLocation = "Kalite Numune Dolabı";
    [ObservableProperty] private string _storageCondition = "Oda sıcaklığı / kuru";
    /// <summary>
    /// Sets the sample's ExpiryDate as today plus this many days; with the default, a sample taken
    /// today expires 90 days from now.
    /// </summary>
    [ObservableProperty] private int _retentionDays = 90;

    /// <summary>
    /// Permission code the page base class checks before the page is used.
    /// </summary>
    public override string RequiredPermissionCode => "QC.INSPECTIONS.VIEW";

    /// <summary>
    /// Falls back to 0 when nobody is signed in, and that 0 is written into the user id fields of
    /// the sample and the inspection.
    /// </summary>
    private int CurrentUserId => _authService.CurrentUser?.Id ?? 0;

    private string CurrentUserName
    {
        get
        {
            User? u = _authService.CurrentUser;
            if (u is null) return "—";
            // Trim removes the space between the names when either one is empty; if both are
            // empty, the username is used, and "—" is used when there is no username either.
            string full = $"{u.FirstName} {u.LastName}".Trim();
            return string.IsNullOrWhiteSpace(full) ? (u.Username ?? "—") : full;
        }
    }

    /// <summary>Lot seçilince muayene ve şahit numune formunu varsayılanlara döndürür.</summary>
    partial void OnSelectedLotChanged(ProductionQcItem? value)
    {
        // Clearing the selection leaves the form as it is; storage location, condition and
        // retention days are never reset by a selection.
        if (value is null) return;
        // The sample unit follows the lot's unit, so a lot measured in pieces preselects its own
        // unit code instead of KG.
        SampleUnitCode = string.IsNullOrWhiteSpace(value.UnitCode) ? "KG" : value.UnitCode;
        SampleQuantity = 1m;
        QualityScore = 100m;
        ConditionalAccept = false;
        InspectionNotes = null;
    }

    public ProductionQualityViewModel(IDbContextFactory<CyriviaDbContext> contextFactory, IAuthService authService)
        : base("Üretim Kalite Kontrol", "Üretim çıktısı için şahit numune, muayene ve kalite onayı", "TestTube")
    {
        _contextFactory = contextFactory;
        _authService = authService;
    }

    /// <summary>
    /// Entry point for the page's first load; it only runs the same query as the refresh command.
    /// </summary>
    public Task InitializeAsync() => LoadDataAsync();

    [RelayCommand]
    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            // The list is read with AsNoTracking, so the displayed items are detached projections;
            // the commands reload the lot by LotId before changing it.
            await using CyriviaDbContext context = await _contextFactory.CreateDbContextAsync();

            // QC bekleyen üretim çıktıları = kaynağı üretim olan + henüz işlenmemiş
            // (NotTested), kullanılabilir miktarı olan lotlar.
            List<ProductionQcItem> pending = await context.InventoryLots
                .AsNoTracking()
                .Include(l => l.Product)
                .Include(l => l.Unit)
                .Include(l => l.Warehouse)
                .Where(l => l.SourceType == "Production"
                            && l.QualityStatus == QualityStatus.NotTested
                            && l.AvailableQuantity > 0)
                .OrderByDescending(l => l.ReceivedDate)
                .Select(l => new ProductionQcItem
                {
                    LotId = l.Id,
                    LotNumber = l.LotNumber,
                    ProductId = l.ProductId,
                    ProductCode = l.Product != null ? l.Product.ProductCode : "",
                    ProductName = l.Product != null ? l.Product.ProductName : "",
                    Quantity = l.AvailableQuantity,
                    UnitId = l.UnitId,
                    UnitCode = l.Unit != null ? l.Unit.UnitCode : "",
                    WarehouseName = l.Warehouse != null ? l.Warehouse.WarehouseName : "",
                    ManufacturingDate = l.ManufacturingDate,
                    ExpiryDate = l.ExpiryDate
                })
                .ToListAsync();

            // Both properties are set only after the query succeeds; on an exception the previous
            // list and count stay on screen next to the error.
            PendingLots = new ObservableCollection<ProductionQcItem>(pending);
            PendingCount = pending.Count;
        }
        catch (Exception ex)
        {
            SetError($"QC bekleyen üretim çıktıları yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task TakeSampleAndApproveAsync()
    {
        ProductionQcItem? item = SelectedLot;
        if (item == null) { SetError("Önce QC bekleyen bir üretim çıktısı seçin."); return; }
        // Checked before any database work, so a zero or negative sample amount stops approval
        // without opening a context.
        if (SampleQuantity <= 0m) { SetError("Şahit numune miktarı 0'dan büyük olmalı."); return; }

        try
        {
            IsLoading = true;
            ClearError();

            await using CyriviaDbContext ctx = await _contextFactory.CreateDbContextAsync();

            InventoryLot? lot = await ctx.InventoryLots.FirstOrDefaultAsync(l => l.Id == item.LotId);
            if (lot is null) { SetError("Lot bulunamadı (yenilenmiş olabilir)."); return; }
            // Re-checks the status from the database because the displayed list can be stale; a
            // lot already approved or rejected elsewhere is refused and the list is refreshed.
            if (lot.QualityStatus != QualityStatus.NotTested)
            {
                SetError("Bu lot zaten işlenmiş."); await LoadDataAsync(); return;
            }

            // The batch is found by matching the lot number against the batch number for the same
            // product; if none matches, approval still goes ahead and only the lot is updated.
            ProductionBatch? batch = await ctx.ProductionBatches
                .FirstOrDefaultAsync(b => b.BatchNumber == lot.LotNumber && b.ProductId == lot.ProductId);

            // Şahit numune ve muayene kaydı.
            int? orderId = batch?.ProductionOrderId ?? lot.SourceReferenceId;
            string? result = ConditionalAccept ? "CONDITIONAL" : "PASS";

            await CreateRetentionSampleAsync(ctx, lot, batch?.Id, orderId);
            // Runs before the quarantine transfer below, so the inspection records the available
            // amount as it was; for example, available 40 and quarantine 10 gives inspected 40 and
            // accepted 40.
            await CreateInspectionAsync(ctx, lot, batch?.Id, result, lot.AvailableQuantity, 0m);

            // Onay: karantinadaki miktar varsa kullanılabilir miktara aktarılır.
            if (lot.QuarantineQuantity > 0)
            {
                // Continuing that example, the lot ends with 50 available and 0 quarantined.
                lot.AvailableQuantity += lot.QuarantineQuantity;
                lot.QuarantineQuantity = 0m;
            }
            lot.QualityStatus = QualityStatus.Approved;
            ctx.InventoryLots.Update(lot);

            if (batch != null)
            {
                batch.QualityStatus = "Approved";
                batch.Status = "COMPLETED";
                ctx.ProductionBatches.Update(batch);
            }

            // The retention sample, the inspection, the lot and the batch changes are all written
            // by this single save.
            await ctx.SaveChangesAsync();

            // Doğrulama: kayıt gerçekten onaylandı mı?
            bool approved = await ctx.InventoryLots
                .AsNoTracking()
                .Where(l => l.Id == lot.Id)
                .Select(l => l.QualityStatus)
                .FirstOrDefaultAsync() == QualityStatus.Approved;

            // When the read-back status is not Approved, the command stops with an error and does
            // not reload the list.
            if (!approved)
            {
                SetError("Onay kaydedilemedi (lot hâlâ onaylı değil). " +
                         "Lütfen tekrar deneyin veya yöneticinize bildirin.");
                return;
            }

            SuccessMessage = $"Üretim çıktısı ONAYLANDI ✓  Lot {lot.LotNumber} " +
                             $"({(ConditionalAccept ? "şartlı kabul" : "kabul")}) " +
                             "— paketlemeye hazır. Şahit numune alındı.";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Onay sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task RejectAsync()
    {
        ProductionQcItem? item = SelectedLot;
        if (item == null) { SetError("Önce bir üretim çıktısı seçin."); return; }

        try
        {
            IsLoading = true;
            ClearError();

            await using CyriviaDbContext ctx = await _contextFactory.CreateDbContextAsync();

            InventoryLot? lot = await ctx.InventoryLots.FirstOrDefaultAsync(l => l.Id == item.LotId);
            if (lot is null) { SetError("Lot bulunamadı."); return; }
            if (lot.QualityStatus != QualityStatus.NotTested)
            {
                SetError("Bu lot zaten işlenmiş."); await LoadDataAsync(); return;
            }

            ProductionBatch? batch = await ctx.ProductionBatches
                .FirstOrDefaultAsync(b => b.BatchNumber == lot.LotNumber && b.ProductId == lot.ProductId);

            // The inspection is written while AvailableQuantity still holds the full amount, so
            // the whole available quantity is recorded as both inspected and rejected.
            await CreateInspectionAsync(ctx, lot, batch?.Id, "FAIL", 0m, lot.AvailableQuantity);

            // Available stock moves into quarantine; for example, available 40 and quarantine 10
            // become available 0 and quarantine 50.
            lot.QuarantineQuantity += lot.AvailableQuantity;
            lot.AvailableQuantity = 0m;
            lot.QualityStatus = QualityStatus.Rejected;
            ctx.InventoryLots.Update(lot);

            if (batch != null)
            {
                batch.QualityStatus = "Rejected";
                batch.Status = "REJECTED";
                ctx.ProductionBatches.Update(batch);
            }

            await ctx.SaveChangesAsync();

            SuccessMessage = $"Üretim çıktısı REDDEDİLDİ ✗  Lot {lot.LotNumber} " +
                             "karantinaya alındı (paketlemede kullanılamaz).";
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            SetError($"Reddetme sırasında hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task CreateRetentionSampleAsync(CyriviaDbContext ctx, InventoryLot lot,
        int? batchId, int? productionOrderId)
    {
        // The number prefix contains today's date, so the running counter starts again each day.
        string prefix = $"ŞN-{DateTime.Today:yyMMdd}-";
        // Counts only the samples already saved with today's prefix; samples added to the context
        // but not yet saved are not included.
        int dailyCount = await ctx.RetentionSamples.CountAsync(s => s.SampleNumber.StartsWith(prefix));
        // D3 pads the counter to three digits; with 4 samples already saved today, the new number
        // ends in 005.
        string sampleNumber = $"{prefix}{(dailyCount + 1):D3}";

        // The sample is only added to the context here; it is saved by the caller's
        // SaveChangesAsync together with the rest of the approval.
        ctx.RetentionSamples.Add(new Domain.Entities.Quality.RetentionSample
        {
            SampleNumber = sampleNumber,
            ProductionOrderId = productionOrderId,
            ProductionBatchId = batchId,
            ProductId = lot.ProductId,
            LotNumber = lot.LotNumber,
            SampleDate = DateTime.Now,
            Quantity = SampleQuantity,
            UnitCode = string.IsNullOrWhiteSpace(SampleUnitCode) ? "KG" : SampleUnitCode,
            StorageLocation = StorageLocation,
            StorageCondition = StorageCondition,
            RetentionDays = RetentionDays,
            ExpiryDate = DateTime.Today.AddDays(RetentionDays),
            Status = "Saklanıyor",
            TakenByName = CurrentUserName,
            TakenByUserId = CurrentUserId,
            IsChecked = true,
            CheckedDate = DateTime.Now,
            CheckedByUserId = CurrentUserId,
            CheckNotes = InspectionNotes,
            Notes = InspectionNotes
        });
    }

    /// <summary>
    /// Adds a completed final inspection in which the current user is recorded as both inspector
    /// and approver; the accepted and rejected amounts are passed in by the caller.
    /// </summary>
    private async Task CreateInspectionAsync(CyriviaDbContext ctx, InventoryLot lot,
        int? batchId, string resultCode, decimal accepted, decimal rejected)
    {
        string prefix = $"UQC-{DateTime.Today:yyMMdd}-";
        int dailyCount = await ctx.QualityInspections.CountAsync(q => q.InspectionNumber.StartsWith(prefix));
        // Built the same way as the sample number but counted in the inspections table, so the two
        // daily counters are independent of each other.
        string inspectionNumber = $"{prefix}{(dailyCount + 1):D3}";

        // InspectedQuantity is read from the lot at the moment this method runs, which is why both
        // callers call it before changing the lot's quantities.
        ctx.QualityInspections.Add(new Domain.Entities.Quality.QualityInspection
        {
            InspectionNumber = inspectionNumber,
            InspectionType = "FINAL",
            Status = "COMPLETED",
            PlannedDate = DateTime.Now,
            ActualDate = DateTime.Now,
            ProductId = lot.ProductId,
            InventoryLotId = lot.Id,
            ProductionBatchId = batchId,
            InspectedQuantity = lot.AvailableQuantity,
            AcceptedQuantity = accepted,
            RejectedQuantity = rejected,
            UnitId = lot.UnitId,
            SampleSize = SampleQuantity,
            Result = resultCode,
            QualityScore = QualityScore,
            InspectorId = CurrentUserId,
            ApprovedById = CurrentUserId,
            ApprovalDate = DateTime.Now,
            Notes = InspectionNotes
        });
    }
}
