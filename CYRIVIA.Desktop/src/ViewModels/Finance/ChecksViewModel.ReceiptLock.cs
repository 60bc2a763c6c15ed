/*
 * Works out, for the check or note selected in the list, whether it came from a payment receipt
 * and whether it can be edited, deleted or opened through that receipt. It then sets the bound
 * flags, the receipt id and number, and a reason text for the UI. Receipt links are looked up in
 * the database once per check and cached in two collections shared across calls. Later selections
 * of the same check are answered from that cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Desktop.ViewModels.Base;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Desktop.Views.Finance;
using CYRIVIA.Infrastructure.Data;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.EntityFrameworkCore;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    public partial class ChecksViewModel : ModernListPageViewModel<Check>
    {
        // ================================================================
        // MAKBUZDAN OLUŞAN ÇEK/SENETLERİ KORUMA (geri dönük muhasebe)
        // Makbuzdan doğmuş bir çek/senet listeden düzenlenemez veya silinemez; bilgileri yalnız
        // makbuz üzerinden değiştirilir ve makbuz kaydedildiğinde çek kaydı yeniden oluşturulur.
        // Makbuza gidilebilmesi için:
        //   • Çek/senet o makbuzdan DOĞMUŞ olmalı (makbuzun bir çizgisine BAĞLI) — değilse elle girilmiştir;
        //     portföydeyken listeden düzenlenebilir/silinebilir.
        //   • Makbuz ONAYLI olmalı (taslak makbuzun düzenleme yolu Tahsilatlar/Tediyeler'den).
        //   • Kaynak makbuz İPTAL edilmiş olmamalı (güncelleme onu yeniden onaylardı).
        //   • Çek HÂLÂ PORTFÖYDE olmalı — portföyden çıkmışsa makbuzu düzenlemek geriye dönük
        //     muhasebe tutarsızlığına yol açar.
        //   • Çek/senet kaydı aktif olmalı.
        //   • Makbuzdaki DİĞER kıymetlerin HEPSİ de portföyde olmalı — biri bile işlem görmüşse
        //     bu çek de kilitlenir.
        //   • Kullanıcının makbuz görüntüleme yetkisi olmalı.
        // ================================================================
        private async Task SeciliCekKilitDurumunuGuncelleAsync()
        {
            // This call sits before the null check, so it runs on every call, including when
            // nothing is selected.
            TakasEtiketleriniBildir();
            var cek = SelectedItem;
            // With no selection every flag and receipt field is reset, so nothing from an earlier
            // selection stays visible.
            if (cek == null)
            {
                SeciliCekMakbuzdanDogdu = false;
                SeciliCekMakbuzaGidilebilir = false;
                SeciliCekMakbuzId = null;
                SeciliCekMakbuzNo = null;
                CanEditSelectedCheck = false;
                CanDeleteSelectedCheck = false;
                SeciliCekKilitGerekcesi = "Önce listeden bir çek/senet seçiniz.";
                return;
            }

            bool makbuzdanDogdu = false;
            MakbuzBagi? bag = null;
            // _makbuzBagiOlculenler records checks already looked up, while _makbuzOzetleri holds
            // a link only for checks found on a receipt. A check that was looked up but has no
            // entry in the summaries is therefore treated as entered by hand, with no database
            // round trip.
            if (_makbuzBagiOlculenler.Contains(cek.Id))
            {
                makbuzdanDogdu = _makbuzOzetleri.TryGetValue(cek.Id, out var ozet);
                if (makbuzdanDogdu)
                    bag = ozet;
            }
            else
            {
                try
                {
                    // Each lookup opens its own context, and `await using` disposes it when the
                    // try block ends.
                    await using var db = await _contextFactory.CreateDbContextAsync();
                    // If the check sits on several non-deleted receipt lines, the one with the
                    // highest receipt id wins. The status is projected as nullable so that a line
                    // without a receipt yields null instead of failing.
                    var satir = await db.PaymentReceiptLines.AsNoTracking()
                        .Where(l => l.CheckId == cek.Id && !l.IsDeleted)
                        .OrderByDescending(l => l.PaymentReceiptId)
                        .Select(l => new
                        {
                            MakbuzId = l.PaymentReceiptId,
                            MakbuzNo = l.PaymentReceipt != null ? l.PaymentReceipt.ReceiptNumber : null,
                            MakbuzDurum = l.PaymentReceipt != null ? (PaymentReceiptStatus?)l.PaymentReceipt.Status : null
                        })
                        .FirstOrDefaultAsync();

                    makbuzdanDogdu = satir != null;
                    if (satir != null)
                    {
                        // Collects every check on the same receipt, including the selected one, so
                        // the portfolio test covers the whole receipt.
                        var makbuzCekIdleri = await db.PaymentReceiptLines.AsNoTracking()
                            .Where(l => l.PaymentReceiptId == satir.MakbuzId && l.CheckId.HasValue && !l.IsDeleted)
                            .Select(l => l.CheckId.Value)
                            .ToListAsync();

                        // Becomes false if any one of those checks has left the portfolio.
                        // Example: a receipt carries checks 5 and 7, and 7 has been sent for
                        // clearing; selecting 5 gives false, and check 5 is locked too.
                        bool tumKiymetlerPortfoyde = !await db.Checks.AsNoTracking()
                            .AnyAsync(x => makbuzCekIdleri.Contains(x.Id) && x.Status != CheckStatus.IN_PORTFOLIO);

                        // A blank or whitespace receipt number is stored as an empty string. The
                        // label built further down then falls back to the word "ilgili".
                        string makbuzNo = string.IsNullOrWhiteSpace(satir.MakbuzNo) ? "" : satir.MakbuzNo.Trim();
                        bag = new MakbuzBagi(satir.MakbuzId, makbuzNo, satir.MakbuzDurum.GetValueOrDefault(), tumKiymetlerPortfoyde);
                        _makbuzOzetleri[cek.Id] = bag.Value;
                    }

                    // The check is marked as looked up only after a successful query. When the
                    // query throws, it is not marked, so the next selection tries again. In that
                    // case bag stays null, makbuzCozuldu is false, and the "could not be resolved"
                    // reason is shown.
                    _makbuzBagiOlculenler.Add(cek.Id);
                }
                catch
                {
                    // Bağ belirlenemezse güvenli tarafta kalınır: çek makbuzdan doğmuş sayılır.
                    makbuzdanDogdu = true;
                }
            }

            bool portfoyde = cek.Status == CheckStatus.IN_PORTFOLIO;
            bool makbuzOnayli = bag.HasValue && bag.Value.Durum == PaymentReceiptStatus.Approved;
            // A link whose receipt id is not positive counts as unresolved, just as a missing link
            // does.
            bool makbuzCozuldu = bag.HasValue && bag.Value.MakbuzId > 0;
            bool yetkiVar = MakbuzYetkisiVar();

            SeciliCekMakbuzdanDogdu = makbuzdanDogdu;
            SeciliCekMakbuzId = bag?.MakbuzId;
            SeciliCekMakbuzNo = bag?.MakbuzNo;
            // Editing and deleting from the list are allowed only for hand-entered checks that are
            // still in the portfolio.
            CanEditSelectedCheck = !makbuzdanDogdu && portfoyde;
            CanDeleteSelectedCheck = !makbuzdanDogdu && portfoyde;

            bool digerleriPortfoyde = bag.HasValue && bag.Value.TumKiymetlerPortfoyde;
            // Every rule from the header block must hold at once; if any single one fails,
            // navigation to the receipt is blocked.
            SeciliCekMakbuzaGidilebilir = makbuzdanDogdu && makbuzCozuldu && portfoyde && cek.IsActive
                                          && makbuzOnayli && digerleriPortfoyde && yetkiVar;

            string makbuzEtiketi = string.IsNullOrWhiteSpace(bag?.MakbuzNo) ? "ilgili" : bag.Value.MakbuzNo;

            // For hand-entered records, only the portfolio state decides which message is shown.
            if (!makbuzdanDogdu)
            {
                SeciliCekKilitGerekcesi = !portfoyde
                    ? "İşlem görmüş çek/senet (" + GetStatusText(cek.Status) + ") düzenlenemez veya silinemez. Önce ilgili işlemi geri alın."
                    : "Elle girilmiş (makbuza bağlı olmayan) eski kayıt — düzenlenebilir/silinebilir.";
                return;
            }

            // The else-if chain reports only the first failing condition. Example: a check that
            // has left the portfolio and whose receipt is cancelled shows the portfolio message,
            // not the cancellation one.
            if (SeciliCekMakbuzaGidilebilir)
            {
                SeciliCekKilitGerekcesi = makbuzEtiketi + " makbuzunu düzenlemek için tıklayın — bu çek/senet o makbuzdan oluştu ve bilgileri yalnız makbuz üzerinden değiştirilir. Makbuzu kaydettiğinizde çek kaydı yeniden oluşturulur.";
            }
            else if (!makbuzCozuldu)
            {
                SeciliCekKilitGerekcesi = "Bu çek/senet bir makbuzdan oluştu ancak kaynak makbuz kaydı çözülemedi; düzenleme yapılamaz. Listeyi yenileyin, sorun sürerse kaydı sistem yöneticisine bildirin.";
            }
            else if (!portfoyde)
            {
                SeciliCekKilitGerekcesi = $"Çek/senet portföyden çıkmış ({GetStatusText(cek.Status)}); {makbuzEtiketi} makbuzu düzenlenemez — "
                                          + "geriye dönük muhasebe tutarsızlığı oluşur. Önce çeki portföye iade edin (İade Et).";
            }
            else if (!cek.IsActive)
            {
                SeciliCekKilitGerekcesi = "Bu çek/senet kaydı pasif durumda (kaynağı " + makbuzEtiketi + " makbuzu iptal edilmiş olabilir); düzenleme yapılamaz.";
            }
            else if (bag.Value.Durum == PaymentReceiptStatus.Cancelled)
            {
                SeciliCekKilitGerekcesi = "Bu çekin kaynağı olan " + makbuzEtiketi + " makbuzu İPTAL EDİLMİŞ; düzenleme yapılamaz (iptal makbuzu düzenleme ekranında kaydetmek onu yeniden onaylardı). Gerekiyorsa yeni makbuz düzenleyin.";
            }
            else if (bag.Value.Durum != PaymentReceiptStatus.Approved)
            {
                SeciliCekKilitGerekcesi = "Kaynak " + makbuzEtiketi + " makbuzu onaylı değil (taslak); düzenleme Tahsilatlar/Tediyeler sayfasından yapılmalıdır.";
            }
            else if (!digerleriPortfoyde)
            {
                SeciliCekKilitGerekcesi = "Bu çek/senet portföyde ancak " + makbuzEtiketi + " makbuzundaki DİĞER kıymetlerden biri işlem görmüş (takasa gönderilmiş/tahsil edilmiş). Makbuz ancak üzerindeki tüm çek/senetler portföydeyken düzenlenebilir; önce o işlemi geri alın.";
            }
            else
            {
                SeciliCekKilitGerekcesi = $"Bu çek/senet {makbuzEtiketi} makbuzundan oluştu; düzenleme makbuz üzerinden yapılır ancak "
                                          + $"makbuz görüntüleme yetkiniz ({MakbuzIzinKodu}) yok.";
            }
        }
    }
}
