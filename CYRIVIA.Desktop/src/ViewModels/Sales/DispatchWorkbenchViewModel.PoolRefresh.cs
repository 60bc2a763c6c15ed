/*
 * Refreshes the dispatch pool without losing the quantities the user has already assigned, and
 * prepares the modal for changing an order's branch link. RefreshPoolAsync records each assigned
 * line with its quantity, reloads the pool through HavuzuSunucudanCekAsync, matches the new lines
 * by SalesOrderDetailId and re-applies the old amounts inside TopluAtamaYap. It then restores the
 * _duzenlemeYukleniyor and _kaydedildi flags. SubeDuzenle checks the shipping lock, loads the
 * customer's branches and builds the option list with a no-branch entry first. If the current
 * branch is not in that list, it adds a labelled entry for it, blocks saving when needed, and then
 * fills the modal properties and opens the modal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.CRM;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Desktop.ViewModels.Logistics;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
    {
        private async Task RefreshPoolAsync(CyriviaDbContext ctx)
        {
            // Pairs each line that has assigned cases with its AssignedQuantity before the reload
            // replaces PoolOrders; the result is null when Sepet is null.
            var eskiler = Sepet?.Lines.Where(l => l.AssignedCases > 0).Select(l => (l, l.AssignedQuantity)).ToList();
            if (eskiler == null || eskiler.Count == 0)
            {
                // With nothing to carry over, a plain reload is enough and neither flag is
                // touched.
                await HavuzuSunucudanCekAsync(ctx);
                return;
            }

            // Both flags are saved here and written back in finally, so the refresh itself leaves
            // them as they were, while _duzenlemeYukleniyor stays true during the restore.
            var kaydedildi = _kaydedildi;
            var yukleniyor = _duzenlemeYukleniyor;
            _duzenlemeYukleniyor = true;
            try
            {
                await HavuzuSunucudanCekAsync(ctx);

                // Indexes the freshly loaded lines by SalesOrderDetailId to match them with old
                // lines; a repeated id among the new lines would make ToDictionary throw.
                var yeniSatirlar = PoolOrders.SelectMany(o => o.Lines).ToDictionary(l => l.SalesOrderDetailId, l => l);
                TopluAtamaYap(() =>
                {
                    foreach (var (eski, miktar) in eskiler)
                    {
                        // An old quantity is restored only if the line still exists, still has
                        // plannable cases and can take the whole old amount; otherwise that line
                        // stays unassigned rather than being partly filled.
                        if (yeniSatirlar.TryGetValue(eski.SalesOrderDetailId, out var yeni)
                            && yeni.PlannableCases > 0 && yeni.PlannableQuantity >= miktar)
                        {
                            // For example, an old quantity of 24 is restored when the new line has
                            // 30 plannable, but is skipped when it has only 20.
                            yeni.DuzenlemedenYukle(miktar);
                        }
                    }
                });
                // BildirSecim runs on every pool order once the batch assignment has finished.
                foreach (var o in PoolOrders) o.BildirSecim();
            }
            finally
            {
                // Restoring in finally puts the flags back even if the reload or a restore throws,
                // and ToplamlariTazele runs on every path.
                _duzenlemeYukleniyor = yukleniyor;
                _kaydedildi = kaydedildi;
                ToplamlariTazele();
            }
        }

        /// <summary>
        /// Seçili siparişin şube bağını düzenleme penceresini açar.
        /// </summary>
        [RelayCommand]
        private async Task SubeDuzenle(PoolOrderItem siparis)
        {
            if (siparis == null)
            {
                // Falls back to SelectedOrder when the command is invoked without a parameter.
                siparis = SelectedOrder;
            }

            if (siparis == null)
            {
                SetError("Şube düzenlemek için önce bir sipariş seçin.");
                return;
            }

            try
            {
                ClearError();
                // Clears any error, note and lock left from a previous opening of the modal.
                SubeModalHata = null;
                SubeModalDurumNotu = "";
                SubeKaydiKilitli = false;
                IsLoading = true;
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                var shipping = new SalesOrderShippingEditService(ctx, SevkDuzeltmeKaynagi);

                // Sevk kilidi varsa şube değişikliği kaydedilemez.
                var kilitRes = await shipping.SevkKilidiAsync(siparis.OrderId);
                // A failed lock lookup is treated as no lock, so it does not block saving.
                var kilit = kilitRes.IsSuccess ? kilitRes.Data : null;
                var kilitliMesaj = kilit != null && kilit.Kilitli ? kilit.Mesaj : null;

                var subelerRes = await shipping.MusteriSubeleriAsync(siparis.CustomerId);
                if (!subelerRes.IsSuccess)
                {
                    // A failed branch load stops here, before any modal state is set.
                    SetError(subelerRes.ErrorMessage ?? "Müşterinin şubeleri yüklenemedi.");
                    return;
                }

                var subeler = subelerRes.Data!;
                // Index 0 is always the no-branch option with a null Id; it is also the fallback
                // selection.
                var secenekler = new List<SubeSecenek> { new(null, "— Şubesiz (ana müşteri) —") };
                secenekler.AddRange(subeler.Select(s => new SubeSecenek(s.Id, s.Ad)));
                // Counts only the loaded branches, not the no-branch placeholder.
                _subeModalAktifSubeSayisi = subeler.Count;

                // A zero or negative CustomerBranchId is treated as having no branch.
                var mevcutSubeId = siparis.CustomerBranchId is { } sb and > 0 ? sb : (int?)null;
                if (mevcutSubeId.HasValue
                    && !secenekler.Any(s => s.Id == mevcutSubeId.Value))
                {
                    // Şube kaydı müşterinin aktif şube listesinde yok: ya bulunamadı,
                    // ya silinmiş/pasif, ya başka cari'ye ait. Etikette ne olduğu YAZAR.
                    var mid = mevcutSubeId.Value;
                    // IgnoreQueryFilters bypasses the context's global query filters, so the
                    // record can be found even when a filter would exclude it.
                    var sube = await ctx.BusinessPartners.AsNoTracking().IgnoreQueryFilters()
                        .Where(p => p.Id == mid)
                        .Select(p => new { p.CompanyName, p.ParentCustomerId, p.IsActive, p.IsDeleted })
                        .FirstOrDefaultAsync();
                    if (sube == null)
                    {
                        // Inserted right after the no-branch option so the selection step below
                        // can pick it.
                        secenekler.Insert(1, new SubeSecenek(mid,
                            $"#{mid} — ŞUBE KARTI OKUNAMADI"));
                        SubeKaydiKilitli = true;
                        SubeModalDurumNotu = $"Bu siparişin şube kaydı (#{mid}) veritabanında bulunamadı — pencerede gerçek durum "
                            + "gösterilemediği için KAYDETME KAPALI. Havuzu yenileyip yeniden deneyin; sorun sürerse şube kartını "
                            + "Müşteriler ▸ Şubeler sayfasından kontrol edin.";
                    }
                    else
                    {
                        var ad = string.IsNullOrWhiteSpace(sube.CompanyName) ? $"#{mid}" : sube.CompanyName;
                        var baskaCari = sube.ParentCustomerId != siparis.CustomerId;
                        // A deleted record of another customer gets the label "silinmiş · başka
                        // cari"; an active record of the same customer gets "listede yok".
                        var durum = sube.IsDeleted ? "silinmiş" : !sube.IsActive ? "pasif" : "";
                        if (baskaCari) durum = string.IsNullOrEmpty(durum) ? "başka cari" : durum + " · başka cari";
                        if (string.IsNullOrEmpty(durum)) durum = "listede yok";
                        secenekler.Insert(1, new SubeSecenek(mid, $"{ad} ({durum})"));
                        SubeModalDurumNotu = baskaCari
                            ? $"'{ad}' şubesi bu siparişin müşterisine ait DEĞİL (veri tutarsızlığı) — seçim olduğu gibi bırakılırsa hiçbir şey yazılmaz. Düzeltmek için listeden doğru şubeyi seçin."
                            : $"'{ad}' şubesi {durum} — listede seçilebilir şubeler arasında yok, bağ KOPMASIN diye "
                              + "olduğu gibi korunuyor. Kaydet'e basmak bu haliyle hiçbir şey yazmaz. Şubeyi yeniden "
                              + "kullanacaksanız Müşteriler ▸ Şubeler sayfasından etkinleştirin.";
                    }
                }

                if (kilitliMesaj != null)
                {
                    // A shipping lock also disables saving, and its message comes before any
                    // branch note.
                    SubeKaydiKilitli = true;
                    SubeModalDurumNotu = string.IsNullOrWhiteSpace(SubeModalDurumNotu)
                        ? kilitliMesaj
                        : kilitliMesaj + " " + SubeModalDurumNotu;
                }

                _subeModalOrderId = siparis.OrderId;
                _subeModalMevcutSubeId = mevcutSubeId;
                SubeModalSiparisNo = siparis.OrderNumber;
                SubeModalMusteri = siparis.CustomerName;
                SubeSecenekleri = new ObservableCollection<SubeSecenek>(secenekler);
                // Picks the current branch if it is among the options, otherwise the no-branch
                // entry; a null mevcutSubeId matches that entry directly.
                SeciliSube = secenekler.FirstOrDefault(s => s.Id == mevcutSubeId) ?? secenekler[0];
                // SubeBagiKaldirilacak is notified explicitly once the new options and selection
                // are in place.
                OnPropertyChanged(nameof(SubeBagiKaldirilacak));
                IsSubeModalOpen = true;
            }
            catch (Exception ex)
            {
                // Any exception is shown as an error, and finally clears IsLoading on every path,
                // including the early returns.
                SetError("Şube düzenleme penceresi açılamadı: " + ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }
    }
}
