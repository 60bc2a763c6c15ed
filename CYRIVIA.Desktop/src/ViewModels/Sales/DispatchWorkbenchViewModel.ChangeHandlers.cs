/*
 * These are the partial change hooks of the dispatch workbench's observable properties, each
 * reacting to a property assignment. Filter selections start a fire-and-forget RefreshAsync unless
 * _filtreDolduruluyor is set, so populating filter lists in bulk does not reload the pool once per
 * assignment. Vehicle, driver, trailer, plate and date edits clear _kaydedildi unless
 * _duzenlemeYukleniyor is set, so loading an existing dispatch does not mark it unsaved. The
 * remaining hooks re-raise PropertyChanged for derived flags that read the changed value.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    partial void OnSelectedOrderChanged(PoolOrderItem? value)
    {
        // With no selected order the line list binds to an empty collection rather than null.
        SelectedOrderLines = value?.Lines ?? [];
    }

    partial void OnPoolTotalsChanged(DispatchPoolTotalsDto? value)
    {
        // These flags are read from PoolTotals, so each must be re-announced whenever the totals
        // object is replaced.
        OnPropertyChanged(nameof(AdresEksikVar));
        OnPropertyChanged(nameof(PaletEksikVar));
        OnPropertyChanged(nameof(DuzeltmeGerekli));
        OnPropertyChanged(nameof(PaletEksikUrunSayisi));
        OnPropertyChanged(nameof(PaletDuzeltmeEtiketi));
    }

    partial void OnSelectedCityChanged(IlSecenek? value)
    {
        if (!_filtreDolduruluyor)
            _ = RefreshAsync();
    }

    partial void OnSelectedDistrictChanged(IlceSecenek? value)
    {
        if (!_filtreDolduruluyor)
            _ = RefreshAsync();
    }

    partial void OnSelectedZoneChanged(BolgeSecenek? value)
    {
        // When the key matches the current SelectedZoneKey, for example after reselecting an item
        // with the same Key, chip marking and the refresh are both skipped.
        if (_filtreDolduruluyor) return;
        string? newKey = value?.Key;
        if (SelectedZoneKey == newKey) return;
        SelectedZoneKey = newKey;
        // Chips are marked from the new key before the refresh starts.
        BolgeCipleriniIsaretle();
        _ = RefreshAsync();
    }

    partial void OnSelectedProductChanged(UrunSecenek? value)
    {
        if (!_filtreDolduruluyor)
            _ = RefreshAsync();
    }

    partial void OnSelectedCustomerChanged(MusteriSecenek? value)
    {
        if (!_filtreDolduruluyor)
            _ = RefreshAsync();
    }

    partial void OnSelectedVehicleChanged(VehicleSecenek? value)
    {
        // Araç değişiminde sepetteki kalemler korunur.
        var bekleyen = Sepet?.Lines.ToList() ?? [];

        if (value is null)
        {
            // Without a vehicle the basket is dropped, and the lines captured above are not kept
            // anywhere.
            Sepet = null;
        }
        else
        {
            var yeni = new VehicleLoadItem(value.Id, value.Plaka, value.Tip, value.M3, value.Palet, value.Kg, value.Frigo);
            // Lines are re-added with false and totals are recalculated once, after all lines are
            // in the new vehicle's capacity container.
            foreach (var l in bekleyen) yeni.Ekle(l, false);
            yeni.Recalculate();
            Sepet = yeni;

            // Araç seçimi seçenek dorsesine başlatır (manuel TrailerPlate bağı
            // korunur); kullanıcı aynı alanda değiştirebilir.
            if (string.IsNullOrWhiteSpace(TrailerPlate) &&
                !string.IsNullOrWhiteSpace(value.Dorse))
            {
                TrailerPlate = value.Dorse;
            }

            // Bekleyen kalemleri sepete yükle.
            BekleyenKalemleriSepeteYukle();
        }

        // Any vehicle change marks the dispatch unsaved, except while an existing dispatch is
        // being loaded.
        if (!_duzenlemeYukleniyor) _kaydedildi = false;

        ManuelPlaka = null;
        // The manual plate and the missing-info confirmation belong to the previous vehicle, so
        // both must be entered again.
        _eksikBilgiOnayli = false;

        OnPropertyChanged(nameof(HasSelectedVehicle));
        OnPropertyChanged(nameof(DorseBeklenir));
        OnPropertyChanged(nameof(DorseUyarisiGoster));
        OnPropertyChanged(nameof(PlakaGirisiGerekli));
        OnPropertyChanged(nameof(PlakaUyarisiGoster));
        OnPropertyChanged(nameof(DorseAlaniGorunur));
        ToplamlariTazele();
    }


    partial void OnSelectedDriverChanged(SoforSecenek? value)
    {
        if (!_duzenlemeYukleniyor) _kaydedildi = false;

        // Dropdown'dan gerçek bir şoför seçilince elle girişleri sıfırla.
        if (value is { Id: > 0 })
        {
            // Only a driver with a positive Id clears the manual-driver form; null or Id 0 leaves
            // the typed details intact.
            IsElleSoforFormAcik = false;
            ElleSoforAd = null;
            ElleSoforTc = null;
            ElleSoforTel = null;
        }
    }

    partial void OnTrailerPlateChanged(string? value)
    {
        if (!_duzenlemeYukleniyor) _kaydedildi = false;
        // A new trailer plate invalidates any earlier confirmation of missing information.
        _eksikBilgiOnayli = false;
        OnPropertyChanged(nameof(DorseUyarisiGoster));
    }

    partial void OnManuelPlakaChanged(string? value)
    {
        if (!_duzenlemeYukleniyor) _kaydedildi = false;
        _eksikBilgiOnayli = false;
        OnPropertyChanged(nameof(PlakaUyarisiGoster));

        // The plate is copied into the basket only when manual entry is required; "  X1 " is
        // stored as "X1" and blank input as "".
        if (Sepet is not null && PlakaGirisiGerekli)
            Sepet.Plate = string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
    }

    partial void OnDispatchDateChanged(DateTime? value)
    {
        if (!_duzenlemeYukleniyor) _kaydedildi = false;
    }

    partial void OnWarehouseIdChanged(int value)
    {
        // Changing the warehouse reloads the pool like any other filter.
        if (!_filtreDolduruluyor)
            _ = RefreshAsync();
    }

    partial void OnElleSoforAdChanged(string? value) =>
        OnPropertyChanged(nameof(ElleSoforOnaylanabilir));

    partial void OnElleSoforTcChanged(string? value)
    {
        // The identity number drives both the error flag and whether the manual driver can be
        // confirmed.
        OnPropertyChanged(nameof(ElleTcHatali));
        OnPropertyChanged(nameof(ElleSoforOnaylanabilir));
    }

    partial void OnAdresModalHataChanged(string? value) =>
        OnPropertyChanged(nameof(AdresModalHataVar));

    partial void OnPaketModalHataChanged(string? value) =>
        OnPropertyChanged(nameof(PaketModalHataVar));

    /// <summary>
    /// This fires only when the collection instance is replaced, not when items are added to it.
    /// </summary>
    partial void OnSubeSecenekleriChanged(ObservableCollection<SubeSecenek> value) =>
        OnPropertyChanged(nameof(SubeYok));

    partial void OnSeciliSubeChanged(SubeSecenek? value) =>
        OnPropertyChanged(nameof(SubeBagiKaldirilacak));

    partial void OnSubeModalHataChanged(string? value) =>
        OnPropertyChanged(nameof(SubeModalHataVar));

    partial void OnSubeModalDurumNotuChanged(string? value) =>
        OnPropertyChanged(nameof(SubeModalDurumNotuVar));

    partial void OnSubeKartiModalHataChanged(string? value) =>
        OnPropertyChanged(nameof(SubeKartiModalHataVar));

    partial void OnAdresIcerikKullanimNotuChanged(string? value) =>
        OnPropertyChanged(nameof(AdresIcerikKullanimNotuVar));

    partial void OnAdresIcerikModalHataChanged(string? value) =>
        OnPropertyChanged(nameof(AdresIcerikModalHataVar));

    /// <summary>
    /// Keeps the extra-numbers visibility flag in step with the success message text.
    /// </summary>
    partial void OnKayitBasariEkNumaralarChanged(string? value) =>
        OnPropertyChanged(nameof(KayitBasariEkNumaralarVar));
}
