/*
 * Saves packaging corrections (units per case and cases per pallet) typed into the package-fix
 * modal, then rebuilds the dispatch pool. It also loads the warehouse, vehicle and driver option
 * lists. The save command validates the modal rows and sends only unsaved, editable, positive
 * values to the packaging sync service. After that it refreshes the pool through a new context and
 * closes the modal, and every failure is reported through PaketModalHata. The lookup loader reads
 * each list only when it is empty, unless forced, and a forced reload keeps the earlier selections
 * where they still exist.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using CYRIVIA.Application.Common;
using CYRIVIA.Desktop.Helpers;
using CYRIVIA.Desktop.Services;
using CYRIVIA.Domain.Entities.Logistics;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Desktop.ViewModels.Sales;

public partial class DispatchWorkbenchViewModel : PageViewModel, INavigationGuard
{
    /// <summary>Paket düzeltme modalında girilen koli içi / palet-başına-koli değerlerini MDM'e kaydeder, ardından havuzu yeniler.</summary>
    [RelayCommand]
    private async Task PaketDuzeltKaydet()
    {
        // A blank field is allowed, because `is <= 0` is false for null. Any editable field
        // holding zero or a negative value blocks the whole save.
        if (PaketDuzeltmeSatirlari.Any(s => (s.PaletDuzenlenebilir && s.PaletKoli is <= 0) || (s.KoliIciDuzenlenebilir && s.KoliIci is <= 0)))
        {
            PaketModalHata = "Koli içi ve palet-başına-koli 0'dan büyük olmalı — geçersiz alanları düzeltin ya da boş bırakın.";
            return;
        }

        // Rows already marked Kaydedildi are skipped, so they are not sent again on a retry. A row
        // qualifies when at least one of its editable fields is positive.
        var kaydedilecekSatirlar = PaketDuzeltmeSatirlari
            .Where(s => !s.Kaydedildi && ((s.PaletDuzenlenebilir && s.PaletKoli is > 0) || (s.KoliIciDuzenlenebilir && s.KoliIci is > 0)))
            .ToList();

        if (kaydedilecekSatirlar.Count == 0)
        {
            PaketModalHata = "Kaydedilecek değer girilmedi — en az bir ürüne koli içi ya da palet-başına-koli yazın.";
            return;
        }

        try
        {
            IsLoading = true;
            PaketModalHata = null;
            var bilgiServisi = new CYRIVIA.Infrastructure.Services.MDM.ProductPackagingSyncService(_contextFactory);
            // A field that is not editable or not positive goes out as null. For example, an
            // editable pallet value of 40 with a blank case field gives CasesPerPallet 40 and
            // UnitsPerCase null.
            var guncellemeler = kaydedilecekSatirlar.Select(s => new CYRIVIA.Application.Interfaces.MDM.UrunPaletGuncellemeDto
            {
                ProductId = s.ProductId,
                CasesPerPallet = s.PaletDuzenlenebilir && s.PaletKoli is > 0 ? s.PaletKoli : null,
                UnitsPerCase = s.KoliIciDuzenlenebilir && s.KoliIci is > 0 ? s.KoliIci : null,
            }).ToList();
            var sonuc = await bilgiServisi.UrunPaletBilgisiGuncelleAsync(guncellemeler, _mainViewModel.CurrentUserId, _mainViewModel.CurrentUserDisplayName);
            if (!sonuc.IsSuccess) { PaketModalHata = sonuc.ErrorMessage ?? "Paket bilgileri güncellenemedi."; return; }
            // Rows are marked only after the service reports success. If the pool refresh then
            // throws, they stay marked and the modal stays open.
            foreach (var satir in kaydedilecekSatirlar) satir.Kaydedildi = true;

            await using var ctx2 = await _contextFactory.CreateDbContextAsync();
            await RefreshPoolAsync(ctx2);
            // The modal closes only after the refresh succeeds. On an exception it stays open and
            // shows the message instead.
            IsPaketModalOpen = false;
            SetSuccess($"{kaydedilecekSatirlar.Count} ürünün paket bilgisi güncellendi — koli/palet hesapları yenilendi.");
        }
        catch (Exception ex)
        {
            PaketModalHata = "Paket bilgisi kaydetme hatası: " + ex.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>Depo, araç ve şoför seçeneklerini yükler; zorla = true ise listeler dolu olsa da yeniden okunur ve önceki seçim korunur.</summary>
    private async Task SozlukleriYukleAsync(CyriviaDbContext ctx, bool zorla = false)
    {
        if (zorla || Warehouses.Count == 0)
        {
            var depolar = await ctx.Warehouses.AsNoTracking()
                .Where(w => w.IsActive && !w.IsDeleted)
                .OrderBy(w => w.WarehouseName)
                .Select(w => new { w.Id, w.WarehouseName })
                .ToListAsync();
            Warehouses = new ObservableCollection<DepoSecenek>(depolar.Select(d => new DepoSecenek(d.Id, d.WarehouseName)));

            // On a forced reload, a selected warehouse that is no longer active is reset to 0, so
            // the next step picks the first entry.
            if (zorla && WarehouseId > 0 && Warehouses.All(d => d.Id != WarehouseId))
                WarehouseId = 0;

            if (WarehouseId == 0 && Warehouses.Count > 0)
            {
                // The flag is true only while this automatic default is being assigned.
                _filtreDolduruluyor = true;
                WarehouseId = Warehouses[0].Id;
                _filtreDolduruluyor = false;
            }
        }

        if (zorla || AvailableVehicles.Count == 0)
        {
            // Ordering on IsTemplate puts non-template vehicles first (false sorts before true),
            // and within each group the largest Capacity comes first.
            var araclar = await ctx.Vehicles.AsNoTracking()
                .Where(v => v.IsActive && !v.IsDeleted)
                .OrderBy(v => v.IsTemplate)
                .ThenByDescending(v => v.Capacity)
                .ToListAsync();
            // The selection is remembered by Id because the list is rebuilt with new items. If the
            // vehicle is gone, SelectedVehicle becomes null.
            var seciliAracId = SelectedVehicle?.Id;
            AvailableVehicles = new ObservableCollection<VehicleSecenek>(araclar.Select(v => new VehicleSecenek(
                v.Id, v.PlateNumber, v.VehicleType ?? "", v.Capacity, v.CapacityPallets, v.CapacityKg, v.IsRefrigerated, v.TrailerPlate, v.IsTemplate)));
            if (seciliAracId is int aracId)
                SelectedVehicle = AvailableVehicles.FirstOrDefault(v => v.Id == aracId);
        }

        if (zorla || AvailableDrivers.Count == 0)
        {
            var soforler = await ctx.Drivers.AsNoTracking()
                .Where(d => d.IsActive && !d.IsDeleted)
                .OrderBy(d => d.FirstName)
                .ThenBy(d => d.LastName)
                .ToListAsync();
            var eskiSofor = SelectedDriver;
            AvailableDrivers = new ObservableCollection<SoforSecenek>(soforler.Select(d => new SoforSecenek(
                d.Id, (d.FirstName + " " + d.LastName).Trim(), d.TcNo, d.Phone, null)));

            // A selected driver with Id 0 cannot appear in the database list, so it is appended to
            // keep it selectable. Any other driver is matched again by Id, which gives null if
            // that driver has been removed.
            if (eskiSofor is not null && eskiSofor.Id == 0)
            {
                AvailableDrivers.Add(eskiSofor);
                SelectedDriver = eskiSofor;
            }
            else if (eskiSofor is not null)
            {
                SelectedDriver = AvailableDrivers.FirstOrDefault(d => d.Id == eskiSofor.Id);
            }
        }
    }
}
