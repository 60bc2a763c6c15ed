/*
 * Provides the dispatch workbench's correction dialogs and its scenario planner: changing an
 * order's branch, editing a branch card, editing a shipping address's content, and splitting the
 * pool into vehicle scenarios whose first proposal fills the basket. Each open command loads data
 * through a service into bound properties and private fields (ids, owner), and the matching save
 * command later reads those fields, so a save only works after its open has succeeded. Every
 * database action creates its own DbContext from the factory, checks the result's IsSuccess,
 * ErrorMessage and Data, then refreshes the pool with that same context before closing the dialog.
 * Save errors stay inside the dialog's error property, while open and scenario errors go to the
 * page-level error. IsLoading is raised for each async action and always cleared in finally.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Desktop.ViewModels.Shared;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    /// <summary>
    /// These flags are true only when the message has non-whitespace text, so null, empty and blank
    /// messages all hide the error or note area.
    /// </summary>
    public bool SubeKartiModalHataVar => !string.IsNullOrWhiteSpace(SubeKartiModalHata);
    public bool AdresIcerikKullanimNotuVar => !string.IsNullOrWhiteSpace(AdresIcerikKullanimNotu);
    public bool AdresIcerikModalHataVar => !string.IsNullOrWhiteSpace(AdresIcerikModalHata);

    /// <summary>
    /// Plain concatenation, so a null EditDispatchNumber leaves the title ending in the dash.
    /// </summary>
    public string EditBaslik => "Çıkış Listesi Düzenle — " + EditDispatchNumber;

    /// <summary>
    /// Seçili siparişin şubesini değiştirir; sevk adresi ve bölge yeniden hesaplanır.
    /// Şube değişmediyse kayıt yapılmaz.
    /// </summary>
    [RelayCommand(CanExecute = nameof(SubeKaydedilebilirMi))]
    private async Task SaveSubeAsync()
    {
        // A null order id means no order is bound to the branch dialog, so nothing can be saved
        // until it is reopened.
        if (_subeModalOrderId is not int orderId)
        {
            SubeModalHata = "Düzenlenecek sipariş bulunamadı — pencereyi kapatıp yeniden açın.";
            return;
        }

        if (SubeKaydiKilitli)
        {
            // When the lock has no explanatory note, a generic "refresh the pool and retry"
            // message is shown instead.
            SubeModalHata = string.IsNullOrWhiteSpace(SubeModalDurumNotu)
                ? "Bu pencereden kayıt yapılamaz — havuzu yenileyip yeniden deneyin."
                : SubeModalDurumNotu;
            return;
        }

        // Null means no row is selected at all; removing the branch is a distinct list row, so it
        // still passes this check.
        if (SeciliSube is null)
        {
            SubeModalHata = "Kaydedilecek seçim yok — listeden bir şube seçin (şube bağını kaldırmak için "
                + "'— Şubesiz (ana müşteri) —' satırını seçin).";
            return;
        }

        // Choosing the branch the order already has (for example current id 12, selected 12) skips
        // the service call entirely, closes the dialog and reports that nothing was written.
        if (SeciliSube.Id == _subeModalMevcutSubeId)
        {
            IsSubeModalOpen = false;
            SetSuccess(SubeModalSiparisNo + ": şube değişmedi — kayıt yapılmadı.");
            return;
        }

        try
        {
            IsLoading = true;
            SubeModalHata = null;

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var service = new SalesOrderShippingEditService(ctx, SevkDuzeltmeKaynagi);
            // The service both changes the branch and recomputes the shipping address and zone;
            // its failure message is kept in the dialog so the user can pick again.
            var sonuc = await service.SiparisSubesiGuncelleAsync(
                orderId,
                SeciliSube.Id,
                null,
                _mainViewModel.CurrentUserId,
                _mainViewModel.CurrentUserDisplayName);
            if (!sonuc.IsSuccess)
            {
                SubeModalHata = sonuc.ErrorMessage ?? "Şube güncellenemedi.";
                return;
            }

            // The pool is reloaded before the dialog closes, so the success message appears over
            // rows that already show the new branch.
            await RefreshPoolAsync(ctx);
            IsSubeModalOpen = false;
            var ozet = sonuc.Data?.OzetMesaj;
            // A blank service summary falls back to a fixed text; otherwise the text is "order
            // number: summary".
            var basari = string.IsNullOrWhiteSpace(ozet)
                ? SubeModalSiparisNo + " siparişinin şubesi güncellendi — sevk adresi ve bölge yeniden "
                  + "hesaplandı. Fiyat ve vade değişmedi."
                : SubeModalSiparisNo + ": " + ozet;
            // Warnings are appended with " · ", e.g. summary "S" with warnings [a, b] gives "N: S
            // · a · b" for order N.
            if (sonuc.Data?.Uyarilar is { Count: > 0 } uyarilar)
                basari += " · " + string.Join(" · ", uyarilar);
            SetSuccess(basari);
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are shown inside the dialog instead of on the page, so the
            // dialog stays open.
            SubeModalHata = "Şube kaydetme hatası: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Seçili siparişin şube kartını (ad, telefon, teslimat bölgesi, rota sırası)
    /// düzenleme penceresinde açar.
    /// </summary>
    [RelayCommand]
    private async Task OpenSubeKartiModalAsync(PoolOrderItem? siparis)
    {
        // A null argument falls back to the currently selected pool order.
        siparis ??= SelectedOrder;
        if (siparis is null)
        {
            SetError("Şube kartını düzenlemek için önce bir sipariş seçin.");
            return;
        }

        // A missing or non-positive branch id means the order has no branch card to edit, so the
        // user is sent to assign one first.
        if (siparis.CustomerBranchId is not { } branchId || branchId <= 0)
        {
            SetError("'" + siparis.OrderNumber + "' siparişinde şube yok — önce 'Şube Düzenle…' ile bir "
                + "şube atayın. Yeni şube kartı Müşteriler ▸ Şubeler sayfasından açılır.");
            return;
        }

        try
        {
            ClearError();
            SubeKartiModalHata = null;
            IsLoading = true;

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var servis = new DispatchListService(ctx, null, null);

            // The main customer id is passed alongside the branch id for the card lookup.
            var sonuc = await servis.SubeKartiAsync(branchId, siparis.CustomerId);
            if (!sonuc.IsSuccess)
            {
                SetError(sonuc.ErrorMessage ?? "Şube kartı okunamadı.");
                return;
            }

            var kart = sonuc.Data!;

            // The zone query receives the card's current zone id; if that query fails the dialog
            // still opens, offering only the no-zone entry.
            var bolgelerSonuc = await servis.TeslimatBolgeleriAsync(kart.DeliveryZoneId);
            // Id 0 is the sentinel for "no zone" and is always the first option.
            var bolgeler = new List<TeslimatBolgesiSecenekDto>
            {
                new TeslimatBolgesiSecenekDto { Id = 0, ZoneName = "— Bölgesiz —" },
            };
            if (bolgelerSonuc.IsSuccess)
                bolgeler.AddRange(bolgelerSonuc.Data!);

            // Branch and main-customer ids are kept for SaveSubeKartiAsync, which reads them
            // instead of the current selection.
            _subeKartiBranchId = kart.Id;
            _subeKartiAnaMusteriId = kart.AnaMusteriId;
            SubeKartiSiparisNo = siparis.OrderNumber;
            SubeKartiAnaMusteri = kart.AnaMusteriAdi;
            SubeKartiKodu = kart.PartnerCode;
            SubeKartiAd = kart.Ad;
            SubeKartiTelefon = kart.Telefon;
            SubeKartiRotaSirasi = kart.RouteOrder;

            // A null zone is mapped to 0 so it matches the sentinel entry.
            var mevcutBolgeId = kart.DeliveryZoneId ?? 0;

            TeslimatBolgeleri = new ObservableCollection<TeslimatBolgesiSecenekDto>(bolgeler);
            // If the card's zone is not among the returned options (e.g. zone 7 absent), the
            // no-zone entry is preselected; saving without changing it sends a null zone.
            SeciliTeslimatBolgesi = bolgeler.FirstOrDefault(z => z.Id == mevcutBolgeId) ?? bolgeler[0];
            IsSubeKartiModalOpen = true;
        }
        catch (Exception ex)
        {
            SetError("Şube kartı penceresi açılamadı: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseSubeKartiModal() => IsSubeKartiModalOpen = false;

    [RelayCommand]
    private async Task SaveSubeKartiAsync()
    {
        // A null id means no card was loaded by OpenSubeKartiModalAsync.
        if (_subeKartiBranchId is not int branchId)
        {
            SubeKartiModalHata = "Düzenlenecek şube kartı bulunamadı — pencereyi kapatıp yeniden açın.";
            return;
        }

        if (string.IsNullOrWhiteSpace(SubeKartiAd))
        {
            SubeKartiModalHata = "Şube adı boş olamaz.";
            return;
        }

        // A null route order is allowed and 0 is accepted; only negative values are rejected.
        if (SubeKartiRotaSirasi is { } rota && rota < 0)
        {
            SubeKartiModalHata = "Rota sırası negatif olamaz.";
            return;
        }

        try
        {
            IsLoading = true;
            SubeKartiModalHata = null;

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var servis = new DispatchListService(ctx, null, null);

            // The trimmed name is sent, and the zone sentinel 0 or an empty selection becomes a
            // null DeliveryZoneId.
            var sonuc = await servis.SubeKartiGuncelleAsync(
                branchId,
                _subeKartiAnaMusteriId,
                new SubeKartiGuncelleDto
                {
                    Ad = SubeKartiAd.Trim(),
                    Telefon = SubeKartiTelefon,
                    DeliveryZoneId = (SeciliTeslimatBolgesi?.Id ?? 0) > 0
                        ? SeciliTeslimatBolgesi!.Id
                        : null,
                    RouteOrder = SubeKartiRotaSirasi,
                },
                _mainViewModel.CurrentUserId,
                _mainViewModel.CurrentUserDisplayName);
            if (!sonuc.IsSuccess)
            {
                SubeKartiModalHata = sonuc.ErrorMessage ?? "Şube kartı güncellenemedi.";
                return;
            }

            // Same order as the branch save: reload the pool with this context, then close the
            // dialog and report.
            await RefreshPoolAsync(ctx);
            IsSubeKartiModalOpen = false;
            var veri = sonuc.Data!;
            // Warnings are joined with single spaces after the summary; with no warnings only the
            // summary is shown.
            SetSuccess(veri.OzetMesaj
                + (veri.Uyarilar.Count > 0 ? " " + string.Join(" ", veri.Uyarilar) : ""));
        }
        catch (Exception ex)
        {
            SubeKartiModalHata = "Şube kartı kaydetme hatası: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Seçili siparişin sevk adresi kartını açar. Paylaşımlı adreste kullanım notu
    /// gösterilir; sevk kilidi varsa not kilit mesajıyla genişletilir.
    /// </summary>
    [RelayCommand]
    private async Task OpenAdresIcerikModalAsync(PoolOrderItem? siparis)
    {
        siparis ??= SelectedOrder;
        if (siparis is null)
        {
            SetError("Sevk adresi kartını düzenlemek için önce bir sipariş seçin.");
            return;
        }

        try
        {
            ClearError();
            AdresIcerikModalHata = null;
            IsLoading = true;

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var service = new SalesOrderShippingEditService(ctx, SevkDuzeltmeKaynagi);
            // The address is read through the order, so the service decides which address record
            // (branch or main account) belongs to it.
            var sonuc = await service.SevkAdresiIcerigiAsync(siparis.OrderId);
            if (!sonuc.IsSuccess)
            {
                SetError(sonuc.ErrorMessage ?? "Sevk adresi okunamadı.");
                return;
            }

            var veri = sonuc.Data!;

            // Header fields are reset before loading so values from a previously opened order do
            // not remain on the form.
            AdresFormu.Vkn = null;
            AdresFormu.CustomerDisplayName = siparis.CustomerName;
            AdresFormu.BranchName = string.IsNullOrWhiteSpace(siparis.BranchName) ? null : siparis.BranchName;
            AdresFormu.StatusMessage = null;
            // The DTO is copied into an Address entity for the form; AddressType is "FATURA" when
            // the record is a billing address and "SEVKIYAT" otherwise.
            await AdresFormu.LoadFromAsync(new CYRIVIA.Domain.Entities.MDM.Address
            {
                Id = veri.AddressId,
                EntityType = "BusinessPartner",
                EntityId = veri.SahipEntityId,
                AddressType = veri.IsBillingAddress
                    ? "FATURA"
                    : "SEVKIYAT",
                AddressLine1 = veri.AddressLine1,
                AddressLine2 = veri.AddressLine2,
                Neighborhood = veri.Neighborhood,
                StreetName = veri.StreetName,
                BuildingName = veri.BuildingName,
                BuildingNumber = veri.BuildingNumber,
                PostalCode = veri.PostalCode,
                CountryId = veri.CountryId,
                CityId = veri.CityId,
                DistrictId = veri.DistrictId,
                Latitude = veri.Latitude,
                Longitude = veri.Longitude,
                IsBillingAddress = veri.IsBillingAddress,
                IsShippingAddress = veri.IsShippingAddress,
                IsDefault = veri.IsDefault,
            });
            // Order, address and owner ids are stored for SaveAdresIcerikAsync, which uses them
            // rather than the current selection.
            _adresIcerikOrderId = veri.OrderId;
            _adresIcerikAddressId = veri.AddressId;
            _adresIcerikSahipId = veri.SahipEntityId;
            AdresIcerikSiparisNo = veri.OrderNumber;
            // The owner line tells whether the record belongs to the branch or to the main
            // account, with the address id for reference.
            AdresIcerikSahip = veri.SubeAdresi
                ? $"{veri.SahipAdi} · ŞUBE adresi (#{veri.AddressId})"
                : $"{veri.SahipAdi} · ANA CARİ adresi (#{veri.AddressId})";
            AdresIcerikPaylasimli = veri.Paylasimli;
            AdresIcerikKullanimNotu = veri.KullanimNotu;

            // The lock is checked only for shared addresses; an unsuccessful or unlocked result
            // leaves the usage note as the service returned it.
            if (veri.Paylasimli)
            {
                var kilitSonuc = await service.SevkKilidiAsync(siparis.OrderId);
                if (kilitSonuc.IsSuccess && kilitSonuc.Data is { Kilitli: true } kilit)
                {
                    // For a locked order, the lock message and a warning that saving would move
                    // the order to a new address record and be rejected are placed before the
                    // original usage note.
                    AdresIcerikKullanimNotu = kilit.Mesaj
                        + " Bu adres paylaşımlı olduğu için kayıt siparişi YENİ bir adres kaydına çevirecek "
                        + "ve REDDEDİLECEK — yalnız metni düzeltmek için Müşteriler ▸ Şubeler / Adresler sayfasını kullanın. "
                        + AdresIcerikKullanimNotu;
                }
            }

            IsAdresIcerikModalOpen = true;
        }
        catch (Exception ex)
        {
            SetError("Sevk adresi kartı penceresi açılamadı: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseAdresIcerikModal() => IsAdresIcerikModalOpen = false;

    [RelayCommand]
    private async Task SaveAdresIcerikAsync()
    {
        // Both a bound order and a positive address id are required; either missing means the
        // dialog was not loaded.
        if (_adresIcerikOrderId is not int orderId || _adresIcerikAddressId <= 0)
        {
            AdresIcerikModalHata = "Düzenlenecek adres bulunamadı — pencereyi kapatıp yeniden açın.";
            return;
        }

        // General form validation runs first, then the district is required separately because the
        // pool's missing-address badge checks city plus district.
        if (!AdresFormu.Validate(out var adresDogrulamaMesaji))
        {
            AdresIcerikModalHata = adresDogrulamaMesaji;
            return;
        }
        if (AdresFormu.SelectedDistrict == null)
        {
            AdresIcerikModalHata = "İlçe seçilmelidir — havuzdaki 'adres eksik' rozeti İl + İLÇE arar; ilçesiz kayıtta satır kırmızı kalır.";
            return;
        }

        try
        {
            IsLoading = true;
            AdresIcerikModalHata = null;

            // The address is rebuilt for the owner id captured when the dialog opened.
            var address = AdresFormu.BuildAddress("BusinessPartner", _adresIcerikSahipId);
            // A null first line is sent as an empty string and a null city as 0.
            var icerik = new SevkAdresiIcerikGuncelleDto
            {
                AddressLine1 = address.AddressLine1 ?? "",
                AddressLine2 = address.AddressLine2,
                Neighborhood = address.Neighborhood,
                StreetName = address.StreetName,
                BuildingName = address.BuildingName,
                BuildingNumber = address.BuildingNumber,
                PostalCode = address.PostalCode,
                CountryId = address.CountryId,
                CityId = address.CityId ?? 0,
                DistrictId = address.DistrictId,
                Latitude = address.Latitude,
                Longitude = address.Longitude,
                IsBillingAddress = address.IsBillingAddress,
                IsShippingAddress = address.IsShippingAddress,
                IsDefault = address.IsDefault,
            };

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var service = new SalesOrderShippingEditService(ctx, SevkDuzeltmeKaynagi);
            var sonuc = await service.SevkAdresiIcerigiGuncelleAsync(
                orderId,
                _adresIcerikAddressId,
                icerik,
                _mainViewModel.CurrentUserId,
                _mainViewModel.CurrentUserDisplayName);
            if (!sonuc.IsSuccess)
            {
                AdresIcerikModalHata = sonuc.ErrorMessage ?? "Sevk adresi içeriği güncellenemedi.";
                return;
            }

            // Postal-code learning runs only after the service accepts the change, and before the
            // pool reload.
            await AdresFormu.LearnPostalCodeAsync();
            await RefreshPoolAsync(ctx);

            IsAdresIcerikModalOpen = false;
            var veri = sonuc.Data!;
            // Warnings, if any, are appended to the summary with single spaces.
            SetSuccess(veri.OzetMesaj + (veri.Uyarilar.Count > 0 ? " " + string.Join(" ", veri.Uyarilar) : ""));
        }
        catch (Exception ex)
        {
            AdresIcerikModalHata = "Sevk adresi kaydetme hatası: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseUstDuzeltmeModal()
    {
        // Nothing closes while an operation is running, so a save in progress cannot lose its
        // dialog.
        if (IsLoading)
            return;
        // Only one dialog closes per call, in fixed precedence: success popup, address content,
        // branch card, branch, package, address; e.g. with both the branch card and branch dialogs
        // open, the first call closes the card and the second the branch dialog.
        if (IsKayitBasariModalOpen)
        {
            IsKayitBasariModalOpen = false;
            return;
        }
        if (IsAdresIcerikModalOpen)
        {
            IsAdresIcerikModalOpen = false;
            return;
        }
        if (IsSubeKartiModalOpen)
        {
            IsSubeKartiModalOpen = false;
            return;
        }
        if (IsSubeModalOpen)
        {
            IsSubeModalOpen = false;
            return;
        }
        if (IsPaketModalOpen)
        {
            IsPaketModalOpen = false;
            return;
        }
        if (IsAdresModalOpen)
        {
            IsAdresModalOpen = false;
        }
    }

    /// <summary>
    /// Havuzu filtreleriyle senaryolara böl ve senaryo panelini aç.
    /// </summary>
    [RelayCommand]
    private async Task BuildScenariosAsync()
    {
        try
        {
            IsLoading = true;
            ClearError();

            await using var ctx = await _contextFactory.CreateDbContextAsync();
            var servis = new DispatchListService(ctx, null, null);

            // The active date preset is converted into a From/To delivery range for the request.
            var tarih = TarihAraligi(ActiveDatePreset);
            // The request mirrors the pool's filters: warehouse 0 becomes null, blank search
            // becomes null, other text is trimmed, and fully planned orders are always hidden.
            var istek = new DispatchScenarioRequestDto
            {
                Filter = new DispatchPoolFilterDto
                {
                    WarehouseId = WarehouseId > 0 ? WarehouseId : null,
                    SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                    ZoneKey = SelectedZoneKey,
                    CityId = SelectedCity?.Id,
                    District = SelectedDistrict?.Ad,
                    ProductId = SelectedProduct?.Id,
                    CustomerId = SelectedCustomer?.Id,
                    DeliveryDateFrom = tarih.From,
                    DeliveryDateTo = tarih.To,
                    HideFullyPlanned = true,
                    // Düzenlemede listenin kendi dilimleri havuzdan hariç tutulur.
                    ExcludeDispatchListId = _editListId,
                },
                MaxLists = ScenarioVehicleCount > 0 ? ScenarioVehicleCount : 3,
                AllowPartialLines = true,
            };

            var sonuc = await servis.BuildScenariosAsync(istek);
            if (!sonuc.IsSuccess)
            {
                SetError(sonuc.ErrorMessage ?? "Senaryolar üretilemedi.");
                return;
            }

            // Scenarios and warnings replace the previous collections rather than being merged
            // into them.
            Scenarios = new ObservableCollection<DispatchScenarioDto>(sonuc.Data!.Scenarios);
            ScenarioWarnings = new ObservableCollection<string>(sonuc.Data.Warnings);
            IsScenarioPanelOpen = true;
        }
        catch (Exception ex)
        {
            SetError("Senaryo üretilirken hata: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void CloseScenarioPanel() => IsScenarioPanelOpen = false;

    /// <summary>
    /// Senaryoyu uygula — yalnız ilk aracın önerisi sepete alınır, panel kapanır; diğer
    /// araç önerileri uygulanmaz. Havuzda bulunmayan kalemler için uyarı verilir.
    /// </summary>
    [RelayCommand]
    private void ApplyScenario(DispatchScenarioDto? senaryo)
    {
        // A null scenario is ignored without any message.
        if (senaryo is null)
            return;

        if (IsReadOnlyMode)
        {
            SetError("Bu liste salt okunur — senaryo uygulanamaz.");
            return;
        }

        // Only the first vehicle list of the scenario is used; a scenario with no lists is
        // rejected.
        var ilk = senaryo.Lists.FirstOrDefault();
        if (ilk is null)
        {
            SetError("Senaryoda uygulanacak araç önerisi yok.");
            return;
        }

        // The proposed vehicle is selected only if it exists in AvailableVehicles; otherwise the
        // current vehicle selection is kept.
        if (ilk.VehicleId is { } vid)
        {
            var arac = AvailableVehicles.FirstOrDefault(v => v.Id == vid);
            if (arac is not null)
                SelectedVehicle = arac;
        }

        // Checked after the vehicle step; without a basket the method stops before any pool line
        // is changed.
        if (Sepet is null)
        {
            SetError("Senaryo uygulanamadı — önerinin aracı kayıtlı araçlar arasında bulunamadı; "
                + "önce üst şeritten araç seçin.");
            return;
        }

        var eksik = 0;
        // The counter is captured by the lambda and counts scenario lines with no matching pool
        // line.
        TopluAtamaYap(() =>
        {
            // The basket is emptied first, so applying a scenario replaces the current plan
            // instead of adding to it.
            SepetiBosalt();
            // Pool lines are indexed by SalesOrderDetailId across all orders; ToDictionary
            // requires each id to appear only once, otherwise it throws.
            var havuz = PoolOrders
                .SelectMany(o => o.Lines)
                .ToDictionary(l => l.SalesOrderDetailId, l => l);
            foreach (var satir in ilk.Lines)
            {
                if (!havuz.TryGetValue(satir.SalesOrderDetailId, out var kalem))
                {
                    eksik++;
                    continue;
                }

                // The scenario's case count is written straight onto the matching pool line.
                kalem.AssignedCases = satir.Cases;
            }
        });

        IsScenarioPanelOpen = false;
        // Each pool order is notified after the batch finishes, so selection state is refreshed
        // once rather than per line.
        foreach (var o in PoolOrders)
            o.BildirSecim();

        // Example: a scenario with 3 lists leaves 2 unapplied proposals, which the message
        // reports.
        var kalan = senaryo.Lists.Count - 1;
        // N0 formats the case total with thousands separators per the current culture and no
        // decimals.
        var mesaj = $"\"{senaryo.Title}\" — ilk aracın ({ilk.VehiclePlate}) önerisi sepete alındı: {ilk.Cases:N0} koli.";
        if (kalan > 0)
            mesaj += $" Kalan {kalan} araç önerisi uygulanmadı: bu ekran TEK araç planlar — listeyi kaydedip kalan siparişler için yeni liste oluşturun.";
        // Lines missing from the current pool are skipped and only counted in the message.
        if (eksik > 0)
            mesaj += $" {eksik} kalem aktarılamadı (havuz filtresi değişmiş olabilir).";
        SetSuccess(mesaj);
    }
}
