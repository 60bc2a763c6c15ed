/*
 * Loads the quality tab for one goods receipt. A single no-tracking query reads the receipt's
 * active, non-deleted inspection orders together with their active parameter rows, and turns them
 * into display groups with text labels. The groups are published through QualityOrders and
 * HasQualityData. When a photo service is present and quality photos may be viewed, each group's
 * photos are then fetched and converted in the background. A photo failure for one order is
 * swallowed, so the remaining orders still get their photos.
 */
using System.Collections.ObjectModel;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Purchasing;

/// <summary>
/// "Giriş Kaydı Detayı" → Kalite sekmesi: giriş kaydına bağlı kontrol
/// emirlerinin kalite sonuçları.
/// </summary>
public partial class GoodsReceiptDetailViewModel : PageViewModel
{
    /// <summary>
    /// Rebuilds the whole quality list on each call. The existing collection is replaced, not
    /// merged.
    /// </summary>
    private async Task LoadQualityAsync()
    {
        // A new context is created for this load and disposed when the method returns.
        using var context = _contextFactory.CreateDbContext();
        // The projection pulls only the needed columns. Ordering by OrderDate and then Id keeps
        // the order stable when dates tie, and parameters are ordered the same way by Sequence. A
        // missing Product yields empty code and name strings rather than null.
        var orders = await context.InspectionOrders
            .AsNoTracking()
            .Where(o => o.GoodsReceiptId == ReceiptId && o.IsActive && !o.IsDeleted)
            .OrderBy(o => o.OrderDate).ThenBy(o => o.Id)
            .Select(o => new
            {
                Id = o.Id,
                OrderNumber = o.OrderNumber,
                Status = o.Status,
                Result = o.Result,
                OrderDate = o.OrderDate,
                ActualEndDate = o.ActualEndDate,
                LotNumber = o.LotNumber,
                BatchNumber = o.BatchNumber,
                Notes = o.Notes,
                AcceptedQuantity = o.AcceptedQuantity,
                RejectedQuantity = o.RejectedQuantity,
                ProductCode = o.Product != null ? o.Product.ProductCode : "",
                ProductName = o.Product != null ? o.Product.ProductName : "",
                Params = o.Details.Where(d => d.IsActive && !d.IsDeleted)
                    .OrderBy(d => d.Sequence).ThenBy(d => d.Id)
                    .Select(d => new
                    {
                        ParameterName = d.ParameterName,
                        MinValue = d.MinValue,
                        MaxValue = d.MaxValue,
                        ActualValue = d.ActualValue,
                        UnitOfMeasure = d.UnitOfMeasure,
                        Result = d.Result,
                        IsCriticalControl = d.IsCriticalControl
                    })
                    .ToList()
            })
            .ToListAsync();

        // Mapping runs in memory after the query. LotNumber falls back to BatchNumber only when
        // LotNumber is null. Limit, result and status texts come from the helper methods.
        var list = orders.Select(r => new ReceiptQualityGroup
        {
            InspectionOrderId = r.Id,
            OrderNumber = r.OrderNumber,
            StatusText = InspectionDurumMetni(r.Status),
            Result = r.Result,
            ResultText = InspectionSonucMetni(r.Result),
            ProductCode = r.ProductCode,
            ProductName = r.ProductName,
            LotNumber = r.LotNumber ?? r.BatchNumber,
            OrderDate = r.OrderDate,
            ActualEndDate = r.ActualEndDate,
            Notes = r.Notes,
            AcceptedQuantity = r.AcceptedQuantity,
            RejectedQuantity = r.RejectedQuantity,
            Params = new ObservableCollection<ReceiptQualityParam>(r.Params.Select(p =>
                new ReceiptQualityParam(
                    p.ParameterName,
                    LimitMetni(p.MinValue, p.MaxValue, p.UnitOfMeasure),
                    p.ActualValue,
                    p.UnitOfMeasure,
                    InspectionSonucMetni(p.Result),
                    ParametreDurumTuru(p.Result, p.ActualValue),
                    p.IsCriticalControl)))
        }).ToList();

        // The collection is assigned before any photos load, so groups appear first and photos
        // fill in later. HasQualityData is true only when at least one order was found.
        QualityOrders = new ObservableCollection<ReceiptQualityGroup>(list);
        HasQualityData = list.Count > 0;

        if (_photoService is not null && CanViewQualityPhotos)
        {
            foreach (var grup in list)
            {
                try
                {
                    // Photos are requested one order at a time, in list order.
                    var photos = await _photoService.GetPhotosAsync(grup.InspectionOrderId);
                    // A failed result, null data or an empty list all skip to the next order.
                    if (!photos.IsSuccess || photos.Data is null || photos.Data.Count == 0)
                    {
                        continue;
                    }
                    // Tiff/büyük foto ileride pahalı decode edilebilir diye
                    // off-thread olmadan her birinde UI donması yazmak yerine
                    // hepsini TEK off-thread Task'ta decode et.
                    var source = photos.Data;
                    // ToList forces every conversion to run inside Task.Run. Each item is built
                    // with HasImage set to true.
                    var items = await Task.Run(() => source.Select(p => QualityPhotoMapper.ToItem(new CYRIVIA.Application.Interfaces.Quality.QualityPhotoInfo
                    {
                        Id = p.Id, InspectionOrderId = p.InspectionOrderId, FileName = p.FileName, Description = p.Description,
                        DeviceName = p.DeviceName, UploadedAt = p.UploadedAt, CapturedAt = p.CapturedAt, FileSize = p.FileSize,
                        HasImage = true, LegacyFilePath = p.LegacyFilePath, Thumbnail = p.ThumbnailData
                    })).ToList());
                    foreach (var item in items)
                    {
                        // Items are added after the background task has finished, outside its
                        // delegate.
                        grup.Photos.Add(item);
                    }
                    // Called once per group, after all of that group's items have been added.
                    grup.NotifyPhotos();
                }
                catch
                {
                    // tek bir kontrol için foto servisi hata verirse diğerlerini etkilemeyelim
                }
            }
        }
    }
}
