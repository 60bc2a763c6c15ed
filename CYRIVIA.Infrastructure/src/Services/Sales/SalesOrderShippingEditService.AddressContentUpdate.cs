/*
 * Edits the shipping address text of one sales order, either in place or by copying it into a new
 * address row, and reports the outcome. The method checks the input, then loads the order and its
 * address, then the district, and builds a list of field differences. An unchanged address returns
 * early without saving. Otherwise it asks for usage counts: if other open orders use the same
 * address, it creates a new address inside a transaction and repoints the order. If not, it
 * overwrites the existing row. Warnings from each branch are gathered into one list that becomes
 * part of the result.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Services.SystemAdmin;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales
{
    /// <summary>
    /// Depo tezgâhındaki sevk adresi içeriği düzenlemesi: adres satırları, il/ilçe/ülke seçimi,
    /// posta kodu ve koordinat.
    ///
    /// Kural: adres yalnız bu siparişe aitse içerik yerinde güncellenir; başka açık siparişler de
    /// bu adrese bakıyorsa yeni bir addresses kaydı AÇILIP siparişin sevk adresi oraya çevrilir
    /// (kaynak adres ve onu kullanan siparişler DOKUNULMADAN kalır). Sipariş satırlarına, fiyata,
    /// vadeye dokunmaz.
    /// </summary>
    public sealed partial class SalesOrderShippingEditService : ISalesOrderShippingEditService
    {
        public async Task<Result<SevkAdresiIcerikGuncelleSonucDto>> SevkAdresiIcerigiGuncelleAsync(
            int orderId, int addressId, SevkAdresiIcerikGuncelleDto icerik,
            int? userId, string? userName, CancellationToken ct = default)
        {
            // Every exception is caught below and turned into a Failure result, so callers get a
            // Result back rather than a thrown exception.
            try
            {
                // Each validation failure returns before any database read, so bad input never
                // touches the context.
                if (icerik == null) return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure("Adres içeriği boş.");

                // ── Sıkı doğrulama: adres satırı 1 + ülke + il + ilçe ZORUNLU; posta kodu boş olabilir ──
                string satir1 = (icerik.AddressLine1 ?? "").Trim();
                if (satir1.Length == 0) return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure("Adres satırı 1 boş olamaz.");
                // Zero and negative ids count as "not selected" for country and city, and for
                // district below.
                if (icerik.CountryId <= 0) return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure("Ülke seçilmelidir.");
                if (icerik.CityId <= 0) return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure("İl seçilmelidir.");
                if (icerik.DistrictId == null || icerik.DistrictId.Value <= 0)
                    return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure(
                        "İlçe seçilmelidir — tezgâhın 'adres eksik' rozeti İl + İLÇE arar; ilçesiz kayıtta satır kırmızı kalır.");
                // DistrictId is known to be positive here, so the plain int can be used from now
                // on.
                int districtId = icerik.DistrictId.Value;
                // The edited record stays a shipping address in both branches, so a request that
                // clears IsShippingAddress is refused instead of being partly applied.
                if (!icerik.IsShippingAddress)
                    return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure(
                        "Bu kayıt siparişin SEVK adresidir — 'Sevkiyat Adresi' işareti buradan kaldırılamaz " +
                        "(adresi kullanımdan çıkarmak için Müşteri/Şube kartı ▸ Adresler sayfasını kullanın).");

                // Only an active, not-deleted order is loaded. The entity is tracked because the
                // copy branch later changes its ShippingAddressId.
                var order = await _context.Set<CYRIVIA.Domain.Entities.Sales.SalesOrder>()
                    .FirstOrDefaultAsync(o => o.Id == orderId && o.IsActive && !o.IsDeleted, ct);
                if (order == null) return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure($"Sipariş bulunamadı (Id: {orderId}).");
                // Delivered and cancelled orders are final for this edit, and the message names
                // which of the two applies.
                if (order.Status == OrderStatus.Delivered || order.Status == OrderStatus.Cancelled)
                    return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure(
                        $"'{order.OrderNumber}' siparişi {(order.Status == OrderStatus.Delivered ? "teslim edilmiş" : "iptal edilmiş")} — sevk adresi düzenlenemez.");
                // Yeniden açılmış sayfaya karşı emniyet: adres pencerenin açıldığı andan beri değiştirilmiş olabilir.
                if (order.ShippingAddressId != addressId)
                    return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure(
                        "Siparişin sevk adresi bu pencere açıldıktan sonra değişmiş — pencereyi kapatıp yeniden açın.");

                // ── Müşteri/Şube sahibi doğrulaması: yalnız müşterinin veya siparişin şubesinin adresi düzenlenebilir ──
                var sahipler = new List<int> { order.CustomerId };
                // The pattern match adds the branch id only when it has a value above zero. An
                // order without a branch can therefore only edit addresses that belong to the
                // customer.
                if (order.CustomerBranchId is int br && br > 0) sahipler.Add(br);
                // The address must be a BusinessPartner row owned by the customer or the branch.
                // Because the entity is tracked, the in-place branch can just set its properties
                // and save.
                var orijinal = await _context.Addresses.FirstOrDefaultAsync(a =>
                    a.Id == addressId && a.EntityType == "BusinessPartner"
                    && a.IsActive && !a.IsDeleted && sahipler.Contains(a.EntityId), ct);
                // A match on id alone is not enough; an inactive address, a deleted one, or one
                // with another owner falls through to this failure.
                if (orijinal == null)
                    return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure(
                        "Bu adres, müşterinin ya da siparişin şubesinin aktif bir adresi değil.");

                // Seçilen ilçe seçilen ile ait olmalı
                bool ilcePil = await _context.Districts.AsNoTracking().AnyAsync(
                    d => d.Id == districtId && d.CityId == icerik.CityId, ct);
                // The district must belong to the chosen city. This query runs without tracking
                // because nothing in it is modified.
                if (!ilcePil)
                    return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure(
                        "Seçilen ilçe, seçilen ile ait değil — İl ve İlçe seçimini yeniden yapın.");

                // A blank postal code is stored as null and a filled one is trimmed. The
                // difference check and both write branches use this normalized value.
                string? posta = string.IsNullOrWhiteSpace(icerik.PostalCode) ? null : icerik.PostalCode.Trim();

                // The labelled differences serve twice, as the no-change test and as the text of
                // the audit entry.
                var farklar = new List<string>();
                // Null and empty compare equal, so old null against new "" adds nothing. Old null
                // against new "34000" adds "Posta kodu: — → 34000", with an empty side shown as a
                // dash.
                void Fark(string etiket, string? eski, string? yeni)
                {
                    if ((eski ?? "") != (yeni ?? "")) farklar.Add($"{etiket}: {(eski == null || eski == "" ? "—" : eski)} → {(yeni == null || yeni == "" ? "—" : yeni)}");
                }
                Fark("Adres satırı 1", orijinal.AddressLine1, satir1);
                Fark("Adres satırı 2", orijinal.AddressLine2, icerik.AddressLine2);
                Fark("Mahalle", orijinal.Neighborhood, icerik.Neighborhood);
                Fark("Sokak", orijinal.StreetName, icerik.StreetName);
                Fark("Bina adı", orijinal.BuildingName, icerik.BuildingName);
                Fark("Kapı no", orijinal.BuildingNumber, icerik.BuildingNumber);
                Fark("Posta kodu", orijinal.PostalCode, posta);
                // Ids are compared by value and shown with a "#" prefix because names are not
                // loaded.
                if (orijinal.CountryId != icerik.CountryId) farklar.Add($"Ülke: #{orijinal.CountryId} → #{icerik.CountryId}");
                if (orijinal.CityId != icerik.CityId) farklar.Add($"İl: #{orijinal.CityId} → #{icerik.CityId}");
                if (orijinal.DistrictId != districtId)
                    farklar.Add($"İlçe: {(orijinal.DistrictId == null ? "—" : "#" + orijinal.DistrictId)} → #{districtId}");
                // Any change to either coordinate adds one combined entry without the values.
                if (orijinal.Latitude != icerik.Latitude || orijinal.Longitude != icerik.Longitude)
                    farklar.Add("Koordinat güncellendi");
                if (orijinal.IsBillingAddress != icerik.IsBillingAddress)
                    farklar.Add($"Fatura adresi: {(orijinal.IsBillingAddress ? "evet" : "hayır")} → {(icerik.IsBillingAddress ? "evet" : "hayır")}");
                if (orijinal.IsDefault != icerik.IsDefault)
                    farklar.Add($"Varsayılan: {(orijinal.IsDefault ? "evet" : "hayır")} → {(icerik.IsDefault ? "evet" : "hayır")}");

                // YeniAdresId starts equal to the old id and is only replaced when a copy is made.
                var sonuc = new SevkAdresiIcerikGuncelleSonucDto
                {
                    OrderId = order.Id, OrderNumber = order.OrderNumber,
                    EskiAdresId = orijinal.Id, YeniAdresId = orijinal.Id
                };
                // With no differences nothing is saved. The call is flagged Idempotent, so a
                // repeated submit of the same form is harmless.
                if (farklar.Count == 0)
                {
                    sonuc.Idempotent = true;
                    sonuc.OzetMesaj = $"'{order.OrderNumber}' siparişinin sevk adresinde değişiklik yok — kayıt yapılmadı.";
                    return Result<SevkAdresiIcerikGuncelleSonucDto>.Success(sonuc);
                }

                // ── Paylaşılan adres mi? Başka açık siparişlerin de sevk adresiyse metni düzenlemek
                //    onların hedefini de sessizce değiştirirdi ──
                var (baskaSiparis, belgeliIrs, belgeliFatura) = await AdresKullanimSayaciAsync(orijinal.Id, order.Id, ct);
                // The user name, when given, is added to each audit text as a " · name" suffix.
                string yer = string.IsNullOrWhiteSpace(userName) ? "" : $" · {userName}";
                var uyarilar = new List<string>();

                // If other open orders use this address, editing the row would change their
                // destination too, so the content goes into a new row instead.
                if (baskaSiparis > 0)
                {
                    // A non-null message from SevkKilitMesajiAsync blocks the copy. The refusal
                    // also reports how many other orders are involved and points to the edit path
                    // that leaves the order's target unchanged.
                    string? kilitMesaji = await SevkKilitMesajiAsync(order, ct);
                    if (kilitMesaji != null)
                        return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure(
                            kilitMesaji +
                            $" (Bu adrese {baskaSiparis} başka açık sipariş de baktığı için düzenleme, siparişi YENİ bir adres kaydına çevirecekti.) " +
                            "Yalnız adres metnini düzeltmek istiyorsanız Müşteriler ▸ Şubeler / Adresler sayfasını kullanın — o yol siparişin hedefini değiştirmez.");

                    // The transaction covers both saves below, so a failure after the first save
                    // leaves no stray address row. Disposing it without a commit rolls it back.
                    await using var tx = await _context.Database.BeginTransactionAsync(ct);

                    // YENİ addresses kaydı: aynı sahip, Sevkiyat, IsActive, IsShippingAddress=true.
                    // Kaynak adres ve ona atıfta bulunan geçmiş belgeler aynı kalır.
                    var yeni = new Address
                    {
                        EntityType = "BusinessPartner",
                        EntityId = orijinal.EntityId,
                        AddressType = "SEVKIYAT",
                        AddressLine1 = satir1,
                        AddressLine2 = icerik.AddressLine2,
                        Neighborhood = icerik.Neighborhood,
                        StreetName = icerik.StreetName,
                        BuildingName = icerik.BuildingName,
                        BuildingNumber = icerik.BuildingNumber,
                        PostalCode = posta,
                        CountryId = icerik.CountryId, CityId = icerik.CityId, DistrictId = districtId,
                        Latitude = icerik.Latitude, Longitude = icerik.Longitude,
                        IsShippingAddress = true,
                        IsBillingAddress = icerik.IsBillingAddress,
                        IsDefault = false,   // varsayılan işaret kaynakta kalır — iki varsayılan adres başka siparişleri belirsizleştirirdi
                        IsActive = true,
                        CreatedBy = userId
                    };
                    // The copy has the same owner as the source, and the source row itself is not
                    // modified here.
                    _context.Addresses.Add(yeni);
                    // The shadow property "BusinessPartnerId" is set by name because the entity
                    // exposes no CLR property for it.
                    _context.Entry(yeni).Property("BusinessPartnerId").CurrentValue = orijinal.EntityId;   // C22 shadow FK

                    // This first save gives the new row its database-generated Id, which the
                    // order's foreign key needs on the next line.
                    await _context.SaveChangesAsync(ct);   // yeni addresses satırı gerçekten kalıcılaşsın (FK hedefi)
                    order.ShippingAddressId = yeni.Id;
                    if (userId != null) order.ModifiedBy = userId;
                    // Two Denetle calls, one for the new address and one for the order, carry the
                    // source id, the owner, the new id and the differences.
                    _context.Denetle("MDM", "Create", "Addresses", yeni.Id,
                        $"Sevk adresi KOPYASI oluşturuldu ({_kaynak} — paylaşılan adres): kaynak #{orijinal.Id} · sahip #{orijinal.EntityId} · {string.Join(" · ", farklar)}{yer}",
                        order.OrderNumber, "INFO");
                    _context.Denetle("Satis", "Update", "SalesOrders", order.Id,
                        $"Sevk adresi kopyaya çevrildi ({_kaynak}): #{orijinal.Id} → #{yeni.Id} · {satir1}{yer}",
                        order.OrderNumber, "INFO");
                    // The second save writes the order's new ShippingAddressId and the Denetle
                    // entries. The commit follows only after both saves succeed.
                    await _context.SaveChangesAsync(ct);   // sipariş FK'si + denetim satırları
                    await tx.CommitAsync(ct);

                    // KopyaOlusturuldu drives the document warnings further down and is passed to
                    // AcikListeUyarilariAsync.
                    sonuc.YeniAdresId = yeni.Id; sonuc.KopyaOlusturuldu = true;
                    uyarilar.Add($"Bu adresi {baskaSiparis} başka açık sipariş daha kullandığı için içerik YENİ bir adres kaydına " +
                                 $"(#{yeni.Id}) yazıldı; kaynak adres (#{orijinal.Id}) ve onu kullanan siparişler DEĞİŞMEDİ.");
                    uyarilar.Add("Kartın kendisini düzeltmek istiyorsanız Müşteriler ▸ Şubeler / Adresler sayfasından kaynak adresi " +
                                 "güncelleyin — buradaki kopya yalnız bu siparişe bağlıdır ve varsayılan adres OLARAK İŞARETLENMEDİ.");
                    // IsDefault is always false on the copy, so a requested default flag is
                    // reported as not carried over.
                    if (icerik.IsDefault)
                        uyarilar.Add("'Varsayılan' işareti kopyaya taşınmadı: iki varsayılan adres, sonraki siparişlerin hangisine düşeceğini belirsizleştirirdi.");
                    sonuc.OzetMesaj = $"'{order.OrderNumber}': sevk adresi içeriği yeni kayda (#{yeni.Id}) kopyalandı ve sipariş oraya çevrildi. " +
                                      "Sipariş satırlarına, fiyata ve vadeye DOKUNULMADI.";
                }
                else
                {
                    // Sipariş-özel (başka açık sipariş kullanmıyor) — yerinde içerik düzenlemesi güvenli
                    orijinal.AddressLine1 = satir1;
                    // These assignments overwrite the row that order and documents point to, so
                    // the change shows wherever this address id is read.
                    orijinal.AddressLine2 = icerik.AddressLine2;
                    orijinal.Neighborhood = icerik.Neighborhood;
                    orijinal.StreetName = icerik.StreetName;
                    orijinal.BuildingName = icerik.BuildingName;
                    orijinal.BuildingNumber = icerik.BuildingNumber;
                    orijinal.PostalCode = posta;
                    orijinal.CountryId = icerik.CountryId;
                    orijinal.CityId = icerik.CityId;
                    orijinal.DistrictId = districtId;
                    orijinal.Latitude = icerik.Latitude;
                    orijinal.Longitude = icerik.Longitude;
                    // IsShippingAddress is forced to true, which matches the earlier rule that
                    // this edit cannot clear it.
                    orijinal.IsShippingAddress = true;           // kaldırılmıyor
                    orijinal.IsBillingAddress = icerik.IsBillingAddress;
                    // Unlike the copy branch, the in-place branch applies the requested default
                    // flag.
                    orijinal.IsDefault = icerik.IsDefault;
                    // AddressType is reset to "SEVKIYAT" only when the row is no longer a billing
                    // address; otherwise its existing type is kept.
                    if (!icerik.IsBillingAddress) orijinal.AddressType = "SEVKIYAT";

                    if (userId != null) orijinal.ModifiedBy = userId;
                    _context.Denetle("MDM", "Update", "Addresses", orijinal.Id,
                        $"Sevk adresi içeriği güncellendi ({_kaynak}): sahip #{orijinal.EntityId} · {string.Join(" · ", farklar)}{yer}",
                        order.OrderNumber, "INFO");
                    // A single save is enough here because no new key is needed, so no explicit
                    // transaction is opened.
                    await _context.SaveChangesAsync(ct);

                    sonuc.OzetMesaj = $"'{order.OrderNumber}': sevk adresinin içeriği güncellendi (#{orijinal.Id}). " +
                                      "Sipariş satırlarına, fiyata ve vadeye DOKUNULMADI.";
                }

                // Counts come from the earlier usage query. After an in-place edit, dispatch notes
                // and invoices that reference this id show the new text when reprinted.
                if (!sonuc.KopyaOlusturuldu && (belgeliIrs > 0 || belgeliFatura > 0))
                {
                    // Only the non-zero counts are named, for example 2 and 0 gives "2 irsaliye".
                    string basligi = belgeliIrs > 0 && belgeliFatura > 0 ? $"{belgeliIrs} irsaliye ve {belgeliFatura} fatura"
                                   : belgeliIrs > 0 ? $"{belgeliIrs} irsaliye" : $"{belgeliFatura} fatura";
                    uyarilar.Add($"Bu adres kimliğine {basligi} bakıyor ve belgeler adres METNİNİN kopyasını taşımaz — yeniden " +
                                 "basım/önizleme artık YENİ metni gösterir (GİB'e gönderilmiş XML sunucuda sabit kalır).");
                }
                else if (sonuc.KopyaOlusturuldu && (belgeliIrs > 0 || belgeliFatura > 0))
                    uyarilar.Add("Kesilmiş irsaliye/faturalar KAYNAK adrese bakmaya devam eder — yeniden basımları değişmedi.");

                // AcikListeUyarilariAsync receives the list before it is attached to the result,
                // so anything it adds is included.
                await AcikListeUyarilariAsync(order.Id, sonuc.KopyaOlusturuldu, uyarilar, ct);
                sonuc.Uyarilar = uyarilar;
                // Any warning turns the result into SuccessWithWarning, with all warnings joined
                // by spaces into one message.
                return uyarilar.Count > 0
                    ? Result<SevkAdresiIcerikGuncelleSonucDto>.SuccessWithWarning(sonuc, string.Join(" ", uyarilar))
                    : Result<SevkAdresiIcerikGuncelleSonucDto>.Success(sonuc);
            }
            catch (Exception ex)
            {
                // Clearing the tracker discards half-applied entity changes, such as the edited
                // address or the new ShippingAddressId, so a later save on this context does not
                // persist them.
                _context.ChangeTracker.Clear();
                return Result<SevkAdresiIcerikGuncelleSonucDto>.Failure("Sevk adresi içeriği güncellenirken hata: " + ex.Message);
            }
        }
    }
}
