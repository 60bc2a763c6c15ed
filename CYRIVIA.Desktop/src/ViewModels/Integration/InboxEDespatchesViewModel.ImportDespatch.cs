/*
 * Prepares the import dialog for the selected incoming despatch note. It rejects a missing or
 * already imported note and hands self-transfer notes to their own flow. Otherwise it loads active
 * warehouses, resolves the sender's business partner by tax number and fetches the line detail
 * from the despatch service. It then runs product matching and fills the modal's line, order and
 * receipt collections. Return mode is set first because it changes both the partner ranking and
 * whether order and receipt options load. The partner is resolved before matching because
 * MatchProductsAsync takes the supplier id.
 */
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Services.Gartevia;

namespace CYRIVIA.Desktop.ViewModels.Integration;

public partial class InboxEDespatchesViewModel : PageViewModel
{
    /// <summary>
    /// Seçili irsaliyeyi içeri aktarma: iade modu tespiti + varsayılan depo +
    /// transfer akışı eşleştirmesi + kalem detayı + ürün eşleştirme + sipariş/mal kabul yükleme.
    /// </summary>
    private async Task ImportDespatchAsync()
    {
        // Precondition: without a selected note nothing is touched and the loading flag is never
        // set.
        if (SelectedDespatch == null)
        {
            SetError("Lütfen bir irsaliye seçiniz!");
            return;
        }

        // Return mode is set before the self-transfer check, so a self-transfer note always runs
        // with return mode off.
        IsReturnImportMode = string.Equals(
            SelectedDespatch.SenderKind, SenderKindReturn, StringComparison.OrdinalIgnoreCase);

        // Transfer (kendi şubemize) — ayrı akış
        if (string.Equals(SelectedDespatch.SenderKind, SenderKindSelfTransfer,
                StringComparison.OrdinalIgnoreCase))
        {
            // The self-transfer flow owns its own loading and modal state, so none of the steps
            // below run for such notes.
            await SelfTransferImportFlowAsync();
            return;
        }

        // Every early return inside this block still passes through finally, so IsLoading is
        // always reset.
        try
        {
            IsLoading = true;
            ClearError();
            string uuid = SelectedDespatch.Uuid;
            if (string.IsNullOrEmpty(uuid))
            {
                SetError("İrsaliye UUID bulunamadı!");
                return;
            }

            // Guards against duplicates by UUID: a note already imported stops here before any
            // database or service work.
            if (await _importService.IsDespatchImportedAsync(uuid))
            {
                SetError("Bu irsaliye daha önce sisteme aktarılmış!");
                return;
            }

            ImportSupplierName = SelectedDespatch.TargetTitle;
            ImportNoteNumber = SelectedDespatch.DespatchNumber;
            // A missing despatch date leaves ImportNoteDate null rather than an empty string.
            ImportNoteDate = SelectedDespatch.DespatchDate?.ToString("dd.MM.yyyy");

            // One context serves both the warehouse and partner queries and is disposed when the
            // method ends.
            using var context = await _contextFactory.CreateDbContextAsync();

            Warehouses = new ObservableCollection<WarehouseSelectItem>(
                await context.Set<CYRIVIA.Domain.Entities.MDM.Warehouse>()
                    .Where(w => w.IsActive && !w.IsDeleted)
                    .OrderBy(w => w.WarehouseName)
                    .Select(w => new WarehouseSelectItem { Id = w.Id, Name = w.WarehouseName })
                    .AsNoTracking()
                    .ToListAsync());

            // Keeps the earlier warehouse choice if it is still active. For example, a previous Id
            // 5 that is no longer listed falls back to the first warehouse by name. An empty list
            // leaves SelectedWarehouseId unchanged.
            if (Warehouses.Count > 0)
                SelectedWarehouseId = Warehouses.Any(w => w.Id == SelectedWarehouseId)
                    ? SelectedWarehouseId : Warehouses[0].Id;

            int? supplierId = null;
            int? branchPartnerId = null;
            string? branchName = null;
            // With no tax number, supplierId stays null, so matching runs without a supplier and
            // the status turns red.
            if (!string.IsNullOrEmpty(SelectedDespatch.TargetVknTckn))
            {
                var partners = await context.BusinessPartners
                    .Where(bp => bp.TaxNumber == SelectedDespatch.TargetVknTckn
                                 && bp.IsActive && !bp.IsDeleted)
                    .Select(bp => new { bp.Id, bp.CompanyName, bp.ParentCustomerId, bp.PartnerType })
                    .AsNoTracking()
                    .ToListAsync();

                // Partner ranking: in return mode, customer partners sort first;
                // otherwise that key is false for every row and has no effect. Among equals, rows
                // without a parent come before branch rows, then the lowest Id wins, so duplicate
                // tax numbers resolve the same way each time.
                var best = partners
                    .OrderByDescending(p => IsReturnImportMode &&
                              (p.PartnerType == BusinessPartnerType.Customer
                            || p.PartnerType == BusinessPartnerType.Both))
                    .ThenBy(p => p.ParentCustomerId != null)
                    .ThenBy(p => p.Id)
                    .FirstOrDefault();

                // When the best row is a branch, its Id and name are kept for branch resolution
                // and the parent becomes the supplier. For example, branch Id 42 with parent 7
                // gives branchPartnerId 42 and supplierId 7. The parent is looked up in the
                // fetched list first, then by a query that filters only on deletion. If no parent
                // is found, the branch Id itself becomes the supplier.
                if (best != null && best.ParentCustomerId != null)
                {
                    int anaId = best.ParentCustomerId.Value;
                    branchPartnerId = best.Id;
                    branchName = best.CompanyName;
                    var anaMatch = partners.FirstOrDefault(p => p.Id == anaId)
                        ?? await context.BusinessPartners
                            .Where(bp => bp.Id == anaId && !bp.IsDeleted)
                            .Select(bp => new { bp.Id, bp.CompanyName, bp.ParentCustomerId, bp.PartnerType })
                            .AsNoTracking()
                            .FirstOrDefaultAsync();
                    if (anaMatch != null) best = anaMatch;
                }

                if (best != null)
                    supplierId = best.Id;
            }

            var detailResult = await _despatchService
                .GetInboxDespatchDetailAsync(uuid);
            // A failed call or null data yields an empty line list, which the placeholder step
            // below then fills.
            var despatchLines = detailResult.IsSuccess && detailResult.Data != null
                ? detailResult.Data.Lines : new List<IncomingLineItem>();
            // Stored for later steps, and null whenever the detail call failed.
            _importDespatchDetail = detailResult.IsSuccess ? detailResult.Data : null;
            // Only non-blank detail values overwrite the vehicle and driver fields, so values
            // already on the header survive empty detail fields.
            if (detailResult.IsSuccess && detailResult.Data != null)
            {
                if (!string.IsNullOrWhiteSpace(detailResult.Data.VehiclePlate))
                    SelectedDespatch.VehiclePlate = detailResult.Data.VehiclePlate;
                if (!string.IsNullOrWhiteSpace(detailResult.Data.EffectiveDriver))
                    SelectedDespatch.DriverName = detailResult.Data.EffectiveDriver;
                if (!string.IsNullOrWhiteSpace(detailResult.Data.TrailerPlate))
                    SelectedDespatch.TrailerPlate = detailResult.Data.TrailerPlate;
                if (!string.IsNullOrWhiteSpace(detailResult.Data.DriverTcNo))
                    SelectedDespatch.DriverTcNo = detailResult.Data.DriverTcNo;
            }
            // The sender name prefers the detail's SenderName and falls back to the header's
            // TargetTitle.
            await ResolveBranchForImportAsync(supplierId,
                _importDespatchDetail?.SenderName ?? SelectedDespatch.TargetTitle,
                branchPartnerId: branchPartnerId,
                branchName: branchName);

            // A placeholder line ensures the modal always shows at least one row, using the UN/ECE
            // unit code C62 for a single unit.
            if (despatchLines.Count == 0)
            {
                despatchLines.Add(new IncomingLineItem
                {
                    LineNumber = 1,
                    ProductName = $"İrsaliye: {SelectedDespatch.DespatchNumber} (Kalem detayı alınamadı)",
                    UnitCode = "C62"
                });
            }

            var matchResults = await _importService.MatchProductsAsync(despatchLines, supplierId);

            // Both collections are cleared so nothing from a previous import remains;
            // _convertedLines is not refilled here.
            ImportLines.Clear();
            _convertedLines.Clear();
            foreach (var m in matchResults)
            {
                // An unmatched line gets BaseUnitId 0 and IsMatched false, and any match type
                // other than Auto or Manual is shown as not matched.
                ImportLines.Add(new ProductMatchLineVM
                {
                    LineNumber = m.LineNumber,
                    SupplierProductCode = m.SourceLine.SellerProductCode ?? "",
                    ProductName = m.SourceLine.ProductName,
                    Quantity = m.SourceLine.Quantity,
                    UnitCode = m.SourceLine.UnitCode,
                    UnitPrice = m.SourceLine.UnitPrice,
                    LineTotal = m.SourceLine.LineTotal,
                    MatchedProductId = m.MatchedProductId,
                    MatchedProductCode = m.MatchedProductCode,
                    MatchedProductName = m.MatchedProductName,
                    BaseUnitId = m.MatchedUnitId ?? 0,
                    MatchType = m.MatchType == ProductMatchType.Auto ? "Otomatik" :
                                m.MatchType == ProductMatchType.Manual ? "Manuel" : "Eşleşmedi",
                    IsMatched = m.MatchedProductId.HasValue,
                    Candidates = new ObservableCollection<ProductSearchItem>(
                        m.Candidates.Select(c => new ProductSearchItem
                        {
                            Id = c.ProductId,
                            ProductCode = c.ProductCode,
                            ProductName = c.ProductName,
                            GTIN = c.GTIN,
                            BaseUnitId = c.BaseUnitId ?? 0,
                            ListPrice = c.ListPrice,
                            Score = c.Score,
                            IsCandidate = true,
                            MasterProductName = c.MasterProductName
                        })),
                    HasCandidates = m.Candidates.Count > 0
                });
            }

            // Runs only after ImportLines is fully built, because the counts are taken from it.
            UpdateImportMatchCounts();
            // 0 stands for no resolved supplier in later steps.
            _importSupplierId = supplierId ?? 0;

            // A return note is imported as a return goods receipt, so order and receipt choices
            // are cleared rather than loaded.
            if (IsReturnImportMode)
            {
                ImportOrderOptions.Clear();
                ImportReceiptOptions.Clear();
                SelectedImportOrder = null;
                SelectedImportReceipt = null;
                ImportStatusMessage = supplierId.HasValue
                    ? $"Müşteri eşleşti: {SelectedDespatch.TargetTitle} — İADE MAL KABULÜ olarak aktarılacak."
                    : "Müşteri VKN ile eşleştirilemedi!";
            }
            else
            {
                await LoadOrderOptionsAsync();
                // Receipt options are keyed to the despatch date, or today when the note has none.
                await LoadReceiptOptionsAsync(SelectedDespatch.DespatchDate ?? DateTime.Today);
                ImportStatusMessage = supplierId.HasValue
                    ? $"Satıcı eşleşti: {SelectedDespatch.TargetTitle}"
                    : "Satıcı VKN ile eşleştirilemedi!";
            }

            // Green means the partner was resolved by tax number and red means it was not, in both
            // modes.
            ImportStatusColor = supplierId.HasValue ? "#43A047" : "#E53935";
            ImportIsProcessing = false;
            // The modal opens last so it sees the filled data, and never after an early return or
            // an exception.
            IsImportModalOpen = true;
        }
        catch (Exception ex)
        {
            // On failure only the exception message is shown and the import modal stays closed.
            SetError($"İçeri aktarma hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }
}
