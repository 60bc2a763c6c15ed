/*
 * Builds the stop-grouped item grid for a dispatch list detail page and runs the page's commands.
 * KalemGruplariniKur groups item DTOs by stop key into DispatchItemGroup objects, links each item
 * back to its group, and passes the items to KalemGorunumunuKur, which builds a ListCollectionView
 * grouped on that link and sorted by route order, then product name.
 * KalemSirasiniDuraklaraGoreTazele copies fresh stop orders from RoutePoints onto the existing
 * groups and rebuilds the view. The commands navigate through a MainViewModel resolved from the
 * service provider, save edited draft quantities per delivery note, or apply a confirmed stock
 * decision; both writes reload the page with InitializeAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Interfaces;
using CYRIVIA.Shared.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchListDetailViewModel : PageViewModel
{
    /// <summary>
    /// Called with the loaded items; RoutePoints must already be filled, since stop orders and
    /// StopCount are read from it. ItemGroups may still be null on first load, giving an empty
    /// expanded-state map.
    /// </summary>
    private void KalemGruplariniKur(List<DispatchDetailItemDto> kalemler)
    {
        // Yeniden yüklemede grupların açık/kapalı durumunu koru.
        var acikDurumlari = ItemGroups?.ToDictionary(g => g.StopKey, g => g.IsExpanded)
                            ?? new Dictionary<int, bool>();
        // A stop's order is the smallest RouteOrder among its route points, e.g. points with
        // orders 5 and 3 for the same stop give 3.
        var stopSiralari = RoutePoints
            .GroupBy(p => p.StopKey)
            .ToDictionary(g => g.Key, g => g.Min(p => p.RouteOrder));

        var gruplar = new List<DispatchItemGroup>();
        foreach (var grup in kalemler.GroupBy(i => i.StopKey))
        {
            var ilk = grup.First();
            var orderNumbers = grup.Select(i => i.OrderNumber)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct()
                .OrderBy(s => s)
                .ToList();
            var salesOrderIds = grup.Select(i => i.SalesOrderId)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            // The dominant status is the most frequent one; a tie goes to the lower enum value,
            // e.g. two Prepared and two Loaded items pick whichever has the smaller numeric value.
            var dominant = grup
                .GroupBy(i => i.ItemStatus)
                .OrderByDescending(x => x.Count())
                .ThenBy(x => (int)x.Key)
                .First().Key;

            int routeOrder;
            // A stop with no route point falls back to the RouteOrder of its first item.
            routeOrder = stopSiralari.TryGetValue(grup.Key, out var stopOrder) ? stopOrder : ilk.RouteOrder;

            // Groups seen before keep their open or closed state; new stops start expanded.
            var expanded = !acikDurumlari.TryGetValue(grup.Key, out var wasOpen) || wasOpen;
            // SingleSalesOrderId is set only when exactly one positive order id exists, else 0.
            // Three distinct order numbers give the summary "3 sipariş". PreparedCount also counts
            // Loaded and Delivered items, since they have passed preparation.
            var grupVm = new DispatchItemGroup
            {
                StopKey = grup.Key,
                RouteOrder = routeOrder,
                CustomerId = ilk.CustomerId,
                CustomerName = ilk.CustomerName,
                BranchName = ilk.BranchName,
                SingleSalesOrderId = salesOrderIds.Count == 1 ? salesOrderIds[0] : 0,
                OrderSummary = orderNumbers.Count switch
                {
                    0 => "",
                    1 => orderNumbers[0],
                    _ => $"{orderNumbers.Count} sipariş"
                },
                OrderTooltip = orderNumbers.Count > 0
                    ? string.Join(" · ", orderNumbers)
                    : "Bu duraktaki kalemler bir siparişe bağlı değil.",
                ItemCount = grup.Count(),
                PreparedCount = grup.Count(i =>
                    i.ItemStatus == DispatchItemStatus.Prepared ||
                    i.ItemStatus == DispatchItemStatus.Loaded ||
                    i.ItemStatus == DispatchItemStatus.Delivered),
                QuantitySummary = MiktarOzeti(grup),
                DominantStatus = dominant,
                DominantStatusText = GetItemStatusText(dominant),
                HasMixedStatus = grup.Any(i => i.ItemStatus != dominant),
                IsExpanded = expanded
            };
            // The Grup back-reference is the property the collection view groups on, and the
            // status badge appears only on items that differ from the group's dominant status.
            foreach (var i in grup)
            {
                i.Grup = grupVm;
                i.ShowStatusBadge = i.ItemStatus != dominant;
            }
            gruplar.Add(grupVm);
        }

        // A new collection is assigned instead of mutating the old one, so bindings receive the
        // reordered groups at once.
        ItemGroups = new ObservableCollection<DispatchItemGroup>(gruplar.OrderBy(x => x.RouteOrder));
        StopCount = RoutePoints.Count;
        // Lot columns appear when any item carries lot info, or whenever the list status is
        // anything other than Draft, Confirmed or Cancelled.
        ShowLotColumns = kalemler.Any(i => i.HasLotInfo) ||
                         (Status != DispatchListStatus.Draft
                          && Status != DispatchListStatus.Confirmed
                          && Status != DispatchListStatus.Cancelled);
        TotalQuantitySummary = MiktarOzeti(kalemler);
        KalemGorunumunuKur(kalemler);
    }

    /// <summary>Kalemler gridini durak sırası ve ürün adına göre kurar; kalemler durak grubuna göre gruplanır.</summary>
    private void KalemGorunumunuKur(IEnumerable<DispatchDetailItemDto> kalemler)
    {
        // Items without a group fall back to their own RouteOrder. Because grouping follows the
        // first appearance of each group, this sort also fixes the order of the group headers.
        var sirali = kalemler
            .OrderBy(i => i.Grup?.RouteOrder ?? i.RouteOrder)
            .ThenBy(i => i.ProductName)
            .ToList();

        DetailItems = new ObservableCollection<DispatchDetailItemDto>(sirali);
        var view = new ListCollectionView(DetailItems);
        // Grouping is by the Grup object itself, so items share a header only when they point to
        // the same group instance.
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(DispatchDetailItemDto.Grup)));
        DetailItemsView = view;
    }

    /// <summary>Durak sıralarını rota noktalarından tazeler; grupları ve kalem görünümünü yeniden sıralar.</summary>
    private void KalemSirasiniDuraklaraGoreTazele()
    {
        // Nothing to reorder when there are no groups or no items.
        if (ItemGroups.Count == 0 || DetailItems.Count == 0) return;

        var stopSiralari = RoutePoints
            .GroupBy(p => p.StopKey)
            .ToDictionary(g => g.Key, g => g.Min(p => p.RouteOrder));

        foreach (var grup in ItemGroups)
        {
            // Stops no longer present in the route points keep their current order.
            if (stopSiralari.TryGetValue(grup.StopKey, out var sira))
                grup.RouteOrder = sira;
        }

        ItemGroups = new ObservableCollection<DispatchItemGroup>(ItemGroups.OrderBy(g => g.RouteOrder));
        // Items already reference the updated group objects, so rebuilding the view from them
        // re-sorts by the new stop orders.
        KalemGorunumunuKur(DetailItems.ToList());
    }

    /// <summary>
    /// Unit codes are trimmed and a null code counts as empty. For 300 Kasa, 120 Kasa, 50 Adet and
    /// 10 Kg the result is "420 Kasa + 50 Adet …", with at most two decimals per number. Empty
    /// input gives an empty string.
    /// </summary>
    private static string MiktarOzeti(IEnumerable<DispatchDetailItemDto> kalemler)
    {
        // Aynı birimdeki miktarlar tek sayıya toplanır: ör. "420 Kasa". Birimler büyükten küçüğe; en fazla 2 birim.
        var birimler = kalemler
            .GroupBy(i => i.UnitCode?.Trim() ?? "")
            .Select(b => new { Birim = b.Key, Toplam = b.Sum(i => i.OrderedQuantity) })
            .OrderByDescending(b => b.Toplam)
            .ToList();

        if (birimler.Count == 0) return "";

        var parcalar = birimler.Take(2).Select(b => $"{b.Toplam:#,0.##} {b.Birim}".Trim());
        return string.Join(" + ", parcalar) + (birimler.Count > 2 ? " …" : "");
    }

    // ── KOMUTLAR ──

    [RelayCommand]
    private void ToggleAllGroups()
    {
        // If any group is closed, every group is expanded; only when all are open are all
        // collapsed.
        var anyClosed = ItemGroups.Any(g => !g.IsExpanded);
        foreach (var g in ItemGroups)
            g.IsExpanded = anyClosed;
    }

    [RelayCommand]
    private async Task NavigateToCustomer(int customerId)
    {
        // MainViewModel is resolved on each call rather than held in a field.
        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        await mainVm.NavigateToCustomerDetail(customerId);
    }

    [RelayCommand]
    private async Task NavigateToOrder(int orderId)
    {
        // Mixed-order groups carry SingleSalesOrderId 0, so a click on such a group does nothing
        // here.
        if (orderId <= 0)
            return;

        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        await mainVm.NavigateToSalesOrderDetail(orderId);
    }

    [RelayCommand]
    private async Task NavigateToProduct(int productId)
    {
        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        await mainVm.NavigateToProductDetail(productId);
    }

    [RelayCommand]
    private void GoBack()
    {
        var mainVm = _serviceProvider.GetRequiredService<MainViewModel>();
        mainVm.GoBack();
    }

    /// <summary>Stok kararı tablosunda değiştirilen taslak miktarları irsaliye bazında kaydeder.</summary>
    [RelayCommand]
    private async Task SaveDraftAllocationsAsync()
    {
        // The checks run in order: no changes, then empty or non-positive quantities, then
        // quantities above the prepared amount. The first failing check sets the error and nothing
        // is saved.
        var degisenler = StockDecisionRows.Where(r => r.IsChanged).ToList();
        if (degisenler.Count == 0)
        {
            SetError("Kaydedilecek değişiklik yok — önce dağıtım tablosunda taslak miktar hücresini düzenleyin.");
            return;
        }
        // The "is not > 0m" pattern also catches a null draft quantity.
        if (degisenler.Any(r => r.DraftQuantity is not > 0m))
        {
            SetError("Taslak satır miktarı boş, 0 veya negatif olamaz. Satırı tamamen kaldırmak için İrsaliyeler sayfasını kullanın.");
            return;
        }
        // Only the first four offending rows are named in the message, followed by an ellipsis
        // when there are more.
        var pazarlik = degisenler.Where(r => r.DraftQuantity > r.PreparedQuantity).ToList();
        if (pazarlik.Count > 0)
        {
            SetError("Taslak miktar toplanan miktarı aşamaz: "
                     + string.Join(" · ", pazarlik.Take(4).Select(r => $"{r.ProductName} (en çok {r.PreparedQuantity:#,0.##})"))
                     + (pazarlik.Count > 4 ? " …" : ""));
            return;
        }
        try
        {
            IsLoading = true;
            var servis = _serviceProvider.GetRequiredService<IDeliveryNoteService>();
            var user = _auth?.CurrentUser;
            var hatalar = new List<string>();
            // Each delivery note gets one service call holding all of its changed lines. A failed
            // note is recorded and the loop moves on, so other notes can still be saved.
            foreach (var grup in degisenler.GroupBy(r => r.DeliveryNoteId!.Value))
            {
                // Two changed rows with the same detail id would make ToDictionary throw, which
                // ends in the catch below.
                var payload = grup.ToDictionary(r => r.DeliveryNoteDetailId!.Value, r => r.DraftQuantity!.Value);
                var sonuc = await servis.UpdateDraftLineQuantitiesAsync(
                    grup.Key, payload, user?.Id, user?.FullName ?? user?.Username);
                // A failed note is named by its number, or by "İrsaliye #" and its id when the
                // number is blank.
                if (!sonuc.IsSuccess)
                {
                    var no = grup.First().DeliveryNoteNumber;
                    hatalar.Add((string.IsNullOrWhiteSpace(no) ? $"İrsaliye #{grup.Key}" : no) + ": " + sonuc.ErrorMessage);
                }
            }

            // At most five failures are listed in the error message.
            if (hatalar.Count > 0)
                SetError("Bazı taslak irsaliyeler güncellenemedi: " + string.Join(" · ", hatalar.Take(5)));
            else
                SetSuccess("Taslak irsaliye miktarları kaydedildi.");

            // Stok kararı tablosu da güncel değerlerle tazelensin.
            await InitializeAsync(DispatchListId);
        }
        catch (Exception ex)
        {
            // An exception also skips the reload, so the grid keeps its unsaved edits.
            SetError("Taslak miktarlar kaydedilemedi: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Stok kararı: BEKLET eksik kalemleri bekletir; SIPARISI_GUNCELLE eksik miktarları
    /// sipariş satırından düşer. Her iki durumda liste yükleme akışına döner.</summary>
    [RelayCommand]
    private Task DecideStockHoldAsync() => StokKarariUygulaAsync("BEKLET");

    [RelayCommand]
    private Task DecideStockUpdateOrderAsync() => StokKarariUygulaAsync("SIPARISI_GUNCELLE");

    private async Task StokKarariUygulaAsync(string karar)
    {
        // The permission check comes first, then the service check, and only then the confirmation
        // dialog.
        if (!CanDecideStock)
        {
            SetError("Bu karar için satış siparişi ONAY yetkisi (SALES.ORDERS.APPROVE) gerekir.");
            return;
        }
        if (_dispatchService == null)
        {
            SetError("Çıkış listesi servisi bu uygulamada kayıtlı değil — karar uygulanamıyor.");
            return;
        }

        // Only the exact string "BEKLET" selects the hold wording; any other decision shows the
        // order-update text.
        var bekletKarari = karar == "BEKLET";
        // The dialog shows how many rows have a positive missing quantity.
        var eksikSatir = StockDecisionRows.Count(r => r.MissingQuantity > 0m);
        var onay = MessageBox.Show(
            bekletKarari
                ? $"SEVK EDİLMEDİ İŞARETLE & BEKLET\n\nEksik toplanan {eksikSatir} kalemin sipariş satırları AÇIK kalır; "
                  + $"eksik miktar daha sonra başka bir çıkış listesine yeniden planlanıp sevk edilir.\n\n"
                  + $"Liste yükleme akışına (Yükleniyor) döner. Devam edilsin mi?"
                : $"SİPARİŞİ GÜNCELLE & DEVAM\n\nEksik toplanan {eksikSatir} kalemin eksik miktarları \"sevk edilmeyecek\" "
                  + $"olarak GÜNCEL açık sevk tavanına kadar KAPATILIR (başka listeye planlanmış ya da irsaliyesi kesilmiş "
                  + $"miktarlar kapatılmaz) — sipariş satırı kapatılan miktar kadar küçülür ve yeniden sevk PLANLANMAZ.\n\n"
                  + $"Liste yükleme akışına (Yükleniyor) döner. Devam edilsin mi?",
            "Stok Kararı",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (onay != MessageBoxResult.Yes)
            return;

        try
        {
            IsLoading = true;
            var user = _auth?.CurrentUser;
            var talep = new DispatchStockDecisionDto
            {
                DispatchListId = DispatchListId,
                Decision = karar,
                Note = string.IsNullOrWhiteSpace(StockDecisionNote) ? null : StockDecisionNote.Trim()
            };
            // With no signed-in user, the call is sent with id 0 and an empty name.
            var sonuc = await _dispatchService.ApplyStockDecisionAsync(
                talep, user?.Id ?? 0, user?.FullName ?? user?.Username ?? "");
            if (!sonuc.IsSuccess)
            {
                SetError(sonuc.ErrorMessage ?? "Stok kararı uygulanamadı.");
                return;
            }

            // The note is cleared only after a successful decision; on failure it stays for
            // another attempt.
            StockDecisionNote = null;
            // A warning from the service takes the place of the default success text.
            var basari = !string.IsNullOrWhiteSpace(sonuc.Warning)
                ? sonuc.Warning
                : bekletKarari
                    ? "Karar uygulandı: eksikler BEKLETİLİYOR — liste yükleme akışına döndü."
                    : "Karar uygulandı — liste yükleme akışına döndü.";
            SetSuccess(basari);
            await InitializeAsync(DispatchListId);
        }
        catch (Exception ex)
        {
            SetError("Stok kararı uygulanamadı: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Status texts come from the enum description extension.
    /// </summary>
    private static string GetStatusText(DispatchListStatus status) => status.GetDescription();

    private static string GetItemStatusText(DispatchItemStatus status) => status.GetDescription();
}
