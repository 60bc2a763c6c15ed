/*
 * Prepares a price-less returned-goods receipt from one incoming e-despatch row, and stops at the
 * first failed check. It rejects a despatch already received, resolves the sender's tax number to
 * a business partner and loads the warehouse list. It warns when a return invoice may already have
 * written stock, then downloads the despatch lines and matches them to products. It may offer to
 * link the despatch to an existing unlinked receipt. Otherwise it fills the match rows and the
 * shared fields (_aktifMusteriId, _aktifIrsaliye, Depolar, SeciliDepoId, IceriAlSatirlari) that
 * the opened modal works from.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Application.Common;
using CYRIVIA.Infrastructure.Services.Gartevia;
using CYRIVIA.Infrastructure.Services.Warehouse;
using CYRIVIA.Domain.Enums;

namespace CYRIVIA.Desktop.ViewModels.Warehouse
{
    public partial class IadeMalKabuluViewModel : PageViewModel
    {
        // ─── e-İrsaliye İÇERİ AL (fiyatsız iade mal kabulü) ───
        private async Task IceriAlAsync(IadeIrsaliyeSatirVM? satir)
        {
            // A null row returns silently, with no error shown and no loading state touched.
            if (satir == null) return;

            // These checks run before the try block, so IsLoading is never set and the finally
            // block does not run for them.
            if (_despatchService == null || _importService == null || _returnReceiptService == null)
            {
                SetError("e-İrsaliye/aktarım servisi kullanılamıyor.");
                return;
            }
            if (string.IsNullOrWhiteSpace(satir.Uuid))
            {
                SetError("İrsaliye UUID'si bulunamadı.");
                return;
            }

            // Earlier status and invoice warnings are cleared so messages from a previously opened
            // row do not show for this one.
            IsLoading = true;
            ClearError();
            IceriAlDurumMesaji = null;
            IceriAlFaturaUyarisi = null;

            try
            {
                // Aynı e-İrsaliye ikinci kez "İçeri Alınmış" olarak eklenemesin (idempotency, son savunma hattı).
                var mevcut = await _returnReceiptService.ExistsForDespatchAsync(satir.Uuid, satir.IrsaliyeNo);
                // A positive result is the id of the receipt already created for this despatch.
                // Every row with the same UUID is dropped from the full list and the filter is
                // reapplied, so the list stops offering it.
                if (mevcut > 0)
                {
                    SetError($"Bu irsaliye ({satir.IrsaliyeNo}) daha önce İade Mal Kabulü'ne alınmış (#{mevcut}).");
                    _tumIrsaliyeler.RemoveAll(x => x.Uuid == satir.Uuid);
                    ApplyIrsaliyeFilter();
                    return;
                }

                // The context is disposed when the try block exits, including on early returns.
                // Here it is only used for no-tracking reads and is passed to the invoice helper
                // methods.
                await using var context = await _contextFactory.CreateDbContextAsync();

                // Gönderen VKN → ana cari (Customer)
                var vkn = (satir.Vkn ?? "").Trim();
                // An empty tax number skips the query and gives an empty list, so the check below
                // reports the missing partner. The tuple projection runs in memory after
                // ToListAsync.
                var musteri = string.IsNullOrEmpty(vkn)
                    ? new List<(int Id, string Ad, BusinessPartnerType Tip)>()
                    : (await context.BusinessPartners.AsNoTracking()
                        .Where(bp => bp.TaxNumber == vkn && bp.IsActive && !bp.IsDeleted)
                        .Select(bp => new
                        {
                            bp.Id,
                            bp.CompanyName,
                            bp.PartnerType
                        })
                        .ToListAsync())
                        .Select(bp => (Id: bp.Id, Ad: bp.CompanyName ?? "-", Tip: bp.PartnerType)).ToList();

                // A partner of type Customer or Both is preferred, falling back to the first
                // partner of any type. FirstOrDefault on a value tuple yields Id 0 when nothing
                // matches. Example: [Supplier #5, Customer #9] picks #9, while [Supplier #5] alone
                // picks #5.
                var eslesenCari = musteri.FirstOrDefault(b => b.Tip == BusinessPartnerType.Customer || b.Tip == BusinessPartnerType.Both);
                if (eslesenCari.Id == 0 && musteri.Count > 0)
                    eslesenCari = musteri[0];

                if (eslesenCari.Id == 0)
                {
                    SetError($"Gönderen VKN ({vkn}) ile cari eşleşmedi — iade mal kabulü için müşteri kartı gerekli.");
                    return;
                }

                _aktifMusteriId = eslesenCari.Id;

                // Depo listesi (ana depo önde)
                var depolar = await context.Set<Domain.Entities.MDM.Warehouse>().AsNoTracking()
                    .Where(w => w.IsActive && !w.IsDeleted)
                    .OrderByDescending(w => w.IsMainWarehouse).ThenBy(w => w.WarehouseName)
                    .Select(w => new IadeDepoItem { Id = w.Id, Ad = w.WarehouseName })
                    .ToListAsync();
                // Ordering descending on the main-warehouse flag puts the main warehouse first,
                // and that becomes the default selection. With no warehouses the selection is 0.
                Depolar = new ObservableCollection<IadeDepoItem>(depolar);
                SeciliDepoId = depolar.Count > 0 ? depolar[0].Id : 0;

                // Aynı irsaliyenin İADE FATURASI zaten aktarılmış mı?
                // Aktarılmış ve stok yazmışsa mal kabul belgesi stoğu TEKRAR İŞLERSE çift stok olur — sebebini göster.
                var (faturaId, faturaNo) = await FaturaStokYazmisMiAsync(context, satir.IrsaliyeNo);
                // A found invoice only sets a warning and the flow continues. The message states
                // that stock will not be produced again.
                if (faturaId > 0)
                    IceriAlFaturaUyarisi =
                        $"Bu irsaliyenin İADE faturası ({faturaNo}) zaten aktarılmış ve STOĞU YAZMIŞ. " +
                        $"Mal kabul belgesi oluşturulacak ve faturaya bağlanacak, ancak stok TEKRAR ÜRETİLMEYECEK (çift stok koruması).";
                else
                {
                    // Müşteri+tarih ile sıkı eşleşme bulunmadıysa: bu cariye ait HERHANGİ bir
                    // İADE faturası (irsaliye referansı olmadan, ±30 gün) var mı? Varsa kullanıcıya
                    // aday faturayı göster — İADE notu olmayan bir fatura zaten stok yazmış olabilir.
                    var aday = await BagsizIadeFaturaSayisiAsync(context, eslesenCari.Id, satir.Tarih);
                    // This looser check runs only when the strict invoice lookup found nothing. It
                    // counts return invoices without a despatch reference within ±30 days of the
                    // despatch date.
                    if (aday > 0)
                        IceriAlFaturaUyarisi =
                            $"DİKKAT: Bu müşteriye ait, irsaliye referansı OLMAYAN {aday} adet İADE faturası var (±30 gün). " +
                            $"Bu iadenin faturası zaten stok yazmış olabilir — aynı mal iki kez stoğa girmesin diye kontrol edin.";
                }

                // Kalemleri indir + ürün eşleştir (mevcut aktarım akışı)
                var ddResult = await _despatchService.GetInboxDespatchDetailAsync(satir.Uuid);
                // A failed call or null data gives an empty line list, which ends the flow below
                // with the service message or a default text.
                var lines = ddResult.IsSuccess && ddResult.Data != null ? ddResult.Data.Lines : new List<IncomingLineItem>();

                // Taşıyıcı: irsaliye XML'inde Plaka/Şoför varsa satıra yaz.
                if (ddResult.IsSuccess && ddResult.Data != null)
                {
                    // Plate and driver overwrite the row only when the despatch carries non-blank
                    // values. This happens before the empty-lines check, so the row is updated
                    // even if that check then stops the flow.
                    if (!string.IsNullOrWhiteSpace(ddResult.Data.VehiclePlate))
                        satir.Plaka = ddResult.Data.VehiclePlate;
                    if (!string.IsNullOrWhiteSpace(ddResult.Data.EffectiveDriver))
                        satir.Sofor = ddResult.Data.EffectiveDriver;
                }

                if (lines.Count == 0)
                {
                    SetError(ddResult.Message ?? "İrsaliye kalemleri alınamadı (detay boş).");
                    return;
                }

                var eslesenler = await _importService.MatchProductsAsync(lines, eslesenCari.Id);

                // ─── Faturasız iade bağlama (yan-yana) ───
                // Aynı müşterinin irsaliyesiz açtığı BAĞSIZ iade belgeleri varsa → mevcut belgeye bağlama
                // teklifi (yeni mal kabul/stok üretmeden). "Hayır" → normal akış aşağıda devam eder.
                var urunIdleri = eslesenler
                    .Where(m => m.MatchedProductId.HasValue)
                    .Select(m => m.MatchedProductId!.Value)
                    .Distinct()
                    .ToList();
                // Only matched product ids are used, so a despatch with no matched products skips
                // the linking offer. A missing despatch date falls back to today.
                if (urunIdleri.Count > 0)
                {
                    var adaylar = await _returnReceiptService.FindLinkableForDespatchAsync(
                        eslesenCari.Id, urunIdleri, satir.Tarih ?? DateTime.Today);
                    if (adaylar.Count > 0)
                    {
                        // Only the first candidate is offered. The rest are just counted in the
                        // message, so with 3 candidates the text reads "+2".
                        var aday = adaylar[0];
                        var ekAday = adaylar.Count > 1
                            ? $"\n\n(+{adaylar.Count - 1} aday daha var — bağlamak istediğiniz bu değilse 'Hayır' deyip yeni belge açın.)"
                            : "";
                        // The dialog is modal and Yes is the default button.
                        if (MessageBox.Show(
                                $"Bu müşterinin irsaliyesiz açılmış BAĞSIZ iade mal kabulü bulundu:\n\n" +
                                $"{aday.DisplayText}\n\n" +
                                $"Gelen e-İrsaliye ({satir.IrsaliyeNo}) bu belgeye BAĞLANSIN mı?\n\n" +
                                $"Evet → yeni mal kabul/stok ÜRETİLMEZ; irsaliye no/plaka/şoför mevcut belgeye işlenir.\n" +
                                $"Hayır → normal akış (yeni iade mal kabulü) sürer." + ekAday,
                                "Mevcut İade Mal Kabulüne Bağla?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                        {
                            var baglamaResult = await _returnReceiptService.LinkDespatchAsync(
                                aday.Id, satir.Uuid, satir.IrsaliyeNo, satir.Tarih,
                                satir.Plaka, satir.Sofor, KullaniciId);

                            // On success the row leaves the list, the view reloads and no new
                            // receipt is opened. A failed link sets an error and returns without
                            // falling back to the normal flow.
                            if (baglamaResult.IsSuccess)
                            {
                                _tumIrsaliyeler.RemoveAll(x => x.Uuid == satir.Uuid);
                                ApplyIrsaliyeFilter();
                                SuccessMessage = $"e-İrsaliye ({satir.IrsaliyeNo}) mevcut iade mal kabulüne bağlandı: {aday.ReceiptNumber} (#{aday.Id}) — stok TEKRAR ÜRETİLMEDİ.";
                                await LoadAsync();
                                return;
                            }
                            SetError(baglamaResult.ErrorMessage ?? "Mevcut mal kabule bağlanamadı — 'İçeri Al' ile normal akışı kullanabilirsiniz.");
                            return;
                        }
                        // Hayır → normal akış
                    }
                }

                // The accepted quantity starts equal to the despatch quantity. Any match type
                // other than Auto or Manual is shown as unmatched.
                IceriAlSatirlari = new ObservableCollection<IadeEslesmeSatirVM>(eslesenler.Select(m => new IadeEslesmeSatirVM
                {
                    LineNumber = m.LineNumber,
                    KaynakKod = m.SourceLine.SellerProductCode ?? "",
                    KaynakAd = m.SourceLine.ProductName,
                    IrsaliyeMiktari = m.SourceLine.Quantity,
                    KabulMiktari = m.SourceLine.Quantity,
                    BirimKod = m.SourceLine.UnitCode,
                    EslesenUrunId = m.MatchedProductId,
                    EslesenUrunKod = m.MatchedProductCode,
                    EslesenUrunAd = m.MatchedProductName,
                    EslesenBirimId = m.MatchedUnitId,
                    EslesmeTipi = m.MatchType == ProductMatchType.Auto ? "Otomatik"
                        : m.MatchType == ProductMatchType.Manual ? "Manuel" : "Eşleşmedi"
                }));

                // The despatch becomes the active source, and the invoice and disposal-reason
                // fields are cleared so values from a previous modal do not carry over.
                _aktifIrsaliye = satir;
                _aktifFatura = null;
                _imhaGerekcesi = null;
                IceriAlBaslik = $"İade Mal Kabulü — {satir.IrsaliyeNo}";
                IceriAlAltBaslik = $"{eslesenCari.Ad}  ·  {satir.Tarih:dd.MM.yyyy}";
                // The counters are computed from the rows just assigned, so this call must come
                // after IceriAlSatirlari is set.
                GuncelleEslesmeSayaclari();
                IceriAlIsleniyor = false;
                // The modal opens only after all rows and headers are ready and the processing
                // flag is reset.
                IsIceriAlModalAcik = true;
            }
            catch (Exception ex)
            {
                // Any exception becomes an error message and the modal stays closed. Fields
                // already set, such as the partner id and warehouse list, are not rolled back.
                SetError($"İçeri alma hazırlığı hatası: {ex.Message}");
            }
            finally
            {
                // The loading flag is reset on every path inside the try, including each early
                // return.
                IsLoading = false;
            }
        }
    }
}
