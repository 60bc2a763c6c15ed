/*
 * Drives the dispatch workbench's edit-and-save flow, from loading an existing dispatch list
 * through saving the basket to the close guard. InitializeForEditAsync reads the list without
 * tracking and fills the top strip with its vehicle, driver, date and trailer plate. It builds the
 * pool and only then moves the list's stored items into the basket through
 * BekleyenKalemleriSepeteYukle. KaydetAsync checks the basket and either updates the edited list
 * or creates a new one through CreateBatchAsync, optionally confirming it, and then resets the
 * basket. The _kaydedildi and _eksikBilgiOnayli flags are shared across these steps and feed
 * HasUnsavedWork and the leave-confirmation commands.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

/// <summary>
/// Sevkiyat tezgâhı: sipariş HAVUZUndan seçilen kalemler SEPET'e aktarılır, araç/şoför/plaka seçilir
/// ve KAYDET çıkış listesini oluşturur (ya da düzenlenen listeyi günceller).
/// </summary>
public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    /// <summary>Var olan çıkış listesini düzenlemek için açar. Liste Taslak/Onaylandı ise düzenlenebilir;
    /// toplama başladıysa SALT OKUNUR açılır ve sebebi gösterilir. Havuz kurulduktan sonra listenin
    /// kalemleri sepete yüklenir.</summary>
    /// <param name="dispatchListId">Düzenlenecek <c>DispatchList.Id</c>.</param>
    public async Task InitializeForEditAsync(int dispatchListId)
    {
        // Edit mode and the target id are set before any await, so they are already in place if
        // loading fails and the catch block reports the error.
        IsEditMode = true;
        _editListId = dispatchListId;
        try
        {
            IsLoading = true;
            ClearError();
            // This flag stays raised for the whole load and is cleared in finally, whichever way
            // the method exits.
            _duzenlemeYukleniyor = true;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var liste = await ctx.DispatchLists.AsNoTracking()
                .Include(d => d.Items)
                .FirstOrDefaultAsync(d => d.Id == dispatchListId && !d.IsDeleted);
            // A missing or soft-deleted list stops here with an error; the page keeps IsEditMode
            // true but has no fields or basket filled.
            if (liste is null)
            {
                SetError("Çıkış listesi bulunamadı.");
                return;
            }

            EditDispatchNumber = liste.DispatchNumber;
            EditStatusText = liste.Status.GetDescription();
            PageTitle = $"Çıkış Listesi Düzenle — {liste.DispatchNumber}";
            PageDescription = "Toplama başlayana kadar aracı, tarihi ve kalemleri düzenleyebilirsiniz";
            // EditBaslik is not updated by a property setter here, so the change is raised by hand
            // after the number and status are set.
            OnPropertyChanged(nameof(EditBaslik));

            // Taslak/Onaylandı dışındaki liste (toplama başlamış) SALT OKUNUR açılır; neden düzenlenemediği söylenir.
            if (liste.Status is not (DispatchListStatus.Draft or DispatchListStatus.Confirmed))
            {
                // Read-only mode still loads every field and the basket so the list can be viewed;
                // KaydedilebilirMi and KaydetAsync both refuse to save while it is set.
                IsReadOnlyMode = true;
                SetError($"Bu liste \"{liste.Status.GetDescription()}\" durumunda — toplama başladığı için düzenlenemez; sayfa salt okunur açıldı.");
            }

            // Sözlükler: depo, araç, şoför — ardından listenin deposu atanır.
            await SozlukleriYukleAsync(ctx);
            // The warehouse is assigned while _filtreDolduruluyor is true, and the flag is lowered
            // straight afterwards.
            _filtreDolduruluyor = true;
            WarehouseId = liste.WarehouseId;
            _filtreDolduruluyor = false;

            // Üst şerit alanlarını listedeki kayıtlı değerlerle doldur.
            DispatchDate = liste.DispatchDate;
            TrailerPlate = liste.TrailerPlate;
            if (liste.VehicleId is { } aracId)
            {
                var arac = AvailableVehicles.FirstOrDefault(v => v.Id == aracId);
                if (arac is null)
                {
                    // If the stored vehicle is no longer among the loaded vehicles, an option is
                    // rebuilt from the plate and capacities saved on the list so the selection
                    // still shows. A missing plate is shown as "(plaka yok)".
                    arac = new VehicleSecenek(aracId, liste.VehiclePlate ?? "(plaka yok)", "", liste.VehicleCapacityM3,
                        liste.VehicleCapacityPallets, liste.VehicleCapacityKg, Frigo: false, liste.TrailerPlate, Sablon: false);
                    AvailableVehicles.Add(arac);
                }
                SelectedVehicle = arac;
                // Aracın kendi plakası yoksa (şablon ya da plakasız kart) listedeki kayıtlı plaka geri konur.
                if (arac.Sablon || string.IsNullOrWhiteSpace(arac.Plaka))
                    if (!string.IsNullOrWhiteSpace(liste.VehiclePlate)) ManuelPlaka = liste.VehiclePlate;
            }

            if (liste.DriverId is { } soforId)
            {
                var sofor = AvailableDrivers.FirstOrDefault(d => d.Id == soforId);
                // Şoför kartı silinmiş/listede yoksa kayıtlı ad/TC/telefon ile seçim korunur.
                if (sofor is null && !string.IsNullOrWhiteSpace(liste.DriverName))
                {
                    // A driver card that cannot be found is rebuilt from the stored name, TC
                    // number and phone only when a name was saved; with no name, SelectedDriver
                    // ends up null.
                    sofor = new SoforSecenek(soforId, liste.DriverName, liste.DriverTcNo, liste.DriverPhone,
                        "Şoför kartı pasif/silinmiş — listedeki kayıtlı bilgiler korunuyor.");
                    AvailableDrivers.Add(sofor);
                }
                SelectedDriver = sofor;
            }
            else if (!string.IsNullOrWhiteSpace(liste.DriverName))
            {
                // Id 0 marks a driver typed in by hand; on save, the { Id: > 0 } checks send
                // DriverId as null but still send the name, TC number and phone.
                var elle = new SoforSecenek(0, liste.DriverName, liste.DriverTcNo, liste.DriverPhone,
                    "Şoför kartı bağlı değil — listedeki kayıtlı bilgiler korunuyor.");
                AvailableDrivers.Add(elle);
                SelectedDriver = elle;
            }
            else
            {
                SelectedDriver = null;
            }

            // Kalemleri sipariş satırına göre topla — sepet havuz KURULDUKTAN SONRA doldurulur.
            _bekleyenKalemler = liste.Items
                .Where(i => i.IsActive && !i.IsDeleted && i.OrderedQuantity > 0)
                .GroupBy(i => i.SalesOrderDetailId)
                .Select(g => (Sid: g.Key, Miktar: g.Sum(x => x.OrderedQuantity)))
                .ToList();

            // The pool has to exist before the pending items are placed, because
            // BekleyenKalemleriSepeteYukle looks each item up among the PoolOrders lines.
            await RefreshPoolAsync(ctx);
            BekleyenKalemleriSepeteYukle();

            // Araçsız liste kaydedilemez — kullanıcı uyarılır.
            if (SelectedVehicle is null && !IsReadOnlyMode)
                SetError("Bu listede araç kayıtlı değil — v2'de araçsız liste kaydedilemez. Üst şeritten araç seçin; kalemler araç seçilince yüklenir.");
        }
        catch (Exception ex)
        {
            // Any failure during loading, including in the pool refresh, is shown as a page error
            // instead of being thrown to the caller.
            SetError($"Çıkış listesi düzenleme için yüklenemedi: {ex.Message}");
        }
        finally
        {
            _duzenlemeYukleniyor = false;
            IsLoading = false;
        }
    }

    /// <summary>
    /// Places the quantities waiting in _bekleyenKalemler onto the matching pool lines. For
    /// example, two active items of 5 and 3 on sales order detail 42 arrive as one entry (42, 8).
    /// </summary>
    private void BekleyenKalemleriSepeteYukle()
    {
        // With no pending items or no basket yet, the pending list is kept untouched for a later
        // call.
        if (_bekleyenKalemler is null || Sepet is null) return;
        if (_bekleyenKalemler.Count == 0)
        {
            _bekleyenKalemler = null;
            return;
        }
        // The earlier flag value is saved and restored in finally, so a call made during
        // InitializeForEditAsync leaves the flag raised for the rest of that load.
        var eskiFiltre = _duzenlemeYukleniyor;
        _duzenlemeYukleniyor = true;
        try
        {
            // The lookup is keyed by SalesOrderDetailId, the same key the pending items were
            // grouped by.
            var havuz = PoolOrders.SelectMany(o => o.Lines)
                                  .ToDictionary(l => l.SalesOrderDetailId, l => l);
            var bekleyenler = _bekleyenKalemler;
            var eksik = 0;
            TopluAtamaYap(() =>
            {
                foreach (var (sid, miktar) in bekleyenler)
                {
                    if (havuz.TryGetValue(sid, out var satir))
                        satir.DuzenlemedenYukle(miktar);
                    else
                        eksik++; // sipariş satırı kapanmış/tamamen sevk edilmiş — kaydedilince listeden çıkar
                }
            });
            // Pending items are cleared after one pass, so they are loaded only once, even if some
            // were not found.
            _bekleyenKalemler = null;
            foreach (var o in PoolOrders) o.BildirSecim();
            // Yüklenen hal kayıtlı halin aynısı — ayrılırken "kaydedilmemiş iş" uyarısı gereksiz.
            _kaydedildi = true;
            // Items with no pool line are counted instead of failing the load; they are not in the
            // basket, so the next save drops them from the list.
            if (eksik > 0)
                SetError($"{eksik} kalem havuzda bulunamadı (sipariş satırı kapanmış ya da tamamen sevk edilmiş olabilir) — " +
                         "bu kalemler düzenleyicide görünmüyor; kaydederseniz listeden ÇIKARILIR.");
        }
        finally
        {
            _duzenlemeYukleniyor = eskiFiltre;
        }
    }

    /// <summary>Sepette en az bir kalem varsa ve sayfa salt okunur değilse kaydedilebilir.</summary>
    private bool KaydedilebilirMi() => TotalAssignedLineCount > 0 && !IsReadOnlyMode;

    /// <summary>
    /// Both save commands can run only while at least one line is assigned and the page is not
    /// read-only.
    /// </summary>
    [RelayCommand(CanExecute = nameof(KaydedilebilirMi))]
    private Task SaveDraftAsync() => KaydetAsync(onayla: false);

    [RelayCommand(CanExecute = nameof(KaydedilebilirMi))]
    private Task ConfirmPlanAsync() => KaydetAsync(onayla: true);

    /// <summary>Sepeti çıkış listesi olarak kaydeder (düzenlemede mevcut listeyi günceller); <paramref name="onayla"/>
    /// ise oluşan listeler ayrıca onaylanır.</summary>
    private async Task KaydetAsync(bool onayla, bool basariPenceresiGoster = true)
    {
        // Every exit path, including early returns after validation, passes through finally, which
        // clears IsLoading.
        try
        {
            IsLoading = true;
            ClearError();

            // Checks run in a fixed order: read-only, vehicle, warehouse, items, plate, then the
            // missing-trailer warning. The first failing check sets its message and stops the
            // save.
            if (IsReadOnlyMode) { SetError("Bu liste salt okunur — toplama başlamış liste düzenlenemez."); return; }
            // Araçsız liste kaydedilemez.
            if (SelectedVehicle is null) { SetError("Araç seçilmeden çıkış listesi kaydedilemez — üst şeritten araç seçin (plakasız kayıt yapılamaz)."); return; }
            if (WarehouseId <= 0) { SetError("Depo seçilmedi."); return; }

            // A null basket is treated as empty and ends at the "Kaydedilecek kalem yok" error;
            // only lines with AssignedCases above zero are saved.
            var satirlar = (Sepet?.Lines ?? new ObservableCollection<PoolLineItem>())
                .Where(l => l.AssignedCases > 0).ToList();
            if (satirlar.Count == 0) { SetError("Kaydedilecek kalem yok."); return; }
            // Plakasız çıkış listesi kaydedilemez (irsaliye plakasız kesilir).
            if (PlakaUyarisiGoster)
            {
                // A plate problem is a hard stop; the message differs only by whether the selected
                // vehicle is a template.
                SetError(SelectedVehicle.Sablon
                    ? $"\"{SelectedVehicle.Gosterim}\" bir ARAÇ ŞABLONUDUR — kendi plakası yoktur. Çıkışı yapacak aracın plakasını üst şeritteki \"Araç Plaka\" kutusuna girin; plakasız çıkış listesi kaydedilemez (irsaliye plakasız kesilir, e-İrsaliye reddedilir)."
                    : "Seçilen aracın kartında plaka yok — üst şeritteki \"Araç Plaka\" kutusuna çıkışın plakasını girin; plakasız çıkış listesi kaydedilemez (irsaliye plakasız kesilir, e-İrsaliye reddedilir).");
                return;
            }
            // Eksik bilgi engel değil UYARIdır.
            var eksikler = new List<string>();
            // The trailer-plate gap only warns and never blocks a save.
            if (DorseUyarisiGoster) eksikler.Add("araç çekici/TIR görünüyor ama dorse plakası boş");
            // İkinci (TEKRAR) basışta kayıt devam eder.
            if (eksikler.Count > 0 && !_eksikBilgiOnayli)
            {
                // First press: the flag is set and the save stops with a warning. Second press:
                // eksikler is not empty but the flag is now true, so the save continues. The flag
                // is cleared only after a successful save.
                _eksikBilgiOnayli = true;
                SetError("Eksik bilgiyle kaydetmek üzeresiniz: " + string.Join(" · ", eksikler) + ". " +
                         "Yine de kaydetmek için aynı düğmeye TEKRAR basın.");
                return;
            }

            // With no date chosen, the current local time is used.
            var tarih = DispatchDate ?? DateTime.Now;
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var servis = new DispatchListService(ctx);

            // The edit path replaces the vehicle, driver, date and lines all at once, and returns
            // before the basket is reset or the pool is refreshed, so the editor stays open.
            // When ConfirmPlanAsync started the save, a Draft list is also confirmed here.
            if (IsEditMode && _editListId is { } editListId)
            {
                // Düzenleme yolu: mevcut listenin araç/şoför/tarih + kalemleri toptan yerine konur; durum korunur.
                var guncelle = new UpdateDispatchListDto
                {
                    DispatchListId = editListId,
                    VehicleId = SelectedVehicle.Id,
                    DriverId = SelectedDriver is { Id: > 0 } d ? d.Id : null,
                    VehiclePlate = KayitPlakasi(),
                    TrailerPlate = string.IsNullOrWhiteSpace(TrailerPlate) ? null : TrailerPlate.Trim(),
                    DriverName = SelectedDriver?.AdSoyad,
                    DriverTcNo = SelectedDriver?.TcNo,
                    DriverPhone = SelectedDriver?.Telefon,
                    DispatchDate = tarih,
                    WarehouseId = WarehouseId,
                    Lines = satirlar.Select(l => new CreateDispatchLineDto
                    {
                        SalesOrderDetailId = l.SalesOrderDetailId,
                        Quantity = l.AssignedQuantity
                    }).ToList()
                };
                // A missing user id is sent as its default value, 0, to UpdateAsync.
                var guncelleSonuc = await servis.UpdateAsync(guncelle, _mainViewModel.CurrentUserId.GetValueOrDefault(),
                    _mainViewModel.CurrentUserDisplayName);
                if (!guncelleSonuc.IsSuccess) { SetError(guncelleSonuc.ErrorMessage ?? "Çıkış listesi güncellenemedi."); return; }

                // After a successful update both flags are reset, so leaving raises no prompt and
                // the next missing-info warning needs two presses again.
                _kaydedildi = true;
                _eksikBilgiOnayli = false;
                // Confirmation is tried only when the shown status text equals the Draft
                // description. For example, a list that is already Confirmed skips it and keeps
                // its status.
                if (onayla && EditStatusText == DispatchListStatus.Draft.GetDescription())
                {
                    var onaySonuc = await servis.ConfirmAsync(editListId, _mainViewModel.CurrentUserId.GetValueOrDefault());
                    // A failed confirm keeps the update already made and reports that the list
                    // stayed Draft.
                    if (!onaySonuc.IsSuccess) { SetError($"Liste güncellendi ancak onaylanamadı (Taslak kaldı): {onaySonuc.ErrorMessage}"); return; }
                    EditStatusText = DispatchListStatus.Confirmed.GetDescription();
                    SetSuccess($"Çıkış listesi güncellendi ve onaylandı: {EditDispatchNumber}");
                    return;
                }
                SetSuccess($"Çıkış listesi güncellendi: {EditDispatchNumber} — mevcut durum korundu ({EditStatusText}).");
                return;
            }

            // Tek liste de toplu oluşturma (CreateBatchAsync) yolundan yazılır.
            var dto = new CreateDispatchListDto
            {
                WarehouseId = WarehouseId,
                DispatchDate = tarih,
                VehicleId = SelectedVehicle.Id,
                VehiclePlate = KayitPlakasi(),
                TrailerPlate = string.IsNullOrWhiteSpace(TrailerPlate) ? null : TrailerPlate.Trim(),
                DriverId = SelectedDriver is { Id: > 0 } s ? s.Id : null,
                DriverName = SelectedDriver?.AdSoyad,
                DriverTcNo = SelectedDriver?.TcNo,
                DriverPhone = SelectedDriver?.Telefon,
                PlanSequence = 1,
                ScenarioCode = "MANUAL",
                Lines = satirlar.Select(l => new CreateDispatchLineDto
                {
                    SalesOrderDetailId = l.SalesOrderDetailId,
                    Quantity = l.AssignedQuantity
                }).ToList()
            };
            // Unlike UpdateAsync, CreateBatchAsync is given the nullable user id as it is.
            var sonuc = await servis.CreateBatchAsync(
                new CreateDispatchBatchDto { Lists = new List<CreateDispatchListDto> { dto } },
                _mainViewModel.CurrentUserId, _mainViewModel.CurrentUserDisplayName);
            if (!sonuc.IsSuccess) { SetError(sonuc.ErrorMessage ?? "Çıkış listesi oluşturulamadı."); return; }
            // Data is read without a null check once IsSuccess is true.
            var olusan = sonuc.Data!.Created;

            _kaydedildi = true;
            _eksikBilgiOnayli = false;

            // Onay istenmişse oluşan her liste onaylanır; onaylanamayanlar toplanır.
            var onayHatalari = new List<string>();
            if (onayla)
                foreach (var liste in olusan)
                {
                    // Each created list is confirmed on its own; one failure does not stop the
                    // rest, and each failure is recorded with its dispatch number.
                    var onayTazeler = await servis.ConfirmAsync(liste.Id, _mainViewModel.CurrentUserId.GetValueOrDefault());
                    if (!onayTazeler.IsSuccess) onayHatalari.Add($"{liste.DispatchNumber}: {onayTazeler.ErrorMessage}");
                }

            var no = string.Join(", ", olusan.Select(c => c.DispatchNumber));
            if (onayHatalari.Count > 0)
                SetError("Liste kaydedildi ancak onaylanamadı (Taslak kaldı): " + string.Join(" · ", onayHatalari.Take(5)));
            else
                SetSuccess(onayla
                    ? $"Çıkış listesi onaylandı ve depo hazırlığına gönderildi: {no}"
                    : $"Çıkış listesi taslak olarak kaydedildi: {no}");

            // Başarı özeti yalnız istenmişse ve liste oluştuysa kurulur.
            bool basariHazir = basariPenceresiGoster && olusan.Count > 0
                               && KayitBasariPenceresiniKur(olusan, onayla, onayHatalari);

            // Sepeti serbest bırak + havuzu yeniden kur (kapanan siparişler listeden çıkar)
            TopluAtamaYap(SepetiBosalt);
            // The date is reset to now for the next list while _duzenlemeYukleniyor is raised, and
            // the flag is lowered again straight afterwards.
            _duzenlemeYukleniyor = true;
            DispatchDate = DateTime.Now;
            _duzenlemeYukleniyor = false;
            // The flag is set again after the basket is emptied and the pool is refreshed, so
            // leaving right after a save does not prompt.
            _kaydedildi = true;
            await RefreshPoolAsync(ctx);
            ToplamlariTazele();

            // The success modal opens only after the pool is refreshed, so it appears over the
            // already reset page.
            if (basariHazir) IsKayitBasariModalOpen = true;
        }
        catch (Exception ex)
        {
            // A failure at any step, including after the lists were created, appears as a save
            // error; the finally block still clears IsLoading.
            SetError($"Kaydetme hatası: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // ── Kayıt başarı özeti ──

    public bool KayitBasariEkNumaralarVar => !string.IsNullOrWhiteSpace(KayitBasariEkNumaralar);
    /// <summary>
    /// True only when a confirmation warning was built by KayitBasariPenceresiniKur.
    /// </summary>
    public bool KayitBasariUyariVar => !string.IsNullOrWhiteSpace(KayitBasariUyari);

    /// <summary>Kayıt başarı özetini kurar: tüm listeler onaylandıysa "Oluşturuldu ve Onaylandı", aksi halde
    /// taslak notu; onaylanamayan listeler varsa ayrı uyarı gösterilir.</summary>
    private bool KayitBasariPenceresiniKur(List<DispatchListSummaryDto> olusan, bool onayla, List<string> onayHatalari)
    {
        // The first created list drives the summary fields; any others appear only as numbers in
        // KayitBasariEkNumaralar.
        var ana = olusan[0];
        KaydedilenListe = ana;
        // "All confirmed" needs both a confirm request and no recorded failures; saving as draft
        // always gives the draft texts.
        bool tumuOnaylandi = onayla && onayHatalari.Count == 0;
        KayitBasariBaslik = tumuOnaylandi ? "Çıkış Listesi Oluşturuldu ve Onaylandı" : "Çıkış Listesi Oluşturuldu";
        KayitBasariDurum = tumuOnaylandi ? "Durum: Onaylandı — depo hazırlığına gönderildi" : "Durum: Taslak — henüz depoya gönderilmedi";
        KayitBasariNotu = tumuOnaylandi
            ? "Liste artık Çıkış Listeleri sayfasında ve depo terminalinde görünür; toplama bu numara üzerinden yapılır."
            : "Liste Çıkış Listeleri sayfasında TASLAK olarak duruyor. Depo hazırlığının başlaması için oradan (ya da bu tezgâhta yeniden açıp) ONAYLAMANIZ gerekir.";
        KayitBasariPlaka = string.IsNullOrWhiteSpace(ana.VehiclePlate) ? "—" : ana.VehiclePlate!;
        KayitBasariSurucu = string.IsNullOrWhiteSpace(ana.DriverName) ? "—" : ana.DriverName!;
        var bilinmeyen = ana.HasUnknownPallet ? "?" : "";
        // Null planned cases and pallets count as zero. With PlannedPallets 2.5 and an unknown
        // pallet flagged, the text ends "2.5? palet"; 3 pallets with nothing unknown shows "3
        // palet".
        KayitBasariSayaclar = $"{ana.OrderCount} sipariş · {ana.ItemCount} kalem · " +
                              $"{(ana.PlannedCases ?? 0):N0} koli · {(ana.PlannedPallets ?? 0):0.#}{bilinmeyen} palet";
        KayitBasariEkNumaralar = olusan.Count > 1
            ? string.Join(", ", olusan.Skip(1).Select(c => c.DispatchNumber))
            : null;
        KayitBasariUyari = onayHatalari.Count > 0
            ? "Liste kuruldu ancak ONAYLANAMADI, TASLAK kaldı: " + string.Join(" · ", onayHatalari.Take(5))
            : null;
        // Always returns true; the caller uses the result to decide whether to open the modal.
        return true;
    }

    /// <summary>Çıkış Listeleri sayfasını görme yetkisi.</summary>
    public bool CikisListeleriGorulebilir => _mainViewModel.CanViewDispatchLists;

    [RelayCommand]
    private void CloseKayitBasariModal()
    {
        // Only hides the modal; the summary values are left as they are until the next save
        // rebuilds them.
        IsKayitBasariModalOpen = false;
    }

    /// <summary>Özeti kapatır ve Çıkış Listeleri sayfasına gider.</summary>
    [RelayCommand]
    private void KayitBasariListeyeGit()
    {
        IsKayitBasariModalOpen = false;
        // The modal is closed before navigating.
        _mainViewModel.NavigateToDispatchLists();
    }

    // ==================================================================
    //  KAPANIŞ KORUYUCUSU — "kaydedilmemiş iş var" kapısı
    // ==================================================================
    //
    // Sepette kaydedilmemiş kalem varken başka sayfaya gitmeden önce kullanıcıya
    // Kaydet / Kaydetmeden Ayrıl / İptal sorulur.

    /// <summary>Sepette kalem varsa ve kaydedilmediyse "kaydedilmemiş iş var" sayılır.</summary>
    public bool HasUnsavedWork => TotalAssignedLineCount > 0 && !_kaydedildi;

    /// <summary>
    /// The leave callback is kept until one of the three leave commands runs; only the two leave
    /// commands invoke it.
    /// </summary>
    public void RequestLeave(Action onConfirmLeave)
    {
        _bekleyenCikis = onConfirmLeave;
        IsLeaveConfirmOpen = true;
    }

    /// <summary>Kaydet → başarılıysa ayrıl; başarısızsa (hata gösterilir) kal.</summary>
    [RelayCommand]
    private async Task LeaveWithSaveAsync()
    {
        // Ayrılırken başarı özeti gösterilmez.
        await KaydetAsync(onayla: false, basariPenceresiGoster: false);
        // Any error left by KaydetAsync, including the first-press missing-info warning, keeps the
        // dialog open, and a second Leave press then goes on with the save.
        if (HasError) return; // kayıt hatası — modal açık kalır
        IsLeaveConfirmOpen = false;
        _bekleyenCikis?.Invoke();
        _bekleyenCikis = null;
    }

    /// <summary>Kaydetmeden ayrıl.</summary>
    [RelayCommand]
    private void LeaveWithoutSave()
    {
        IsLeaveConfirmOpen = false;
        // Marking the page as saved makes HasUnsavedWork false, so the same leave is not stopped
        // again.
        _kaydedildi = true;
        _bekleyenCikis?.Invoke();
        _bekleyenCikis = null;
    }

    [RelayCommand]
    private void CancelLeave()
    {
        // The stored callback is dropped, so a later save cannot trigger the leave that was
        // cancelled.
        IsLeaveConfirmOpen = false;
        _bekleyenCikis = null;
    }
}
