/*
 * Changes a sales order's branch and shipping address together, after checking the order's status
 * and that the branch belongs to the order's customer. An address the caller picks must resolve
 * through AdresOzetiAsync among the owner ids returned by SevkAdresiSahipleriAsync. Without a
 * pick, a branch change switches to the target owner's default shipping address, unless the
 * current address already belongs to that owner. When nothing changes, the method returns early
 * without saving. Otherwise it checks SevkKilitMesajiAsync, updates the tracked order, records an
 * audit entry, saves, and adds warnings after the save. The partial class shares _context and
 * _kaynak with its other parts.
 */
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Satış siparişinde şube ve sevk adresini tek işlemde günceller. Şube, siparişin ana carisine ait,
/// aktif ve silinmemiş olmalıdır. Adres verilmezse ve şube değiştiyse hedefin varsayılan sevk adresine
/// geçilir; bulunamazsa adres değiştirilmez ve uyarı eklenir. Fiyat, iskonto ve vade değişmez.
/// </summary>
public sealed partial class SalesOrderShippingEditService : ISalesOrderShippingEditService
{
    /// <summary>
    /// A customerBranchId that is null or ≤ 0 removes the branch link. A shippingAddressId that is
    /// null or ≤ 0 means no address was picked. Validation problems return Failure, and any
    /// collected warnings turn success into SuccessWithWarning.
    /// </summary>
    public async Task<Result<SiparisSubeGuncelleSonucDto>> SiparisSubesiGuncelleAsync(
        int orderId,
        int? customerBranchId,
        int? shippingAddressId,
        int? userId,
        string? userName,
        CancellationToken ct = default)
    {
        try
        {
            // The order is loaded with change tracking, so the property assignments made later are
            // written by SaveChangesAsync.
            var order = await _context.Set<SalesOrder>()
                .FirstOrDefaultAsync(o => o.Id == orderId && o.IsActive && !o.IsDeleted, ct);
            if (order == null)
                return Result<SiparisSubeGuncelleSonucDto>.Failure($"Sipariş bulunamadı (Id: {orderId}).");

            // Orders in both of these end states are rejected before any lookup or change.
            if (order.Status == OrderStatus.Delivered || order.Status == OrderStatus.Cancelled)
            {
                var durum = order.Status == OrderStatus.Delivered ? "teslim edilmiş" : "iptal edilmiş";
                return Result<SiparisSubeGuncelleSonucDto>.Failure(
                    $"'{order.OrderNumber}' siparişi {durum} — şube değiştirilemez.");
            }

            int? eskiSubeId = order.CustomerBranchId;
            int eskiAdresId = order.ShippingAddressId;

            // For example, 0 or -3 becomes null, which means detach, while 17 stays 17.
            int? yeniSubeId = customerBranchId is int cb && cb > 0 ? cb : null;
            // A branch id equal to the order's own customer id is refused. For example, with
            // customer 42, a request for branch 42 fails.
            if (yeniSubeId == order.CustomerId)
                return Result<SiparisSubeGuncelleSonucDto>.Failure(
                    "Şube, siparişin ana carisiyle aynı olamaz — şube bağını kaldırmak için şubeyi boş bırakın.");

            string yeniSubeAdi = "";
            int? yeniBolgeId = null;
            if (yeniSubeId.HasValue)
            {
                int sid = yeniSubeId.Value;
                // IgnoreQueryFilters lets deleted or inactive partners be found, so they get
                // specific messages instead of "not found". The checks run in order: exists, not
                // deleted, active, owned by the customer.
                var sube = await _context.BusinessPartners
                    .AsNoTracking()
                    .IgnoreQueryFilters()
                    .Where(p => p.Id == sid)
                    .Select(p => new
                    {
                        p.Id,
                        p.CompanyName,
                        p.PartnerCode,
                        p.ParentCustomerId,
                        p.IsActive,
                        p.IsDeleted,
                        p.DeliveryZoneId
                    })
                    .FirstOrDefaultAsync(ct);

                if (sube == null)
                    return Result<SiparisSubeGuncelleSonucDto>.Failure($"Şube bulunamadı (Id: {sid}).");
                if (sube.IsDeleted)
                    return Result<SiparisSubeGuncelleSonucDto>.Failure($"'{sube.CompanyName}' şubesi silinmiş — seçilemez.");
                if (!sube.IsActive)
                    return Result<SiparisSubeGuncelleSonucDto>.Failure($"'{sube.CompanyName}' şubesi pasif — seçilemez.");
                // A partner whose ParentCustomerId is null, or points to another customer, fails
                // here.
                if (sube.ParentCustomerId != order.CustomerId)
                    return Result<SiparisSubeGuncelleSonucDto>.Failure($"'{sube.CompanyName}' bu siparişin müşterisine ait bir şube değil.");

                yeniSubeAdi = sube.CompanyName ?? "";
                yeniBolgeId = sube.DeliveryZoneId;
            }

            string eskiSubeAdi = "";
            int? eskiBolgeId = null;
            if (eskiSubeId.HasValue)
            {
                int esid = eskiSubeId.Value;
                // The old branch is read without filters and is never validated. If its row is
                // missing, the name falls back to "#id" and its zone stays null.
                var eskiSube = await _context.BusinessPartners
                    .AsNoTracking()
                    .IgnoreQueryFilters()
                    .Where(p => p.Id == esid)
                    .Select(p => new { p.CompanyName, p.DeliveryZoneId })
                    .FirstOrDefaultAsync(ct);

                eskiSubeAdi = eskiSube?.CompanyName ?? $"#{esid}";
                eskiBolgeId = eskiSube?.DeliveryZoneId;
            }

            // Both null compares equal, so no change. A null and a 5 count as a change.
            bool subeDegisti = eskiSubeId != yeniSubeId;

            // The first owner id is the one whose default address is used as the fallback.
            // subeAdresiVar only picks which message wording applies.
            var (sahipIdleri, subeAdresiVar) = await SevkAdresiSahipleriAsync(order.CustomerId, yeniSubeId, ct);
            int hedefSahipId = sahipIdleri[0];
            int yeniAdresId = eskiAdresId;
            string yeniAdresGosterim = "";
            bool adresSubeyeCekilemedi = false;
            var uyarilar = new List<string>();

            // A picked address wins even when the branch is unchanged. A pick that does not
            // resolve fails the whole call, with a message chosen by whether a branch is set and
            // subeAdresiVar.
            if (shippingAddressId is int secilenAdresId && secilenAdresId > 0)
            {
                var adres = await AdresOzetiAsync(secilenAdresId, sahipIdleri, ct);
                if (adres == null)
                {
                    return Result<SiparisSubeGuncelleSonucDto>.Failure(yeniSubeId.HasValue && !subeAdresiVar
                        ? $"Seçilen adres '{yeniSubeAdi}' şubesine ait aktif bir adres değil — şube seçiliyken yalnız o şubenin adresleri kullanılabilir."
                        : "Seçilen adres, siparişin ana carisine ait aktif bir adres değil.");
                }

                yeniAdresId = adres.AddressId;
                yeniAdresGosterim = adres.Gosterim;
            }
            else if (subeDegisti)
            {
                // This finds the owner of the current address only when it is an active,
                // non-deleted BusinessPartner address. Otherwise it is null, which never equals
                // hedefSahipId, so a replacement is looked for.
                int? eskiAdresSahibi = eskiAdresId > 0
                    ? await _context.Addresses
                        .AsNoTracking()
                        .Where(a => a.Id == eskiAdresId
                                    && a.EntityType == "BusinessPartner"
                                    && a.IsActive
                                    && !a.IsDeleted)
                        .Select(a => (int?)a.EntityId)
                        .FirstOrDefaultAsync(ct)
                    : null;

                // Example: the branch moves from 17 to 18, and the current address is owned by the
                // target owner, so the address is kept and no default is fetched.
                if (eskiAdresSahibi != hedefSahipId)
                {
                    var varsayilan = await VarsayilanSevkAdresiAsync(hedefSahipId, ct);
                    if (varsayilan != null)
                    {
                        yeniAdresId = varsayilan.AddressId;
                        yeniAdresGosterim = varsayilan.Gosterim;
                    }
                    else
                    {
                        // With no default, the old address id stays on the order. The second
                        // warning below describes that address: still owned by some partner, an id
                        // that no longer resolves, or no address at all (0).
                        adresSubeyeCekilemedi = true;
                        uyarilar.Add(yeniSubeId.HasValue && !subeAdresiVar
                            ? $"'{yeniSubeAdi}' şubesinin tanımlı sevk adresi yok — siparişin sevk adresi DEĞİŞTİRİLMEDİ. Şube kartına sevk adresi ekleyin ya da adresi elle seçin."
                            : yeniSubeId.HasValue
                                ? $"'{yeniSubeAdi}' şubesinin hiç adresi yok ve ana carinin de tanımlı sevk adresi yok — siparişin sevk adresi DEĞİŞTİRİLMEDİ. Şube kartına sevk adresi ekleyin ya da adresi elle seçin."
                                : "Ana carinin tanımlı sevk adresi yok — siparişin sevk adresi DEĞİŞTİRİLMEDİ. Adresi elle seçin.");

                        if (eskiAdresSahibi.HasValue)
                            uyarilar.Add($"Sipariş hâlâ #{eskiAdresId} numaralı adrese bakıyor ve bu adres yeni hedefin adresi DEĞİL — irsaliye bu adrese kesilir.");
                        else if (eskiAdresId > 0)
                            uyarilar.Add($"Siparişin adresi (#{eskiAdresId}) çözülemiyor (silinmiş/pasif) — bu hâliyle irsaliye kesilemez.");
                        else
                            uyarilar.Add("Siparişin sevk adresi yok — bu hâliyle irsaliye kesilemez.");
                    }
                }
            }

            // This is computed after all fallbacks, so a failed fallback leaves it false unless an
            // explicit pick changed it.
            bool adresDegisti = yeniAdresId != eskiAdresId;

            var sonuc = new SiparisSubeGuncelleSonucDto
            {
                OrderId = order.Id,
                OrderNumber = order.OrderNumber,
                EskiSubeId = eskiSubeId,
                EskiSubeAdi = eskiSubeAdi,
                YeniSubeId = yeniSubeId,
                YeniSubeAdi = yeniSubeAdi,
                SubeDegisti = subeDegisti,
                EskiAdresId = eskiAdresId,
                YeniAdresId = yeniAdresId,
                AdresDegisti = adresDegisti,
                YeniAdresGosterim = yeniAdresGosterim,
                AdresSubeyeCekilemedi = adresSubeyeCekilemedi,
                FiyatVadeDegismedi = true,
                Uyarilar = uyarilar
            };

            // The idempotent path skips SevkKilitMesajiAsync, the audit entry and the save
            // entirely.
            if (!subeDegisti && !adresDegisti)
            {
                sonuc.Idempotent = true;
                sonuc.OzetMesaj = $"'{order.OrderNumber}' zaten bu şube/adres bilgisiyle kayıtlı — değişiklik yapılmadı.";
                return Result<SiparisSubeGuncelleSonucDto>.Success(sonuc);
            }

            // A non-null message stops the call before any property of the order is modified.
            var kilitMesaji = await SevkKilitMesajiAsync(order, ct);
            if (kilitMesaji != null)
                return Result<SiparisSubeGuncelleSonucDto>.Failure(kilitMesaji);

            // The branch is always assigned, even if unchanged. The address is assigned only when
            // it changed, and ModifiedBy only when a user id was given.
            order.CustomerBranchId = yeniSubeId;
            if (adresDegisti)
                order.ShippingAddressId = yeniAdresId;
            if (userId.HasValue)
                order.ModifiedBy = userId;

            // For example, a detach reads "Şube: A (#17) → —". With no change, only the current
            // branch name is shown.
            string subeOzeti = subeDegisti
                ? "Şube: "
                  + (eskiSubeId.HasValue ? $"{eskiSubeAdi} (#{eskiSubeId})" : "—")
                  + " → "
                  + (yeniSubeId.HasValue ? $"{yeniSubeAdi} (#{yeniSubeId})" : "—")
                : $"Şube değişmedi ({(yeniSubeId.HasValue ? yeniSubeAdi : "—")})";

            // Address id 0 is shown as "—" instead of "#0".
            string eskiAdresMetni = eskiAdresId > 0 ? eskiAdresId.ToString() : "—";
            string adresOzeti = adresDegisti
                ? $"Sevk adresi: #{eskiAdresMetni} → #{yeniAdresId}"
                  + (string.IsNullOrWhiteSpace(yeniAdresGosterim) ? "" : " · " + yeniAdresGosterim)
                : $"Sevk adresi değişmedi (#{eskiAdresMetni})";

            // The audit call runs before the single SaveChangesAsync, with the branch and address
            // summaries and the optional user name added to the text.
            IslemGunluguExtensions.Denetle(
                _context,
                "Satis",
                "Update",
                "SalesOrders",
                order.Id,
                $"Sipariş şubesi güncellendi ({_kaynak}): {subeOzeti} · {adresOzeti} · fiyat/iskonto/vade DEĞİŞMEDİ"
                    + (string.IsNullOrWhiteSpace(userName) ? "" : " · " + userName),
                order.OrderNumber,
                "INFO");

            await _context.SaveChangesAsync(ct);

            // Only old and new branch zones are compared. Detaching from a branch in zone 3 gives
            // 3 vs null, which adds this warning.
            if (subeDegisti && eskiBolgeId != yeniBolgeId)
                uyarilar.Add("Teslimat bölgesi değişmiş olabilir — bölge çözümünde ŞUBE bölgesi ana cariden ÖNCE gelir. Havuzda bölge/il filtresi açıksa sipariş listeden düşebilir (sepetteki kalemler korunur).");

            // Warnings added after the save go into the same list, so they never undo the saved
            // change.
            await AcikListeUyarilariAsync(order.Id, adresDegisti, uyarilar, ct);

            var belgeUyarisi = await KesilmisBelgeUyarisiAsync(order.Id, ct);
            if (belgeUyarisi != null)
                uyarilar.Add(belgeUyarisi);

            sonuc.Uyarilar = uyarilar;
            // The summary uses names only, not ids, and "—" where there is no branch on a side.
            sonuc.OzetMesaj = "'" + order.OrderNumber + "': "
                + (subeDegisti
                    ? "şube " + (eskiSubeId.HasValue ? eskiSubeAdi : "—") + " → " + (yeniSubeId.HasValue ? yeniSubeAdi : "—")
                    : "şube değişmedi")
                + " · "
                + (adresDegisti
                    ? "sevk adresi güncellendi" + (string.IsNullOrWhiteSpace(yeniAdresGosterim) ? "" : " (" + yeniAdresGosterim + ")")
                    : "sevk adresi değişmedi")
                + ". Fiyat, iskonto ve vade DEĞİŞMEDİ; kesilmiş irsaliye/faturalar etkilenmedi.";

            // All warnings are joined with single spaces into the result message, and are also
            // kept separately in the DTO.
            return uyarilar.Count > 0
                ? Result<SiparisSubeGuncelleSonucDto>.SuccessWithWarning(sonuc, string.Join(" ", uyarilar))
                : Result<SiparisSubeGuncelleSonucDto>.Success(sonuc);
        }
        catch (Exception ex)
        {
            // Clearing the tracker detaches the modified order, so its pending changes are not
            // written by a later SaveChanges on the same context. The exception text goes into the
            // failure message.
            _context.ChangeTracker.Clear();
            return Result<SiparisSubeGuncelleSonucDto>.Failure("Sipariş şubesi güncellenirken hata: " + ex.Message);
        }
    }
}
