/*
 * Builds the read-only list for the system admin document types page. The fixed set from
 * DocumentTypes.GetAll() is joined in memory with a per-type count of active code sequences read
 * from the database. Each type becomes a DocumentTypeDisplayItem carrying its code, its text, an
 * icon chosen by code and that count. The items fill the bound collection along with three summary
 * counters. Loading starts from the constructor, IsLoading brackets it, and any exception becomes
 * a page error through SetError.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.EntityFrameworkCore;
using MahApps.Metro.IconPacks;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Desktop.ViewModels.SysAdmin;

/// <summary>
/// Document Types ViewModel - Belge tipleri listesi
/// </summary>
public partial class DocumentTypesViewModel : PageViewModel
{
    /// <summary>
    /// Each load creates its own short-lived context, which is disposed when LoadDataAsync
    /// finishes.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    [ObservableProperty]
    private ObservableCollection<DocumentTypeDisplayItem> _documentTypeList = new();

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _withSequenceCount;

    [ObservableProperty]
    private int _withoutSequenceCount;

    public override string RequiredPermissionCode => "SYS.DOCTYPES.VIEW";

    public DocumentTypesViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Belge Tipleri", "Sistemde kullanılan belge tiplerinin listesi", "FileDocumentOutline")
    {
        _contextFactory = contextFactory;
        // Not awaited: the constructor returns while the query runs, and failures are caught
        // inside LoadDataAsync and reported through SetError rather than thrown here.
        LoadDataAsync();
    }

    private async Task LoadDataAsync()
    {
        try
        {
            IsLoading = true;

            await using var db = await _contextFactory.CreateDbContextAsync();

            // CodeSequence'lerdeki DocumentType'ları GroupBy ile grupla (deterministik)
            var sequenceCounts = await db.CodeSequences
                .Where(s => s.IsActive)
                .GroupBy(s => s.DocumentType)
                .Select(g => new { DocumentType = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.DocumentType, x => x.Count);

            // Types with no active sequence are absent from the dictionary and get 0. Grouping in
            // the query makes each key unique, so ToDictionaryAsync never sees a duplicate key.
            var displayItems = DocumentTypes.GetAll()
                .Select(t => new DocumentTypeDisplayItem
                {
                    Code = t.Value,
                    Name = t.Text,
                    Icon = GetIconForDocumentType(t.Value),
                    SequenceCount = sequenceCounts.TryGetValue(t.Value, out var cnt) ? cnt : 0
                })
                .ToList();

            // The list is cleared only after the query has succeeded, so a failed load leaves the
            // previous items on screen.
            DocumentTypeList.Clear();
            foreach (var item in displayItems)
            {
                DocumentTypeList.Add(item);
            }
            OnPropertyChanged(nameof(DocumentTypeList));

            TotalCount = displayItems.Count;
            // Counts are never negative, so these two always sum to TotalCount; for example, 17
            // types with 5 having active sequences give 5 and 12.
            WithSequenceCount = displayItems.Count(i => i.SequenceCount > 0);
            WithoutSequenceCount = displayItems.Count(i => i.SequenceCount == 0);
        }
        catch (Exception ex)
        {
            SetError($"Veri yüklenirken hata: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static PackIconMaterialKind GetIconForDocumentType(string documentType)
    {
        // Codes are matched exactly and case-sensitively, and any other code gets the same icon as
        // the page itself.
        return documentType switch
        {
            "PriceList" => PackIconMaterialKind.CurrencyUsd,
            "ProductList" => PackIconMaterialKind.FormatListBulleted,
            "Product" => PackIconMaterialKind.Package,
            "Customer" => PackIconMaterialKind.AccountGroup,
            "Supplier" => PackIconMaterialKind.TruckCheck,
            "SalesOrder" => PackIconMaterialKind.CartOutline,
            "PurchaseOrder" => PackIconMaterialKind.Cart,
            "DeliveryNote" => PackIconMaterialKind.TruckDelivery,
            "SalesInvoice" => PackIconMaterialKind.ReceiptText,
            "PurchaseInvoice" => PackIconMaterialKind.Receipt,
            "ProductionOrder" => PackIconMaterialKind.Factory,
            "Warehouse" => PackIconMaterialKind.Warehouse,
            "StockTransfer" => PackIconMaterialKind.SwapHorizontal,
            "Batch" => PackIconMaterialKind.PackageVariant,
            "Lot" => PackIconMaterialKind.Barcode,
            "Contract" => PackIconMaterialKind.FileSign,
            "Quotation" => PackIconMaterialKind.FileEdit,
            _ => PackIconMaterialKind.FileDocumentOutline
        };
    }
}

/// <summary>
/// Belge tipi görüntüleme sınıfı
/// </summary>
public class DocumentTypeDisplayItem
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public PackIconMaterialKind Icon { get; set; }
    public int SequenceCount { get; set; }
}
