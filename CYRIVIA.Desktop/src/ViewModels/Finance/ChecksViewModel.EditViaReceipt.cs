/*
 * Decides how the selected check or note is edited: one that did not come from a receipt goes
 * through the ordinary record edit, while one born from a receipt is re-read from the database and
 * must pass a series of gates before the receipt's edit form opens. The gates are: check still in
 * portfolio and active, latest linked receipt approved, user holding receipt permission, and every
 * check on that receipt still in portfolio. A failed gate sets an error and calls
 * SeciliCekKilitDurumunuGuncelleAsync, except a vanished record, which reloads the list. On
 * success the receipt link is cached, the user confirms, and navigation starts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Desktop.Views.Dialogs;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace CYRIVIA.Desktop.ViewModels.Finance
{
    public partial class ChecksViewModel : Base.ModernListPageViewModel<Check>
    {
        /// <summary>
        /// Seçili çek/senet bir makbuzdan doğduysa düzenleme o makbuzun ekranında yapılır;
        /// çekin ve makbuzun durumu ile kullanıcının yetkisi kontrol edildikten sonra makbuz düzenleme ekranı açılır.
        /// </summary>
        [RelayCommand(CanExecute = nameof(SeciliCekiDuzenlenebilir))]
        private async Task SeciliCekiDuzenleAsync()
        {
            // Checks without a source receipt skip every database check below and use the base
            // edit path.
            if (!SeciliCekMakbuzdanDogdu)
            {
                EditRecord();
                return;
            }

            var cek = SelectedItem;
            if (cek == null)
                return;

            try
            {
                ClearError();
                await using var db = await _contextFactory.CreateDbContextAsync();

                // Status and IsActive are read fresh rather than taken from SelectedItem, so
                // changes made since the list loaded are caught.
                var cekDurumu = await db.Checks.AsNoTracking()
                    .Where(x => x.Id == cek.Id)
                    .Select(x => new { x.Status, x.IsActive })
                    .FirstOrDefaultAsync();

                if (cekDurumu == null)
                {
                    SetError("Çek/senet kaydı bulunamadı; liste tazelenmiş olabilir. Sayfayı yenileyin.");
                    await LoadDataAsync();
                    return;
                }

                if (cekDurumu.Status != CheckStatus.IN_PORTFOLIO)
                {
                    SetError("Çek/senet artık portföyde değil (" + GetStatusText(cekDurumu.Status) + "); makbuz düzenlenemez. Önce çeki portföye iade edin (İade Et).");
                    await SeciliCekKilitDurumunuGuncelleAsync();
                    return;
                }

                if (!cekDurumu.IsActive)
                {
                    SetError("Bu çek/senet kaydı pasif durumda (kaynağı iptal edilmiş olabilir); makbuz düzenlemesi açılamaz.");
                    await SeciliCekKilitDurumunuGuncelleAsync();
                    return;
                }

                // A check can appear on lines of several receipts; ordering by receipt id
                // descending picks the highest, e.g. lines in receipts 12 and 15 give 15.
                var guncel = await db.PaymentReceiptLines.AsNoTracking()
                    .Where(l => l.CheckId == cek.Id && !l.IsDeleted)
                    .OrderByDescending(l => l.PaymentReceiptId)
                    .Select(l => new
                    {
                        MakbuzId = l.PaymentReceiptId,
                        MakbuzNo = l.PaymentReceipt != null ? l.PaymentReceipt.ReceiptNumber : null,
                        MakbuzDurum = l.PaymentReceipt != null ? (PaymentReceiptStatus?)l.PaymentReceipt.Status : null
                    })
                    .FirstOrDefaultAsync();

                // A null status means the line has no loaded receipt, which is treated the same as
                // no line at all.
                if (guncel == null || guncel.MakbuzId <= 0 || !guncel.MakbuzDurum.HasValue)
                {
                    SetError("Bu çek/senetin kaynağı olan makbuz bulunamadı; düzenleme yapılamaz.");
                    await SeciliCekKilitDurumunuGuncelleAsync();
                    return;
                }

                if (guncel.MakbuzDurum.Value != PaymentReceiptStatus.Approved)
                {
                    // When the receipt number is blank, the message falls back to the word
                    // "Kaynak".
                    var makbuzNo = string.IsNullOrWhiteSpace(guncel.MakbuzNo) ? "Kaynak" : guncel.MakbuzNo.Trim();
                    // Only Cancelled gets its own message; any other non-approved status is
                    // reported as a draft.
                    SetError(guncel.MakbuzDurum.Value == PaymentReceiptStatus.Cancelled
                        ? makbuzNo + " makbuzu İPTAL EDİLMİŞ; düzenleme yapılamaz. Gerekiyorsa yeni bir makbuz düzenleyin."
                        : makbuzNo + " makbuzu onaylı değil (taslak); düzenleme Tahsilatlar/Tediyeler sayfasından yapılmalıdır.");
                    await SeciliCekKilitDurumunuGuncelleAsync();
                    return;
                }

                if (!MakbuzYetkisiVar())
                {
                    SetError("Makbuz düzenleme ekranını açma yetkiniz (FIN.RECEIPTS.VIEW) yok.");
                    await SeciliCekKilitDurumunuGuncelleAsync();
                    return;
                }

                // This collects every check on the receipt, the selected one included, so the next
                // query can test them all together.
                var makbuzunCekIdleri = await db.PaymentReceiptLines.AsNoTracking()
                    .Where(l => l.PaymentReceiptId == guncel.MakbuzId && l.CheckId.HasValue && !l.IsDeleted)
                    .Select(l => l.CheckId.Value)
                    .ToListAsync();

                // The receipt is blocked if any of its checks has left the portfolio; the
                // confirmation text warns that saving the receipt deletes and recreates its check
                // records.
                var islemGorenCekNo = await db.Checks.AsNoTracking()
                    .Where(x => makbuzunCekIdleri.Contains(x.Id) && x.Status != CheckStatus.IN_PORTFOLIO)
                    .Select(x => x.CheckNumber)
                    .FirstOrDefaultAsync();

                if (!string.IsNullOrWhiteSpace(islemGorenCekNo))
                {
                    var makbuzNo = string.IsNullOrWhiteSpace(guncel.MakbuzNo) ? "Kaynak" : guncel.MakbuzNo.Trim();
                    SetError(makbuzNo + " makbuzu düzenlenemez: üzerindeki " + islemGorenCekNo + " numaralı çek/senet işlem görmüş (takasa gönderilmiş/tahsil edilmiş). Makbuz ancak tüm kıymetleri portföydeyken düzenlenebilir.");
                    await SeciliCekKilitDurumunuGuncelleAsync();
                    return;
                }

                // The fresh link overwrites any cached summary for this check, and the id is
                // marked in _makbuzBagiOlculenler, before the user is asked. A declined prompt
                // therefore still leaves the cache updated.
                _makbuzOzetleri[cek.Id] = new MakbuzBagi(
                    guncel.MakbuzId,
                    string.IsNullOrWhiteSpace(guncel.MakbuzNo) ? "" : guncel.MakbuzNo.Trim(),
                    guncel.MakbuzDurum.Value,
                    true);
                _makbuzBagiOlculenler.Add(cek.Id);
                SeciliCekMakbuzId = guncel.MakbuzId;
                // Reads back the trimmed number just stored, so a blank number becomes an empty
                // string here.
                SeciliCekMakbuzNo = _makbuzOzetleri[cek.Id].MakbuzNo;

                var makbuzAdi = string.IsNullOrWhiteSpace(guncel.MakbuzNo) ? "kaynak makbuz" : guncel.MakbuzNo.Trim();
                // Declining returns without setting the refresh flag or navigating.
                if (!FinansOnay.Sor(
                        "Bu çek/senet " + makbuzAdi + " makbuzundan oluştu. Düzenleme o makbuzun ekranında yapılır.",
                        "Makbuzu Düzenle",
                        "Makbuzu kaydettiğinizde çek/senet kaydı silinip yeniden oluşturulur (çekin kaydı ve varsa eklenmiş görsel bağları yenilenir). Devam edilsin mi?",
                        false))
                    return;

                // The flag is set before navigation is awaited; if navigation throws, the catch
                // clears it again.
                _makbuzdanDonusteTazele = true;
                await _serviceProvider.GetRequiredService<MainViewModel>().NavigateToEditPaymentReceiptForm(guncel.MakbuzId);
            }
            catch (Exception ex)
            {
                _makbuzdanDonusteTazele = false;
                // Any exception from the queries or the navigation ends here as a single error
                // message with the exception text.
                SetError("Makbuz düzenleme ekranı açılamadı: " + ex.Message);
            }
        }
    }

}
