using System.Collections.ObjectModel;
using System.Windows;
using CYRIVIA.Desktop.Properties;
using CYRIVIA.Desktop.Utilities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Shared;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Terminology;
using Microsoft.EntityFrameworkCore;
using ZXing;
using ZXing.Common;
using ZXing.Rendering;
using MahApps.Metro.IconPacks;
using static CYRIVIA.Desktop.Utilities.BackgroundTaskRunner;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.Accounting;
using Microsoft.Win32;
using CYRIVIA.Desktop.Utilities.Windowing;
using System.Windows.Controls;
using CYRIVIA.Desktop.ViewModels.MDM.Edit;
using CYRIVIA.Domain.Enums.ConfigurationString;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.MDM;

public partial class ProductDetailViewModel : PageViewModel
{
    /// <summary>
    /// Lists this product's 50 newest sales order lines, newest order date first, replacing
    /// whatever RecentOrders held before.
    /// </summary>
    private async Task LoadRecentSalesHistoryAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Truy vấn dữ liệu
        var rawData = await context.SalesOrderDetails
            .Include(d => d.SalesOrder)
                .ThenInclude(o => o!.Customer)
            .Where(d => d.ProductId == ProductId)
            .OrderByDescending(d => d.SalesOrder!.OrderDate)
            .Take(50)
            .AsNoTracking()
            .Select(d => new {
                d.SalesOrder!.OrderNumber,
                d.SalesOrder.OrderDate,
                CustomerName = d.SalesOrder.Customer!.CompanyName,
                d.OrderedQuantity,
                d.ShippedQuantity,
                d.SalesOrder.Status
            })
            .ToListAsync();

        // Map sang ProductOrderItem (MDM DTO)
        var historyList = rawData.Select(d => new ProductOrderItem
        {
            OrderNumber = d.OrderNumber!,
            OrderDate = d.OrderDate,
            CustomerName = d.CustomerName!,
            OrderedQuantity = d.OrderedQuantity,
            ShippedQuantity = d.ShippedQuantity,
            Status = SalesOrderStatusText.Coz(d.Status)
        }).ToList();

        // Cập nhật UI
        RecentOrders.Clear();
        // Items are added one by one so bound views receive an Add notification for each row; the
        // collection is cleared first so a reload never stacks a second copy.
        foreach (var item in historyList) RecentOrders.Add(item);
    }

    /// <summary>
    /// Lists the 20 newest packets for this product whose task card is Done, with task, operator
    /// and packaging unit details.
    /// </summary>
    private async Task LoadPackagingHistoryAsync()
    {
        await using var context = await _contextFactory.CreateDbContextAsync();

        // Flattening logic:
        // 1. Include Details (Theo Task Card)
        // 2. From Details -> Packets (TaskPacket)
        // 3. Where Packet UnitId == This Product Id
        // 4. Where Status == Done
        // 5. Select Packet + Header Info
        //
        // Đề xuất trải bằng: Lấy danh sách Packets (Lô thành phẩm) chứ không phải Details
        // Vì Packet đại diện cho 1 phiếu đóng gói hoàn chỉnh.
        // Nếu lấy Detail thì nó là Target của Packet, không phải nguồn.

        var query = context.TaskPackets
            .Include(p => p.TaskCard)
                .ThenInclude(c => c!.TargetProductFinished)
                    .ThenInclude(f => f!.Unit) // Để lấy Unit Name
            .Where(p => p.UnitId == ProductId && p.TaskCard!.Status == TaskCardStatus.Done)
            .OrderByDescending(p => p.CreatedAt)
            .Take(20)
            .AsNoTracking()
            .Select(p => new PackagingHistoryItem
            {
                PacketCode = p.Code,
                PackDate = p.CreatedAt,
                
                TaskCode = p.TaskCard!.Code, // e.g. "F200313"
                PerformerName = p.TaskCard.Operator!.FullName,
                
                Quantity = p.Quantity,
                
                // Lấy bao bì từ công đoạn của Lệnh
                PackagingName = p.TaskCard.TargetProductFinished!.Unit!.Name,
                PackagingCode = p.TaskCard.TargetProductFinished!.UnitId.ToString()
            });

        // Filtering, ordering and the 20-row limit all run in the database; only the projected
        // fields are fetched, so the Include chain only shapes what the query joins.
        var historyList = await query.ToListAsync();

        // Same clear-then-refill pattern, so calling this again yields the latest 20 rows and
        // never duplicates them.
        PackagingHistory.Clear();
        foreach (var item in historyList) PackagingHistory.Add(item);
    }

    [RelayCommand]
    private async Task AttachImage()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Chọn hình ảnh sản phẩm",
            Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.gif"
        };

        if (dialog.ShowDialog() == true)
        {
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // New images go after the current highest DisplayOrder, so orders 1, 2, 5 give the
                // next image 6; an empty list starts at 1.
                int currentMaxOrder = ProductImages.Count > 0 ? ProductImages.Max(x => x.DisplayOrder) : 0;
                var newImg = new ProductImageDisplay
                {
                    FilePath = dialog.FileName,
                    IsPrimary = ProductImages.Count == 0,
                    DisplayOrder = currentMaxOrder + 1
                };
                // The image only joins the in-memory collection here; it is not saved to the
                // database in this method.
                ProductImages.Add(newImg);
                
                // Update primary image if this is the first image
                if (ProductImages.Count == 1)
                {
                    // Only the first image becomes primary, and the primary display refreshes only
                    // then; later additions leave the current primary alone.
                    UpdatePrimaryImage();
                }
            });
            return;
        }
        
        // With a cancelled dialog, nothing changes and the command completes without work.
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task PreviewImage(object parameter)
    {
        // Yielding first lets the command return to its caller before the preview window is built.
        await Task.Yield(); // Chạy async để không block UI thread

        if (parameter is not ProductImageDisplay img) return;

        // 1. Tạo DocumentViewerWindow
        var previewWin = DocumentViewer.CreateWindow(img.FilePath, $"Xem trước hình ảnh - {img.DisplayOrder}");

        // 2. Đăng ký sự kiện xóa để đồng bộ
        // Khi user bấm xóa bên trong cửa sổ Preview, nó sẽ báo về đây
        previewWin.Deleted += async (s, e) =>
        {
            // Xóa khỏi DB/Collection trong ViewModel
            DeleteImageCommand.Execute(img);

            // Đóng cửa sổ preview sau khi xóa
            if (previewWin.IsLoaded) previewWin.Close();
        };

        // The Deleted handler captures img and previewWin, so a deletion inside the preview
        // removes exactly the image shown and then closes that window if it is still loaded.
        ShowWindow.As(previewWin);
    }
}
