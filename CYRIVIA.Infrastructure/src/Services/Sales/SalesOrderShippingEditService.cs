/*
 * Supports the shipping side of the order-editing screen. It lists the shipping addresses and
 * branches a customer can pick, reports whether orders are locked by dispatch lists, and shows the
 * content and usage of an order's shipping address. The private helpers here are shared with the
 * branch update method of the same partial class. SevkAdresiSahipleriAsync decides whose addresses
 * may be used, and AdresSecenekleri projects single addresses into option rows. The lock,
 * open-list and issued-document helpers feed the update's checks and its warnings after the save.
 * Most public methods catch exceptions and return them as failed results.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Infrastructure.Data;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Shared.Extensions;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

public sealed partial class SalesOrderShippingEditService : ISalesOrderShippingEditService
{
    /// <summary>
    /// Every query and the branch update's save go through this one context, which is why the
    /// update clears its change tracker when it fails.
    /// </summary>
    private readonly CyriviaDbContext _context;
    /// <summary>Değişikliği yapan ekranın adı; denetim kayıtlarına yazılır.</summary>
    private readonly string _kaynak;

    /// <summary>
    /// kaynak defaults to the order-editing screen name; a caller on another screen passes its own,
    /// so the audit text says where the change came from.
    /// </summary>
    public SalesOrderShippingEditService(CyriviaDbContext context, string kaynak = "Sipariş Düzenleme")
    {
        _context = context;
        _kaynak = kaynak;
    }

    /// <summary>
    /// The branch rules come from SevkAdresiSahipleriAsync, so a branch with no active address
    /// yields the main customer's addresses, with AnaCariyeDusuldu set on every row.
    /// </summary>
    public async Task<Result<List<SevkAdresiSecenekDto>>> MusteriSevkAdresleriAsync(
        int customerId,
        int? customerBranchId = null,
        CancellationToken ct = default)
    {
        // Ids of zero or below are rejected before any database access, which returns a failure
        // rather than an empty list.
        if (customerId <= 0)
            return Result<List<SevkAdresiSecenekDto>>.Failure("Geçersiz müşteri.");

        try
        {
            // The owner ids and the flag saying whether the main customer was dropped are taken
            // from SevkAdresiSahipleriAsync. Every returned row carries that flag.
            var (sahipler, anaCariyeDusuldu) = await SevkAdresiSahipleriAsync(customerId, customerBranchId, ct);

            // Active, non-deleted "BusinessPartner" addresses of every owner are listed, shipping
            // addresses first, then defaults, then by Id, so the order is stable across calls.
            // City and district names come from subqueries and fall back to "" when no row matches
            // or DistrictId is null.
            var secenekler = await _context.Addresses
                .AsNoTracking()
                .Where(a => a.EntityType == "BusinessPartner"
                         && sahipler.Contains(a.EntityId)
                         && a.IsActive
                         && !a.IsDeleted)
                .OrderByDescending(a => a.IsShippingAddress)
                .ThenByDescending(a => a.IsDefault)
                .ThenBy(a => a.Id)
                .Select(a => new SevkAdresiSecenekDto
                {
                    AddressId = a.Id,
                    SahipEntityId = a.EntityId,
                    SubeAdresi = a.EntityId != customerId,
                    AnaCariyeDusuldu = anaCariyeDusuldu,
                    IsShippingAddress = a.IsShippingAddress,
                    IsBillingAddress = a.IsBillingAddress,
                    IsDefault = a.IsDefault,
                    AddressLine1 = a.AddressLine1,
                    Neighborhood = a.Neighborhood,
                    StreetName = a.StreetName,
                    BuildingNumber = a.BuildingNumber,
                    PostalCode = a.PostalCode,
                    CityName = _context.Cities
                                .Where(c => c.Id == a.CityId)
                                .Select(c => c.CityName)
                                .FirstOrDefault() ?? "",
                    DistrictName = a.DistrictId == null ? "" : _context.Districts
                                .Where(d => d.Id == a.DistrictId)
                                .Select(d => d.DistrictName)
                                .FirstOrDefault() ?? ""
                })
                .ToListAsync(ct);

            // Owners with no matching address give an empty list, which is still a success.
            return Result<List<SevkAdresiSecenekDto>>.Success(secenekler);
        }
        catch (Exception ex)
        {
            // Cancellation and load errors are caught here too and come back as a failure message
            // holding the exception text, never as a thrown exception.
            return Result<List<SevkAdresiSecenekDto>>.Failure($"Adres listesi yüklenirken hata: {ex.Message}");
        }
    }

    // Liste durumları: taslak/onaylı listede sipariş hâlâ düzenlenebilir; hazırlık başladıysa kilitli.
    private static readonly DispatchListStatus[] AcikListeDurumlari = { DispatchListStatus.Draft, DispatchListStatus.Confirmed };

    public async Task<Result<Dictionary<int, SiparisSevkKilidiDto>>> SevkKilitleriAsync(
        IReadOnlyCollection<int> orderIds, CancellationToken ct = default)
    {
        try
        {
            // Duplicate ids are dropped. An empty collection leads to two empty queries and an
            // empty dictionary.
            var ids = orderIds.Distinct().ToList();
            // Only ids that match an order row get an entry, so an unknown id shows up as a
            // missing key, not as an unlocked order. This query adds no active or deleted filter
            // of its own.
            var siparisler = await _context.SalesOrders.AsNoTracking()
                .Where(o => ids.Contains(o.Id))
                .Select(o => new { o.Id, o.OrderNumber })
                .ToListAsync(ct);
            // Deleted items and items on deleted or cancelled lists never count toward a lock. The
            // rest are loaded in one query for all orders and grouped per order in memory below.
            var kalemler = await _context.DispatchListItems.AsNoTracking()
                .Where(i => ids.Contains(i.SalesOrderId) && !i.IsDeleted
                            && i.DispatchList != null && !i.DispatchList.IsDeleted
                            && i.DispatchList.Status != DispatchListStatus.Cancelled)
                .Select(i => new { i.SalesOrderId, i.DispatchListId, i.DispatchList!.DispatchNumber, i.DispatchList.Status, i.PreparedQuantity })
                .ToListAsync(ct);

            var sonuc = new Dictionary<int, SiparisSevkKilidiDto>();
            foreach (var s in siparisler)
            {
                var ok = kalemler.Where(k => k.SalesOrderId == s.Id).ToList();
                // ListeSayisi counts distinct lists, so two items of the order on the same list
                // count once. ToplamaBasladi looks across all of the order's lists, not only the
                // one that locks.
                var dto = new SiparisSevkKilidiDto
                {
                    OrderId = s.Id,
                    OrderNumber = s.OrderNumber,
                    ListeSayisi = ok.Select(k => k.DispatchListId).Distinct().Count(),
                    ToplamaBasladi = ok.Any(k => k.PreparedQuantity > 0)
                };
                // The list that holds the lock is the one furthest along; a started pick locks
                // even a list that is still only confirmed.
                var kilitli = ok.Where(k => !AcikListeDurumlari.Contains(k.Status) || k.PreparedQuantity > 0)
                    .OrderByDescending(k => k.Status).FirstOrDefault();
                // Example: an order on a Confirmed list with one item at PreparedQuantity 3 is
                // locked. Its message names that list's number and status description and adds
                // "toplama başlamış".
                if (kilitli != null)
                {
                    dto.Kilitli = true;
                    dto.ListeNo = kilitli.DispatchNumber;
                    dto.ListeDurumKodu = (int)kilitli.Status;
                    dto.ListeDurumMetni = kilitli.Status.GetDescription();
                    dto.KalemGerekcesi = dto.ToplamaBasladi ? "toplama başlamış" : "";
                    dto.Mesaj = $"'{s.OrderNumber}' siparişi '{kilitli.DispatchNumber}' çıkış listesinde ({dto.ListeDurumMetni}"
                                + (dto.ToplamaBasladi ? ", toplama başlamış" : "")
                                + ") — şube ve sevk adresi değiştirilemez.";
                }
                // An order with no locking list still gets an entry, with Kilitli false and the
                // lock text fields not set.
                sonuc[s.Id] = dto;
            }
            return Result<Dictionary<int, SiparisSevkKilidiDto>>.Success(sonuc);
        }
        catch (Exception ex)
        {
            return Result<Dictionary<int, SiparisSevkKilidiDto>>.Failure("Sevk kilidi sorgulanırken hata: " + ex.Message);
        }
    }

    /// <summary>
    /// A missing order becomes a failure naming the id. SevkKilitMesajiAsync relies on this path,
    /// so the update treats that failure as a block.
    /// </summary>
    public async Task<Result<SiparisSevkKilidiDto>> SevkKilidiAsync(int orderId, CancellationToken ct = default)
    {
        var r = await SevkKilitleriAsync(new[] { orderId }, ct);
        if (!r.IsSuccess) return Result<SiparisSevkKilidiDto>.Failure(r.ErrorMessage ?? "Sevk kilidi sorgulanamadı.");
        return r.Data!.TryGetValue(orderId, out var dto)
            ? Result<SiparisSevkKilidiDto>.Success(dto)
            : Result<SiparisSevkKilidiDto>.Failure($"Sipariş bulunamadı (Id: {orderId}).");
    }

    /// <summary>
    /// Only the address changes, because the order's current branch is passed back in. That branch
    /// is checked again, though, so an order whose branch has since become inactive or deleted
    /// fails here. A shippingAddressId of zero or below changes nothing and returns success.
    /// </summary>
    public async Task<Result> SiparisSevkAdresiGuncelleAsync(
        int orderId, int shippingAddressId, int? userId, string userName, CancellationToken ct = default)
    {
        // This query sits outside any try block and has no active or deleted filter. A missing
        // order yields a null branch, and the called method then reports the order as not found.
        var subeId = await _context.SalesOrders.AsNoTracking().Where(o => o.Id == orderId)
            .Select(o => o.CustomerBranchId).FirstOrDefaultAsync(ct);
        var r = await SiparisSubesiGuncelleAsync(orderId, subeId, shippingAddressId, userId, userName, ct);
        // Only success or the error message passes through; the result data and any warning text
        // are not returned.
        return r.IsSuccess ? Result.Success() : Result.Failure(r.ErrorMessage ?? "Sevk adresi güncellenemedi.");
    }

    public async Task<Result<List<SiparisSubeSecenekDto>>> MusteriSubeleriAsync(int customerId, CancellationToken ct = default)
    {
        try
        {
            // Only direct, active and non-deleted children of the customer are listed, sorted by
            // company name.
            var subeler = await _context.BusinessPartners.AsNoTracking()
                .Where(p => p.ParentCustomerId == customerId && p.IsActive && !p.IsDeleted)
                .OrderBy(p => p.CompanyName)
                .Select(p => new SiparisSubeSecenekDto { Id = p.Id, Ad = p.CompanyName ?? "", PartnerCode = p.PartnerCode ?? "", DeliveryZoneId = p.DeliveryZoneId })
                .ToListAsync(ct);
            // One default-address query runs per branch, so 20 branches cost 21 queries. A branch
            // with no shipping address gets a null id and empty display text.
            foreach (var sube in subeler)
            {
                var adres = await VarsayilanSevkAdresiAsync(sube.Id, ct);
                sube.VarsayilanSevkAdresiId = adres?.AddressId;
                sube.VarsayilanSevkAdresiGosterim = adres?.Gosterim ?? "";
            }
            return Result<List<SiparisSubeSecenekDto>>.Success(subeler);
        }
        catch (Exception ex)
        {
            return Result<List<SiparisSubeSecenekDto>>.Failure("Şubeler yüklenirken hata: " + ex.Message);
        }
    }

    public async Task<Result<SevkAdresiIcerikDto>> SevkAdresiIcerigiAsync(int orderId, CancellationToken ct = default)
    {
        try
        {
            // Only "not deleted" is required here, unlike the update, so the address of an
            // inactive order can still be viewed.
            var order = await _context.SalesOrders.AsNoTracking().FirstOrDefaultAsync(o => o.Id == orderId && !o.IsDeleted, ct);
            if (order == null) return Result<SevkAdresiIcerikDto>.Failure($"Sipariş bulunamadı (Id: {orderId}).");
            // An inactive address is still returned here, as long as it is a non-deleted partner
            // address, while the option and update lookups require IsActive.
            var a = await _context.Addresses.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == order.ShippingAddressId && x.EntityType == "BusinessPartner" && !x.IsDeleted, ct);
            if (a == null) return Result<SevkAdresiIcerikDto>.Failure("Siparişin sevk adresi bulunamadı.");
            var sahipAdi = await _context.BusinessPartners.AsNoTracking().Where(p => p.Id == a.EntityId)
                .Select(p => p.CompanyName).FirstOrDefaultAsync(ct);
            // SubeAdresi below marks an address owned by any partner other than the order's main
            // customer.
            var (digerSiparis, irsaliye, fatura) = await AdresKullanimSayaciAsync(a.Id, order.Id, ct);
            return Result<SevkAdresiIcerikDto>.Success(new SevkAdresiIcerikDto
            {
                OrderId = order.Id, AddressId = a.Id, OrderNumber = order.OrderNumber,
                SahipAdi = sahipAdi ?? "", SahipEntityId = a.EntityId, SubeAdresi = a.EntityId != order.CustomerId,
                AddressLine1 = a.AddressLine1 ?? "", AddressLine2 = a.AddressLine2, Neighborhood = a.Neighborhood,
                StreetName = a.StreetName, BuildingName = a.BuildingName, BuildingNumber = a.BuildingNumber,
                PostalCode = a.PostalCode, CountryId = a.CountryId, CityId = a.CityId, DistrictId = a.DistrictId,
                Latitude = a.Latitude, Longitude = a.Longitude,
                IsBillingAddress = a.IsBillingAddress, IsShippingAddress = a.IsShippingAddress, IsDefault = a.IsDefault,
                DigerSiparisSayisi = digerSiparis, IrsaliyeSayisi = irsaliye, FaturaSayisi = fatura
            });
        }
        catch (Exception ex)
        {
            return Result<SevkAdresiIcerikDto>.Failure("Sevk adresi yüklenirken hata: " + ex.Message);
        }
    }

    /// <summary>
    /// Adres sahipleri: şube seçili ve aktif adresi varsa yalnız şube; şubenin hiç adresi yoksa
    /// ana cari (AnaCariyeDusuldu = true); şube yoksa ana cari.
    /// </summary>
    private async Task<(List<int> Sahipler, bool AnaCariyeDusuldu)> SevkAdresiSahipleriAsync(
        int customerId, int? customerBranchId, CancellationToken ct)
    {
        // Example with customer 10: a null, zero or negative branch, or branch 10 itself, gives
        // ([10], false) without a query.
        if (customerBranchId is not int subeId || subeId <= 0 || subeId == customerId)
            return (new List<int> { customerId }, false);
        // Any active, non-deleted partner address counts, whether or not it is marked for
        // shipping.
        bool subeAdresiVar = await _context.Addresses.AsNoTracking()
            .AnyAsync(a => a.EntityType == "BusinessPartner" && a.EntityId == subeId && a.IsActive && !a.IsDeleted, ct);
        // Branch 25 with such an address gives ([25], false), which leaves out the main customer's
        // addresses; with none it gives ([10], true). The list always holds exactly one id, which
        // the update reads as its first element.
        return subeAdresiVar ? (new List<int> { subeId }, false) : (new List<int> { customerId }, true);
    }

    /// <summary>
    /// The caller's filter and ordering decide which row FirstOrDefaultAsync takes. SubeAdresi and
    /// AnaCariyeDusuldu are not set here, and a null AddressLine1 becomes "", unlike in the list
    /// method.
    /// </summary>
    private IQueryable<SevkAdresiSecenekDto> AdresSecenekleri(IQueryable<Address> adresler) => adresler
        .Select(a => new SevkAdresiSecenekDto
        {
            AddressId = a.Id,
            SahipEntityId = a.EntityId,
            IsShippingAddress = a.IsShippingAddress,
            IsBillingAddress = a.IsBillingAddress,
            IsDefault = a.IsDefault,
            AddressLine1 = a.AddressLine1 ?? "",
            Neighborhood = a.Neighborhood,
            StreetName = a.StreetName,
            BuildingNumber = a.BuildingNumber,
            PostalCode = a.PostalCode,
            CityName = _context.Cities.Where(c => c.Id == a.CityId).Select(c => c.CityName).FirstOrDefault() ?? "",
            DistrictName = a.DistrictId == null ? "" : _context.Districts.Where(d => d.Id == a.DistrictId).Select(d => d.DistrictName).FirstOrDefault() ?? ""
        });

    /// <summary>Adres, verilen sahiplerden birinin aktif adresiyse özeti; değilse null.</summary>
    private Task<SevkAdresiSecenekDto?> AdresOzetiAsync(int addressId, List<int> sahipler, CancellationToken ct) =>
        AdresSecenekleri(_context.Addresses.AsNoTracking().Where(a => a.Id == addressId && a.EntityType == "BusinessPartner"
                && sahipler.Contains(a.EntityId) && a.IsActive && !a.IsDeleted))
            .FirstOrDefaultAsync(ct);

    /// <summary>Sahibin sevk adresi: varsayılan işaretli olan önce; sevk adresi yoksa null.</summary>
    private Task<SevkAdresiSecenekDto?> VarsayilanSevkAdresiAsync(int sahipId, CancellationToken ct) =>
        AdresSecenekleri(_context.Addresses.AsNoTracking()
                .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == sahipId && a.IsShippingAddress && a.IsActive && !a.IsDeleted)
                .OrderByDescending(a => a.IsDefault).ThenBy(a => a.Id))
            .FirstOrDefaultAsync(ct);

    /// <summary>Sipariş kilitliyse kullanıcıya gösterilecek mesaj; değilse null.</summary>
    private async Task<string?> SevkKilitMesajiAsync(SalesOrder order, CancellationToken ct)
    {
        // Any failure of the lock query, including an order it cannot find, comes back as a
        // message, so the update will not save when the lock state is unknown.
        var r = await SevkKilidiAsync(order.Id, ct);
        if (!r.IsSuccess) return r.ErrorMessage;
        return r.Data!.Kilitli ? r.Data.Mesaj : null;
    }

    /// <summary>Siparişi taşıyan açık (taslak/onaylı) çıkış listeleri için uyarı ekler.</summary>
    private async Task AcikListeUyarilariAsync(int orderId, bool adresDegisti, List<string> uyarilar, CancellationToken ct)
    {
        // Only Draft and Confirmed lists are read, each list number once.
        var listeler = await _context.DispatchListItems.AsNoTracking()
            .Where(i => i.SalesOrderId == orderId && !i.IsDeleted && i.DispatchList != null
                        && !i.DispatchList.IsDeleted && AcikListeDurumlari.Contains(i.DispatchList.Status))
            .Select(i => i.DispatchList!.DispatchNumber)
            .Distinct()
            .ToListAsync(ct);
        // A branch change that keeps the same address adds no warning here.
        if (listeler.Count > 0 && adresDegisti)
            uyarilar.Add($"Sipariş açık çıkış listesinde ({string.Join(", ", listeler)}) — rota ve durak sırasını yeni sevk adresine göre kontrol edin.");
    }

    /// <summary>Siparişten kesilmiş irsaliye/fatura varsa, onların adres kopyasının değişmediğini bildirir.</summary>
    private async Task<string?> KesilmisBelgeUyarisiAsync(int orderId, CancellationToken ct)
    {
        // Every non-deleted delivery note and invoice of the order counts, whatever its status.
        int irsaliye = await _context.DeliveryNotes.CountAsync(d => d.SalesOrderId == orderId && !d.IsDeleted, ct);
        int fatura = await _context.SalesInvoices.CountAsync(i => i.SalesOrderId == orderId && !i.IsDeleted, ct);
        // When both counts are zero, null is returned and no warning is added; otherwise both
        // counts are shown, even if one is zero.
        if (irsaliye == 0 && fatura == 0) return null;
        return $"Bu siparişten {irsaliye} irsaliye ve {fatura} fatura kesilmiş — onlar kendi adres kopyasını korur; değişiklik yalnız SONRAKİ kesimleri etkiler.";
    }

    /// <summary>Adresi kullanan diğer açık siparişler, irsaliyeler ve faturalar.</summary>
    private async Task<(int BaskaSiparis, int Irsaliye, int Fatura)> AdresKullanimSayaciAsync(int addressId, int orderId, CancellationToken ct)
    {
        // Only other open orders count; this order and any deleted, delivered or cancelled order
        // are left out.
        int baskaSiparis = await _context.SalesOrders.CountAsync(o => o.ShippingAddressId == addressId && o.Id != orderId
            && !o.IsDeleted && o.Status != OrderStatus.Delivered && o.Status != OrderStatus.Cancelled, ct);
        // Delivery notes and invoices are counted across all orders, this one included.
        int irsaliye = await _context.DeliveryNotes.CountAsync(d => d.ShippingAddressId == addressId && !d.IsDeleted, ct);
        // Invoices are matched on their billing address, not on a shipping address.
        int fatura = await _context.SalesInvoices.CountAsync(i => i.BillingAddressId == addressId && !i.IsDeleted, ct);
        return (baskaSiparis, irsaliye, fatura);
    }
}
