/*
 * Manages the dispatch workbench's pool of unprocessed sales orders, the filter state that is sent
 * to the server query, and the cart (Sepet) of order lines loaded onto the selected vehicle.
 * LoadDataAsync and RefreshAsync open a DbContext, load the vehicle/driver dictionaries and then
 * refresh the pool. HavuzuSunucudanCekAsync builds a DispatchPoolFilterDto from the current
 * filters, then rebuilds PoolOrders, the order index, the visible line id set, zone chips, totals,
 * warnings and filter option lists. Filter commands change selections, with _filtreDolduruluyor
 * raised around programmatic changes, and then refresh. Cart commands check SepeteEklenebilirMi,
 * change line assignments, refresh the order card and totals, and use TopluAtamaYap to defer
 * recalculation in bulk operations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Domain.Helpers;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Infrastructure.Services.Sales;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales
{
    /// <summary>
    /// Sevkiyat iş tezgâhı: işlenmeyen siparişlerin havuzu, seçilen araca yüklenen sepet
    /// ve filtreler. Filtreler sunucu sorgusuna gider (SQL), istemcide süzülmez.
    ///
    /// Seçim "önce araç seçilir, sonra kalem eklenir" varsayımını uygular: sepet
    /// yoksa kalem eklenemez.
    /// </summary>
    public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
    {
        /// <summary>Kalemler panelini açar/kapatır.</summary>
        [RelayCommand]
        private void ToggleKalemlerPaneli()
        {
            IsKalemlerPaneliAcik = !IsKalemlerPaneliAcik;
        }

        /// <summary>Sağ bilgi panelini kapatır/açar.</summary>
        [RelayCommand]
        private void ToggleSagPanel()
        {
            IsSagPanelAcik = !IsSagPanelAcik;
        }

        /// <summary>
        /// Bölge çiplerinin seçimini <see cref="SelectedZoneKey"/>'e göre yeniden işaretler.
        /// Çip tıklaması, filtre temizleme ve tek filtre gevşetme buradan geçer.
        /// </summary>
        private void BolgeCipleriniIsaretle()
        {
            // When SelectedZoneKey is null, every chip whose key is not null ends up unselected.
            foreach (var zone in Zones)
            {
                zone.IsSelected = zone.ZoneKey == SelectedZoneKey;
            }
        }

        // ----- Havuz özeti -----

        public string PoolSummary
        {
            get
            {
                // Sums assigned cases over all pool orders, including fully assigned ones hidden
                // by the view. A total of zero or less means nothing is assigned yet.
                var tamAtanan = PoolOrders.Sum(o => o.AtananKoli);
                if (tamAtanan <= 0)
                {
                    // Atama yokken sunucunun verdiği havuz toplamları olduğu gibi gösterilir.
                    return $"{PoolTotals.OrderCount} sipariş · {PoolTotals.LineCount} satır · {PoolTotals.Cases:N0} koli · {(PoolTotals.WeightKg / 1000m):N1} ton";
                }

                // Each remaining figure subtracts assigned amounts from the server totals and is
                // clamped at zero. Lines subtract only fully assigned lines, while cases and
                // weight subtract partial assignments too. Example: LineCount 40 with 12 fully
                // assigned lines gives 28; Cases 500 minus 120 assigned gives 380; 12500 kg minus
                // 2500 kg gives 10000 kg, shown as 10.0 ton.
                var kalanSatir = Math.Max(0, PoolTotals.LineCount - PoolOrders.Sum(o => o.TamAtananSatirSayisi));
                var kalanKoli = Math.Max(0, PoolTotals.Cases - tamAtanan);
                var kalanKg = Math.Max(0m, PoolTotals.WeightKg - PoolOrders.Sum(o => o.AtananAgirlikKg));
                // The order count is not taken from PoolTotals but from the orders that are still
                // not fully assigned.
                return $"kalan {GorunenSiparisSayisi} sipariş · {kalanSatir} satır · {kalanKoli:N0} koli · {(kalanKg / 1000m):N1} ton";
            }
        }

        /// <summary>Tamamen atanmamış, yani havuzda görünen sipariş sayısı.</summary>
        public int GorunenSiparisSayisi
        {
            // Uses the same TamamenAtandi test as the view filter in HavuzGorunumFiltresiniKur, so
            // the count matches the rows shown.
            get { return PoolOrders.Count(o => !o.TamamenAtandi); }
        }

        public bool HasSelectedVehicle
        {
            get { return SelectedVehicle != null; }
        }

        public bool DorseBeklenir
        {
            get
            {
                // A trailer is expected when the vehicle type, after TurkishText.Katla, contains
                // "TIR", or when the vehicle already carries a non-blank Dorse value. With no
                // vehicle the result is false.
                return SelectedVehicle != null
                       && (TurkishText.Katla(SelectedVehicle.Tip).Contains("TIR")
                           || !string.IsNullOrWhiteSpace(SelectedVehicle.Dorse));
            }
        }

        public bool DorseUyarisiGoster
        {
            // Warns only when a trailer is expected and no trailer plate has been typed.
            get { return DorseBeklenir && string.IsNullOrWhiteSpace(TrailerPlate); }
        }

        /// <summary>
        /// Dorse alanı araç seçilmemişken, dorse beklenen araçta ya da plakası elle girilen
        /// araçta görünür.
        /// </summary>
        public bool DorseAlaniGorunur
        {
            // With no vehicle selected this is true, so the field is visible before any vehicle is
            // chosen.
            get { return SelectedVehicle == null || DorseBeklenir || PlakaGirisiGerekli; }
        }

        /// <summary>
        /// Şablon araçta ya da plakası boş araçta plaka elle girilmelidir; aksi hâlde
        /// aracın kendi plakası kullanılır.
        /// </summary>
        public bool PlakaGirisiGerekli
        {
            get
            {
                // A template vehicle needs a typed plate even if its Plaka is filled in.
                return SelectedVehicle != null
                       && (SelectedVehicle.Sablon || string.IsNullOrWhiteSpace(SelectedVehicle.Plaka));
            }
        }

        public bool PlakaUyarisiGoster
        {
            get { return PlakaGirisiGerekli && string.IsNullOrWhiteSpace(ManuelPlaka); }
        }

        /// <summary>
        /// Kayda düşecek plaka: elle giriş gerekiyorsa girilen plaka (boşsa null),
        /// değilse aracın plakası.
        /// </summary>
        private string KayitPlakasi()
        {
            // A blank manual plate yields null rather than an empty string; a typed plate is
            // trimmed.
            if (PlakaGirisiGerekli)
            {
                return string.IsNullOrWhiteSpace(ManuelPlaka) ? null : ManuelPlaka.Trim();
            }
            // Returns null when no vehicle is selected.
            return SelectedVehicle?.Plaka;
        }

        // ----- Elle şoför satırı -----

        /// <summary>
        /// TCKN denetimi: boş kabul edilir; yazıldıysa tam 11 rakam olmalıdır.
        /// </summary>
        public bool ElleTcHatali
        {
            get
            {
                // The value is trimmed before checking. Examples: null or "" is accepted; "
                // 12345678901 " is valid; "1234567890" (10 characters) and "1234567890a" are
                // invalid.
                var tc = ElleSoforTc?.Trim();
                if (string.IsNullOrEmpty(tc))
                {
                    return false;
                }
                return tc.Length != 11 || !tc.All(char.IsDigit);
            }
        }

        public bool ElleSoforOnaylanabilir
        {
            // A name is required; a TCKN is optional, but if one is given it must pass
            // ElleTcHatali.
            get { return !string.IsNullOrWhiteSpace(ElleSoforAd) && !ElleTcHatali; }
        }

        [RelayCommand]
        private void ElleSoforFormAcKapat()
        {
            IsElleSoforFormAcik = !IsElleSoforFormAcik;
        }

        /// <summary>
        /// Elle girilen şoförü AvailableDrivers koleksiyonuna koyup seçer; eşit bir seçenek
        /// zaten listedeyse o seçilir. Formu kapatıp alanları temizler.
        /// </summary>
        [RelayCommand]
        private void ElleSoforOnayla()
        {
            // The command does nothing while the form is not confirmable, so the form stays open
            // with its values.
            if (!ElleSoforOnaylanabilir)
            {
                return;
            }

            // Builds the option with id 0 and trimmed fields; a blank TCKN or phone is stored as
            // null.
            var yeni = new SoforSecenek(
                0,
                ElleSoforAd.Trim(),
                string.IsNullOrWhiteSpace(ElleSoforTc) ? null : ElleSoforTc.Trim(),
                string.IsNullOrWhiteSpace(ElleSoforTel) ? null : ElleSoforTel.Trim(),
                "Elle girilen şoför — kart bağı yok; ad/TCKN/telefon listenin snapshot'ına kaydedilir.");

            // Matching uses SoforSecenek's == operator. An existing equal option is selected
            // instead of adding a duplicate entry.
            var mevcut = AvailableDrivers.FirstOrDefault(d => d == yeni);
            if (mevcut is null)
            {
                AvailableDrivers.Add(yeni);
            }
            SelectedDriver = mevcut ?? yeni;

            // The form is closed and its fields are cleared only after the driver has been
            // selected.
            IsElleSoforFormAcik = false;
            ElleSoforAd = null;
            ElleSoforTc = null;
            ElleSoforTel = null;
        }

        /// <summary>
        /// Ekrana geri dönülünce: düzenleme modunda değilse ve hiç atama yoksa sevk tarihi
        /// bugüne çekilir; araç/şoför sözlükleri arka planda tazelenir.
        /// </summary>
        public override void OnNavigatedBack()
        {
            base.OnNavigatedBack();

            // Resets the date only when not editing and no line is assigned. The
            // _duzenlemeYukleniyor flag is true only for the duration of the DispatchDate
            // assignment.
            if (!IsEditMode && TotalAssignedLineCount == 0)
            {
                _duzenlemeYukleniyor = true;
                DispatchDate = DateTime.Now;
                _duzenlemeYukleniyor = false;
            }

            // Havuza dokunulmaz; yalnız sözlükler tazelenir.
            _ = SozlukleriTazeleAsync();
        }

        // ----- Veri yükleme -----

        [RelayCommand]
        public async Task LoadDataAsync()
        {
            // Dictionaries and pool share one context and load in sequence, dictionaries first.
            // Any exception becomes an error message, and IsLoading is reset in finally either
            // way.
            try
            {
                IsLoading = true;
                ClearError();

                await using var ctx = await _contextFactory.CreateDbContextAsync();
                await SozlukleriYukleAsync(ctx);
                await RefreshPoolAsync(ctx);
            }
            catch (Exception ex)
            {
                SetError($"Depo çıkışı ekranı yüklenemedi: {ex.Message}");
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task RefreshAsync()
        {
            // Unlike LoadDataAsync, this method has no catch and does not clear the error. An
            // exception propagates to the caller, while IsLoading is still reset. Dictionaries are
            // force-reloaded with zorla: true.
            await using var ctx = await _contextFactory.CreateDbContextAsync();
            try
            {
                IsLoading = true;
                await SozlukleriYukleAsync(ctx, zorla: true);
                await RefreshPoolAsync(ctx);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Sözlükleri kendi bağlamıyla zorla tazeler; hata olursa yalnız hata mesajı gösterilir.
        /// </summary>
        private async Task SozlukleriTazeleAsync()
        {
            // Runs without being awaited from OnNavigatedBack, so every failure is turned into an
            // error message here.
            try
            {
                await using var ctx = await _contextFactory.CreateDbContextAsync();
                await SozlukleriYukleAsync(ctx, zorla: true);
            }
            catch (Exception ex)
            {
                SetError($"Araç/şoför listesi tazelenemedi: {ex.Message}");
            }
        }

        /// <summary>
        /// Havuzu sunucudan çeker: kullanıcı filtreleri sorguya gider; tamamen planlananlar
        /// gizlenir, düzenlenen liste hariç tutulur.
        /// </summary>
        private async Task HavuzuSunucudanCekAsync(CyriviaDbContext ctx)
        {
            // The date range comes from ActiveDatePreset; an unknown or null preset gives no
            // bounds.
            var (from, to) = TarihAraligi(ActiveDatePreset);
            var readService = new DispatchListService(ctx, null, null);
            // A WarehouseId of zero or less and a blank search text are sent as null. Fully
            // planned orders are always hidden on the server, and the list being edited
            // (_editListId) is excluded.
            var filter = new DispatchPoolFilterDto
            {
                WarehouseId = WarehouseId > 0 ? WarehouseId : null,
                SearchText = string.IsNullOrWhiteSpace(SearchText) ? null : SearchText.Trim(),
                ZoneKey = SelectedZoneKey,
                CityId = SelectedCity?.Id,
                District = SelectedDistrict?.Ad,
                ProductId = SelectedProduct?.Id,
                CustomerId = SelectedCustomer?.Id,
                DeliveryDateFrom = from,
                DeliveryDateTo = to,
                OnlyPartiallyShipped = OnlyPartiallyShipped,
                OnlyMissingAddress = OnlyMissingAddress,
                HideFullyPlanned = true,
                ExcludeDispatchListId = _editListId
            };

            var poolResult = await readService.GetPoolAsync(filter);
            // On failure the error is shown and the previous pool, index and totals are left
            // unchanged.
            if (!poolResult.IsSuccess)
            {
                SetError(poolResult.ErrorMessage ?? "Havuz yüklenemedi.");
                return;
            }

            var havuz = poolResult.Data!;

            // Each order item receives AtamaDegisti as its callback for assignment changes.
            PoolOrders = new ObservableCollection<PoolOrderItem>(
                havuz.Orders.Select(o => new PoolOrderItem(o, AtamaDegisti)));
            // The default view belongs to the collection instance, so the filter must be installed
            // again on each new PoolOrders collection.
            HavuzGorunumFiltresiniKur();

            // The index maps OrderId to item. A duplicate id is overwritten by the later item
            // instead of throwing.
            _havuzSiparisIndeksi = new Dictionary<int, PoolOrderItem>(PoolOrders.Count);
            foreach (var siparis in PoolOrders)
            {
                _havuzSiparisIndeksi[siparis.OrderId] = siparis;
            }
            // Collects the ids of every line in the fetched pool, including lines of fully
            // assigned orders.
            _gorunenSatirIdleri = PoolOrders.SelectMany(o => o.Lines)
                .Select(l => l.SalesOrderDetailId).ToHashSet();

            // Chips are rebuilt with their selection already taken from SelectedZoneKey, so no
            // separate marking pass is needed here.
            Zones = new ObservableCollection<ZoneChipItem>(
                havuz.Zones.Select(z => new ZoneChipItem(z) { IsSelected = z.ZoneKey == SelectedZoneKey }));
            // These zone-derived properties are computed, so they are notified explicitly after
            // Zones is replaced.
            OnPropertyChanged(nameof(DerivedZoneCount));
            OnPropertyChanged(nameof(HasDerivedZones));
            OnPropertyChanged(nameof(ZoneSourceNote));

            PoolTotals = havuz.Totals;
            PoolWarnings = new ObservableCollection<string>(havuz.Warnings);
            OnPropertyChanged(nameof(PoolWarningsVar));

            // Option lists are rebuilt from the same result after the orders, so the previous
            // selections can be restored against the new lists.
            FiltreSecenekleriniKur(havuz);

            // Selects the first order, or null when the pool is empty.
            SelectedOrder = PoolOrders.FirstOrDefault();
            // The summary and counts are computed from PoolOrders and PoolTotals, so they are
            // notified after both are replaced.
            OnPropertyChanged(nameof(PoolSummary));
            OnPropertyChanged(nameof(GorunenSiparisSayisi));
            OnPropertyChanged(nameof(GizlenenAtanmisKalemSayisi));
            OnPropertyChanged(nameof(GizlenenAtanmisUyarisiVar));
        }

        /// <summary>
        /// Görünümde tamamen atanmış siparişler gizlenir; canlı filtreleme sayesinde atama
        /// değiştikçe sunucuya gidilmeden güncellenir.
        /// </summary>
        private void HavuzGorunumFiltresiniKur()
        {
            var gorunum = CollectionViewSource.GetDefaultView(PoolOrders);
            // Items that are not PoolOrderItem pass through the filter; fully assigned orders are
            // hidden.
            gorunum.Filter = o => o is not PoolOrderItem s || !s.TamamenAtandi;
            // With live filtering, the view re-evaluates an item when it raises a change for
            // TamamenAtandi. If the view cannot live-filter, the filter applies only when the view
            // is refreshed.
            if (gorunum is ICollectionViewLiveShaping live && live.CanChangeLiveFiltering)
            {
                live.LiveFilteringProperties.Clear();
                live.LiveFilteringProperties.Add(nameof(PoolOrderItem.TamamenAtandi));
                live.IsLiveFiltering = true;
            }
        }

        /// <summary>
        /// Filtre seçeneklerini gelen havuzdan kurar; önceki seçimler korunur, listede
        /// yoksa başa eklenir.
        /// </summary>
        private void FiltreSecenekleriniKur(DispatchPoolDto havuz)
        {
            // The flag stays true while the lists and selections are rewritten, and finally resets
            // it even if building fails.
            _filtreDolduruluyor = true;
            try
            {
                // Selections are captured before the lists are replaced, because the bound
                // selections may change when their lists do.
                var eskiIl = SelectedCity;
                var eskiIlce = SelectedDistrict;
                var eskiBolge = SelectedZone;
                var eskiUrun = SelectedProduct;
                var eskiMusteri = SelectedCustomer;

                // Only orders with both a city id and a non-blank city name produce a city option.
                IlSecenekleri = FiltreListesiKur(
                    havuz.Orders.Where(o => o.CityId is not null && !string.IsNullOrWhiteSpace(o.ShippingCity))
                                .Select(o => new IlSecenek(o.CityId!.Value, o.ShippingCity!)),
                    eskiIl,
                    x => x.Ad);

                IlceSecenekleri = FiltreListesiKur(
                    havuz.Orders.Where(o => !string.IsNullOrWhiteSpace(o.ShippingDistrict))
                                .Select(o => new IlceSecenek(o.ShippingDistrict!)),
                    eskiIlce,
                    x => x.Ad);

                BolgeSecenekleri = FiltreListesiKur(
                    havuz.Zones.Select(z => new BolgeSecenek(z.ZoneKey, z.ZoneName)),
                    eskiBolge,
                    x => x.Ad);

                UrunSecenekleri = FiltreListesiKur(
                    havuz.Orders.SelectMany(o => o.Lines)
                                .Select(l => new UrunSecenek(l.ProductId, l.ProductCode, l.ProductName)),
                    eskiUrun,
                    x => x.Ad);

                MusteriSecenekleri = FiltreListesiKur(
                    havuz.Orders.Select(o => new MusteriSecenek(o.CustomerId, o.CustomerName)),
                    eskiMusteri,
                    x => x.Ad);

                // Önceki seçimler geri yüklenir.
                SelectedCity = eskiIl;
                SelectedDistrict = eskiIlce;
                SelectedZone = eskiBolge;
                SelectedProduct = eskiUrun;
                SelectedCustomer = eskiMusteri;
            }
            finally
            {
                _filtreDolduruluyor = false;
            }
        }

        private static ObservableCollection<T> FiltreListesiKur<T>(
            IEnumerable<T> degerler, T? secili, Func<T, string> sirala) where T : class
        {
            // Distinct and Contains use the type's equality, and the list is sorted by the given
            // key. A previous selection missing from the new data is put first so it stays
            // selectable. Example: an old selection X with new data [B, A] gives [X, A, B].
            var liste = degerler.Distinct().OrderBy(sirala).ToList();
            if (secili is not null && !liste.Contains(secili))
            {
                liste.Insert(0, secili);
            }
            return new ObservableCollection<T>(liste);
        }

        /// <summary>"Gecikmiş / bugün / 3 gün / hafta" → (from, to); null = sınır yok.</summary>
        private static (DateTime? From, DateTime? To) TarihAraligi(string? preset) => preset switch
        {
            "Gecikmiş" => (null, DateTime.Today.AddDays(-1)),
            "Bugün" => (DateTime.Today, DateTime.Today),
            "3 Gün" => (null, DateTime.Today.AddDays(3)),
            "Hafta" => (null, DateTime.Today.AddDays(7)),
            _ => (null, null)
        };

        [RelayCommand]
        private async Task SetDatePresetAsync(string? preset)
        {
            // The preset is stored before the refresh so that the new range is used in the server
            // query.
            ActiveDatePreset = preset;
            await RefreshAsync();
        }

        /// <summary>
        /// Bölge filtresini açar/kapatır: aynı çipe ikinci tıklama filtreyi kaldırır. Seçili
        /// bölge seçeneği listeden, yoksa çipten türetilir; ardından havuz yenilenir.
        /// </summary>
        [RelayCommand]
        private async Task SelectZoneAsync(string? zoneKey)
        {
            // Clicking the selected chip again clears it. Example: with key "K1", clicking "K1"
            // gives null and clicking "K2" gives "K2".
            SelectedZoneKey = SelectedZoneKey == zoneKey ? null : zoneKey;

            // SelectedZone is set under the flag, so this programmatic change counts as filter
            // filling.
            _filtreDolduruluyor = true;
            BolgeSecenek? bolge = null;
            if (SelectedZoneKey is not null)
            {
                // Looks for the option by key first; if there is none, an option is built from the
                // matching chip; if neither exists, the selection is null.
                bolge = BolgeSecenekleri.FirstOrDefault(b => b.Key == SelectedZoneKey);
                if (bolge is null)
                {
                    var cip = Zones.FirstOrDefault(z => z.ZoneKey == SelectedZoneKey);
                    bolge = cip is not null ? new BolgeSecenek(cip.ZoneKey, cip.ZoneName) : null;
                }
            }
            SelectedZone = bolge;
            _filtreDolduruluyor = false;
            // Chips are re-marked after the key changes, and then a single refresh reloads the
            // pool.
            BolgeCipleriniIsaretle();

            await RefreshAsync();
        }

        /// <summary>Tek filtreyi gevşetir; diğerlerine dokunmaz.</summary>
        [RelayCommand]
        private void ClearAdvancedFilter(string? alan)
        {
            // Unknown field names do nothing. Apart from the chip-key branch, each case only
            // clears its property and starts no refresh here.
            switch (alan)
            {
                case "Il": SelectedCity = null; break;
                case "Ilce": SelectedDistrict = null; break;
                case "Bolge":
                    // When a zone option is selected, only SelectedZone is cleared in this branch;
                    // SelectedZoneKey is not touched here.
                    if (SelectedZone is not null)
                    {
                        SelectedZone = null;
                    }
                    else if (SelectedZoneKey is not null)
                    {
                        // Seçenek yoksa yalnız çip anahtarı temizlenir ve havuz yenilenir.
                        SelectedZoneKey = null;
                        // Chips are re-marked before the refresh, which starts without being
                        // awaited.
                        BolgeCipleriniIsaretle();
                        _ = RefreshAsync();
                    }
                    break;
                case "Urun": SelectedProduct = null; break;
                case "Musteri": SelectedCustomer = null; break;
            }
        }

        [RelayCommand]
        private async Task ClearFiltersAsync()
        {
            // All filters are reset under the flag, then the chips are marked and one refresh
            // runs. "Tümü" falls to the default arm of TarihAraligi, which gives no date bounds.
            _filtreDolduruluyor = true;
            SearchText = string.Empty;
            SelectedZoneKey = null;
            SelectedZone = null;
            ActiveDatePreset = "Tümü";
            OnlyPartiallyShipped = false;
            OnlyMissingAddress = false;
            SelectedCity = null;
            SelectedDistrict = null;
            SelectedProduct = null;
            SelectedCustomer = null;
            _filtreDolduruluyor = false;
            BolgeCipleriniIsaretle();

            await RefreshAsync();
        }

        // ----- Ürün özeti -----

        public bool UrunOzetiVar
        {
            get { return UrunOzetleri.Count > 0; }
        }

        // ----- Sepet: yükleme operasyonu -----

        /// <summary>
        /// Toplu atamada sepet ve toplamlar her kalemde değil, gövde bitince tek seferde
        /// yeniden hesaplanır. İç içe çağrılarda yalnız en dıştaki hesaplar; gövde hata
        /// verse de askı bırakılır.
        /// </summary>
        private void TopluAtamaYap(Action govde)
        {
            // Saving the previous value makes nesting work. Example: an outer call saves false and
            // an inner call saves true; the inner finally restores true and skips recalculation,
            // and the outer finally restores false and recalculates once.
            var oncekiAskida = _toplamAskida;
            _toplamAskida = true;
            try
            {
                govde();
            }
            finally
            {
                _toplamAskida = oncekiAskida;
                if (!_toplamAskida)
                {
                    // Sepet may be null here, in which case only the totals are refreshed.
                    Sepet?.Recalculate();
                    ToplamlariTazele();
                }
            }
        }

        /// <summary>
        /// Siparişin tüm kalemlerini sepete ekler; sipariş verilmezse seçili sipariş kullanılır.
        /// </summary>
        [RelayCommand]
        private void AddOrderToVehicle(PoolOrderItem siparis)
        {
            // A null argument falls back to SelectedOrder.
            siparis ??= SelectedOrder;
            if (siparis is null || !SepeteEklenebilirMi())
            {
                return;
            }

            // All lines are taken inside one batch, so the cart is recalculated once; the order is
            // then notified of its new selection.
            TopluAtamaYap(() =>
            {
                foreach (var l in siparis.Lines)
                {
                    l.TumunuAl();
                }
            });
            siparis.BildirSecim();
        }

        /// <summary>
        /// Tek kalemin tamamını sepete ekler.
        /// </summary>
        [RelayCommand]
        private void AddLineToVehicle(PoolLineItem satir)
        {
            if (satir is null || !SepeteEklenebilirMi())
            {
                return;
            }
            // A single line is not batched, so the order card and totals are refreshed directly
            // after it.
            satir.TumunuAl();
            SiparisKartiniTazele(satir);
            ToplamlariTazele();
        }

        /// <summary>
        /// Tek kalemi sepetten çıkarır.
        /// </summary>
        [RelayCommand]
        private void RemoveLineFromVehicle(PoolLineItem satir)
        {
            // A null line is ignored without an error; a read-only list sets an error instead.
            if (satir is null)
            {
                return;
            }

            if (IsReadOnlyMode)
            {
                SetError("Bu liste salt okunur — toplama başlamış liste düzenlenemez.");
                return;
            }

            // A single removal passes true to Cikar, while the bulk paths below pass false and
            // recalculate once afterwards.
            Sepet?.Cikar(satir, true);
            SiparisKartiniTazele(satir);
            ToplamlariTazele();
        }

        /// <summary>
        /// Siparişin sepetteki tüm kalemlerini çıkarır; satır atamaları düşer ve havuzda
        /// tekrar görünür.
        /// </summary>
        [RelayCommand]
        private void RemoveOrderFromVehicle(SepetSiparisGrubu? grup)
        {
            // Nothing happens without a group or a cart.
            if (grup is null || Sepet is null)
            {
                return;
            }

            if (IsReadOnlyMode)
            {
                SetError("Bu liste salt okunur — toplama başlamış liste düzenlenemez.");
                return;
            }

            TopluAtamaYap(() =>
            {
                // Iterates a copy, so removing lines from the cart can change the group's line
                // list without breaking the loop.
                foreach (var satir in grup.Lines.ToList())
                {
                    Sepet.Cikar(satir, false);
                }
            });

            // Siparişin havuz projeksiyonu indeksten bulunup güncellenir.
            if (_havuzSiparisIndeksi.TryGetValue(grup.SalesOrderId, out var havuzSiparisi))
            {
                // The order found in the index is notified. Otherwise SelectedOrder is notified as
                // a fallback.
                havuzSiparisi.BildirSecim();
                return;
            }
            SelectedOrder?.BildirSecim();
        }

        /// <summary>
        /// Sepetteki tüm kalemleri çıkarır ve sepeti yeniden hesaplar.
        /// </summary>
        private void SepetiBosalt()
        {
            // Without a cart there is nothing to empty.
            if (Sepet is null)
            {
                return;
            }
            // Each line is removed from a copied list with false, and a single Recalculate follows
            // the loop.
            foreach (var satir in Sepet.Lines.ToList())
            {
                Sepet.Cikar(satir, false);
            }

            Sepet.Recalculate();
        }

        private bool SepeteEklenebilirMi()
        {
            // The read-only check comes before the cart check. Each failure sets its own error
            // message and returns false.
            if (IsReadOnlyMode)
            {
                SetError("Bu liste salt okunur — toplama başlamış liste düzenlenemez.");
                return false;
            }

            // Sepet olmadan kalem eklenemez.
            if (Sepet is null)
            {
                SetError("Önce araç seçin — kalemler seçilen araca yüklenir; araç seçilmeden kalem eklenemez.");
                return false;
            }

            return true;
        }
    }
}
