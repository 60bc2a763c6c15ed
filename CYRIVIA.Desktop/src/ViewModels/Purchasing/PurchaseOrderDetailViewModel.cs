/*
 * Loads one purchase order for read-only display. InitializeAsync fetches the header with its
 * supplier, delivery warehouse, lines (each with product and unit) and goods receipts in one
 * untracked query. It then exposes sorted copies through Order, Lines and Receipts and renames the
 * page after the order number.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>Bir satın alma siparişinin başlığı, kalemleri ve mal kabulleri (salt okunur).</summary>
public partial class PurchaseOrderDetailViewModel : PageViewModel
{
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;

    public PurchaseOrderDetailViewModel(IDbContextFactory<CyriviaDbContext> contextFactory)
        : base("Sipariş Detayı", "Satın alma siparişi", "Purchasing")
    {
        _contextFactory = contextFactory;
    }

    [ObservableProperty] private PurchaseOrder? _order;
    [ObservableProperty] private List<PurchaseOrderDetail> _lines = new();
    [ObservableProperty] private List<GoodsReceipt> _receipts = new();

    public async Task InitializeAsync(int orderId)
    {
        await using var context = await _contextFactory.CreateDbContextAsync();
        // Details is included twice because each ThenInclude path can branch to only one child
        // navigation; the two paths load both Product and Unit on every line.
        Order = await context.PurchaseOrders.AsNoTracking()
            .Include(o => o.Supplier).Include(o => o.DeliveryWarehouse)
            .Include(o => o.Details).ThenInclude(d => d.Product)
            .Include(o => o.Details).ThenInclude(d => d.Unit)
            .Include(o => o.GoodsReceipts)
            .FirstOrDefaultAsync(o => o.Id == orderId);
        // An unknown id leaves Lines, Receipts and the title as they were; only the error is
        // shown.
        if (Order == null)
        {
            ErrorMessage = "Sipariş bulunamadı.";
            return;
        }
        Lines = Order.Details.OrderBy(d => d.LineNumber).ToList();
        Receipts = Order.GoodsReceipts.OrderBy(r => r.Id).ToList();
        PageTitle = Title = "Sipariş " + Order.OrderNumber;
    }
}
