/*
 * Manages sales orders from draft to confirmation or cancellation, including line edits,
 * duplication and price previews. Each public method opens and disposes its own context from the
 * factory, and writes finish by rereading the order through GetOrderByIdAsync in a fresh context.
 * Line changes follow one path: TaslakSiparisAsync loads a draft, BaslikIskontosu captures the
 * header discount, SatiriFiyatlaAsync resolves price, tax and discount, and ToplamlariHesapla
 * rebuilds line and header totals before the save. Confirmation goes through the credit service,
 * which can block it or attach a warning.
 */
using CYRIVIA.Application.Common;
using CYRIVIA.Application.DTOs.Sales;
using CYRIVIA.Application.Interfaces;
using CYRIVIA.Application.Interfaces.Sales;
using CYRIVIA.Application.Interfaces.System;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Sales;

/// <summary>
/// Satış siparişi: oluşturma, güncelleme, kalem işlemleri, onay (kredi kontrolüyle), iptal,
/// çoğaltma ve fiyat önizlemesi.
/// Satır tutarları: brüt = miktar × birim fiyat, iskonto = brüt × yüzde, satır tutarı = brüt −
/// iskonto, KDV = satır tutarı × KDV oranı. Başlık: Subtotal = Σ brüt, DiscountAmount = Σ satır
/// iskontosu + başlık iskontosu, TotalAmount = Subtotal − DiscountAmount + TaxAmount.
/// Yalnız taslak sipariş değiştirilebilir.
/// </summary>
public class SalesOrderService : ISalesOrderService
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so tracked
    /// entities never carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<CyriviaDbContext> _contextFactory;
    private readonly IPriceService _priceService;
    private readonly ICustomerDiscountService _discountService;
    private readonly ICreditService _creditService;
    private readonly ICodeSequenceService _codeSequenceService;

    public SalesOrderService(
        IDbContextFactory<CyriviaDbContext> contextFactory,
        IPriceService priceService,
        ICustomerDiscountService discountService,
        ICreditService creditService,
        ICodeSequenceService codeSequenceService)
    {
        _contextFactory = contextFactory;
        _priceService = priceService;
        _discountService = discountService;
        _creditService = creditService;
        _codeSequenceService = codeSequenceService;
    }

    public async Task<Result<SalesOrderDto>> GetOrderByIdAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // There is no IsDeleted filter, so a soft-deleted order is still returned by id, and
        // create and update rely on this to reread what they saved.
        var order = await SiparisSorgusu(context).AsNoTracking().FirstOrDefaultAsync(o => o.Id == id, cancellationToken);
        return order == null
            ? Result<SalesOrderDto>.Failure($"Sipariş bulunamadı: {id}")
            : Result<SalesOrderDto>.Success(MapToDto(order));
    }

    public async Task<PagedResult<SalesOrderDto>> GetOrdersAsync(OrderFilterDto filter, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var query = SiparisSorgusu(context).AsNoTracking().Where(o => !o.IsDeleted);
        if (filter.StartDate.HasValue) query = query.Where(o => o.OrderDate >= filter.StartDate.Value.Date);
        // EndDate covers its whole day because the bound is the following midnight. An order late
        // in the evening of EndDate is therefore included even if EndDate carries an earlier time.
        if (filter.EndDate.HasValue) query = query.Where(o => o.OrderDate < filter.EndDate.Value.Date.AddDays(1));
        if (filter.CustomerId.HasValue) query = query.Where(o => o.CustomerId == filter.CustomerId.Value);
        if (!string.IsNullOrWhiteSpace(filter.CustomerSearchText))
        {
            var metin = filter.CustomerSearchText.Trim();
            // The customer name and order number filters are substring matches, while
            // SalespersonCode below must match exactly.
            query = query.Where(o => o.Customer != null && o.Customer.CompanyName.Contains(metin));
        }
        if (!string.IsNullOrWhiteSpace(filter.OrderNumber)) query = query.Where(o => o.OrderNumber.Contains(filter.OrderNumber.Trim()));
        if (filter.Status.HasValue) query = query.Where(o => o.Status == filter.Status.Value);
        if (!string.IsNullOrWhiteSpace(filter.SalespersonCode)) query = query.Where(o => o.SalespersonCode == filter.SalespersonCode);
        if (filter.IsFullyShipped.HasValue) query = query.Where(o => o.IsFullyShipped == filter.IsFullyShipped.Value);
        if (filter.IsFullyInvoiced.HasValue) query = query.Where(o => o.IsFullyInvoiced == filter.IsFullyInvoiced.Value);
        if (filter.ProductId.HasValue) query = query.Where(o => o.Details.Any(d => d.ProductId == filter.ProductId.Value));
        if (filter.WarehouseId.HasValue) query = query.Where(o => o.Details.Any(d => d.WarehouseId == filter.WarehouseId.Value));

        // An empty or unknown SortBy falls back to OrderDate and then Id, and the Id tie-break
        // keeps page boundaries stable for orders on the same date. The named sorts have no
        // tie-break.
        query = (filter.SortBy, filter.SortDescending) switch
        {
            ("OrderNumber", true) => query.OrderByDescending(o => o.OrderNumber),
            ("OrderNumber", false) => query.OrderBy(o => o.OrderNumber),
            ("TotalAmount", true) => query.OrderByDescending(o => o.TotalAmount),
            ("TotalAmount", false) => query.OrderBy(o => o.TotalAmount),
            ("RequestedDeliveryDate", true) => query.OrderByDescending(o => o.RequestedDeliveryDate),
            ("RequestedDeliveryDate", false) => query.OrderBy(o => o.RequestedDeliveryDate),
            (_, true) => query.OrderByDescending(o => o.OrderDate).ThenByDescending(o => o.Id),
            _ => query.OrderBy(o => o.OrderDate).ThenBy(o => o.Id),
        };

        // Page number and size below 1 are raised to 1. Example: page 3 with size 20 skips 40 rows
        // and reads the next 20.
        var sayfa = Math.Max(1, filter.PageNumber);
        var boyut = Math.Max(1, filter.PageSize);
        // The count runs on the same filtered query before Skip and Take, so toplam is the total
        // across all pages.
        var toplam = await query.CountAsync(cancellationToken);
        var siparisler = await query.Skip((sayfa - 1) * boyut).Take(boyut).ToListAsync(cancellationToken);
        return new PagedResult<SalesOrderDto>(siparisler.Select(MapToDto).ToList(), toplam, sayfa, boyut);
    }

    public async Task<Result<SalesOrderDto>> CreateOrderAsync(CreateSalesOrderDto dto, CancellationToken cancellationToken = default)
    {
        // These input checks run before any context is opened, so an empty or non-positive line
        // fails without a database call.
        if (dto.Details == null || dto.Details.Count == 0)
            return Result<SalesOrderDto>.Failure("Sipariş en az bir kalem içermelidir.");
        if (dto.Details.Any(d => d.OrderedQuantity <= 0))
            return Result<SalesOrderDto>.Failure("Kalem miktarı sıfırdan büyük olmalıdır.");

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        if (!await context.Set<BusinessPartner>().AnyAsync(c => c.Id == dto.CustomerId && !c.IsDeleted, cancellationToken))
            return Result<SalesOrderDto>.Failure($"Müşteri bulunamadı: {dto.CustomerId}");
        // Duplicate product ids are checked once. Any missing or deleted product fails the whole
        // order, and the message lists every missing id.
        var urunHatasi = await UrunleriDenetleAsync(context, dto.Details.Select(d => d.ProductId), cancellationToken);
        if (urunHatasi != null) return Result<SalesOrderDto>.Failure(urunHatasi);

        // Aynı belge yeniden gönderildiyse (ClientOperationKey) mevcut sipariş döner.
        if (!string.IsNullOrWhiteSpace(dto.ClientOperationKey))
        {
            // A repeated ClientOperationKey returns the order already stored instead of creating
            // another. The lookup has no IsDeleted filter, and the customer and product checks
            // above still run first.
            var mevcutId = await context.Set<SalesOrder>()
                .Where(o => o.ClientOperationKey == dto.ClientOperationKey)
                .Select(o => (int?)o.Id).FirstOrDefaultAsync(cancellationToken);
            if (mevcutId.HasValue) return await GetOrderByIdAsync(mevcutId.Value, cancellationToken);
        }
        // An explicit ShippingAddressId is used as given; otherwise the branch's address is looked
        // up, then the customer's. The order fails if neither has an active address.
        var sevkAdresi = dto.ShippingAddressId ?? await SevkAdresiAsync(context, dto.CustomerId, dto.CustomerBranchId, cancellationToken);
        if (sevkAdresi == null)
            return Result<SalesOrderDto>.Failure("Müşterinin sevk adresi bulunamadı.");

        // The number comes from GenerateOrderNumberAsync, which works in its own context, before
        // anything is added to this one.
        var numara = await GenerateOrderNumberAsync(cancellationToken);
        if (!numara.IsSuccess) return Result<SalesOrderDto>.Failure(numara.ErrorMessage!);

        // New orders always start as Draft. An ExchangeRate of 0 or less becomes 1, and a blank
        // ClientOperationKey is stored as null so that blank keys never match in the lookup above.
        var order = new SalesOrder
        {
            OrderNumber = numara.Data!,
            OrderDate = dto.OrderDate,
            SalesChannel = dto.SalesChannel ?? "MANUAL",
            CustomerId = dto.CustomerId,
            CustomerBranchId = dto.CustomerBranchId,
            ShippingAddressId = sevkAdresi.Value,
            SalespersonCode = dto.SalespersonCode,
            SalespersonName = dto.SalespersonName,
            RequestedDeliveryDate = dto.RequestedDeliveryDate,
            ConfirmedDeliveryDate = dto.ConfirmedDeliveryDate,
            PaymentTermId = dto.PaymentTermId,
            CurrencyId = dto.CurrencyId,
            ExchangeRate = dto.ExchangeRate <= 0 ? 1m : dto.ExchangeRate,
            SourceQuotationId = dto.SourceQuotationId,
            ClientOperationKey = string.IsNullOrWhiteSpace(dto.ClientOperationKey) ? null : dto.ClientOperationKey,
            CustomerPOReference = dto.CustomerPOReference,
            CostCenterId = dto.CostCenterId,
            Notes = dto.Notes,
            ApprovedByContactId = dto.ApprovedByContactId,
            ApprovedByName = dto.ApprovedByName,
            ApprovedByTitle = dto.ApprovedByTitle,
            ApprovedByPhone = dto.ApprovedByPhone,
            ApprovedByEmail = dto.ApprovedByEmail,
            Status = OrderStatus.Draft,
            CreatedBy = dto.CreatedBy,
            CreatedDate = DateTime.UtcNow,
        };

        // A positive line number from the caller is kept, and a missing one takes one past the
        // highest number seen so far. Example: 0, 5, 0 become 1, 5, 6.
        var satirNo = 0;
        foreach (var d in dto.Details)
        {
            var satir = new SalesOrderDetail
            {
                LineNumber = d.LineNumber > 0 ? d.LineNumber : ++satirNo,
                ProductId = d.ProductId,
                OrderedQuantity = d.OrderedQuantity,
                CaseQuantity = d.CaseQuantity,
                UnitsPerCase = d.UnitsPerCase,
                PackageDefinitionId = d.PackageDefinitionId,
                UnitId = d.UnitId,
                UnitPrice = d.UnitPrice,
                DiscountPercentage = d.DiscountPercentage,
                TaxRate = d.TaxRate,
                WarehouseId = d.WarehouseId,
                RequestedDeliveryDate = d.RequestedDeliveryDate ?? dto.RequestedDeliveryDate,
            };
            satirNo = Math.Max(satirNo, satir.LineNumber);
            // When PricesAreAuthoritative or DiscountsAreAuthoritative is true, the lookup for
            // that value is switched off and the price or percentage is kept as sent.
            await SatiriFiyatlaAsync(context, order.CustomerId, satir, !dto.PricesAreAuthoritative, !dto.DiscountsAreAuthoritative, cancellationToken);
            order.Details.Add(satir);
        }
        // dto.DiscountAmount is applied as a header discount on top of the line discounts; a
        // negative value counts as 0.
        ToplamlariHesapla(order, dto.DiscountAmount);

        context.Set<SalesOrder>().Add(order);
        await context.SaveChangesAsync(cancellationToken);
        // The saved order is reread in a fresh context so the DTO carries customer, product and
        // unit names.
        return await GetOrderByIdAsync(order.Id, cancellationToken);
    }

    public async Task<Result<SalesOrderDto>> UpdateOrderAsync(int id, UpdateSalesOrderDto dto, CancellationToken cancellationToken = default)
    {
        if (dto.Details == null || dto.Details.Count == 0)
            return Result<SalesOrderDto>.Failure("Sipariş en az bir kalem içermelidir.");
        if (dto.Details.Any(d => d.OrderedQuantity <= 0))
            return Result<SalesOrderDto>.Failure("Kalem miktarı sıfırdan büyük olmalıdır.");

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var order = await context.Set<SalesOrder>().Include(o => o.Details)
            .FirstOrDefaultAsync(o => o.Id == id && !o.IsDeleted, cancellationToken);
        if (order == null) return Result<SalesOrderDto>.Failure($"Sipariş bulunamadı: {id}");
        // Only drafts can be updated; the check runs before any field is changed.
        if (order.Status != OrderStatus.Draft)
            return Result<SalesOrderDto>.Failure("Yalnız taslak sipariş güncellenebilir.");
        var urunHatasi = await UrunleriDenetleAsync(context, dto.Details.Select(d => d.ProductId), cancellationToken);
        if (urunHatasi != null) return Result<SalesOrderDto>.Failure(urunHatasi);

        order.OrderDate = dto.OrderDate;
        order.SalesChannel = dto.SalesChannel ?? order.SalesChannel;
        order.CustomerId = dto.CustomerId;
        order.CustomerBranchId = dto.CustomerBranchId;
        // If this returns a failure, the header changes already made are dropped, because the
        // context is disposed without SaveChangesAsync.
        var sevkAdresi = dto.ShippingAddressId ?? await SevkAdresiAsync(context, dto.CustomerId, dto.CustomerBranchId, cancellationToken);
        if (sevkAdresi == null)
            return Result<SalesOrderDto>.Failure("Müşterinin sevk adresi bulunamadı.");
        order.ShippingAddressId = sevkAdresi.Value;
        order.SalespersonCode = dto.SalespersonCode;
        order.SalespersonName = dto.SalespersonName;
        order.RequestedDeliveryDate = dto.RequestedDeliveryDate;
        order.ConfirmedDeliveryDate = dto.ConfirmedDeliveryDate;
        order.PaymentTermId = dto.PaymentTermId;
        order.CurrencyId = dto.CurrencyId;
        order.ExchangeRate = dto.ExchangeRate <= 0 ? 1m : dto.ExchangeRate;
        order.CustomerPOReference = dto.CustomerPOReference;
        order.CostCenterId = dto.CostCenterId;
        order.Notes = dto.Notes;
        order.ApprovedByContactId = dto.ApprovedByContactId;
        order.ApprovedByName = dto.ApprovedByName;
        order.ApprovedByTitle = dto.ApprovedByTitle;
        order.ApprovedByPhone = dto.ApprovedByPhone;
        order.ApprovedByEmail = dto.ApprovedByEmail;
        order.ModifiedDate = DateTime.UtcNow;

        // All existing lines are deleted and rebuilt from the DTO, so line ids change on every
        // update. Fields the DTO does not set start at their defaults on the new rows.
        context.Set<SalesOrderDetail>().RemoveRange(order.Details);
        order.Details.Clear();
        var satirNo = 0;
        foreach (var d in dto.Details)
        {
            var satir = new SalesOrderDetail
            {
                LineNumber = d.LineNumber > 0 ? d.LineNumber : ++satirNo,
                ProductId = d.ProductId,
                OrderedQuantity = d.OrderedQuantity,
                CaseQuantity = d.CaseQuantity,
                UnitsPerCase = d.UnitsPerCase,
                PackageDefinitionId = d.PackageDefinitionId,
                UnitId = d.UnitId,
                UnitPrice = d.UnitPrice,
                DiscountPercentage = d.DiscountPercentage,
                TaxRate = d.TaxRate,
                WarehouseId = d.WarehouseId,
                RequestedDeliveryDate = d.RequestedDeliveryDate ?? dto.RequestedDeliveryDate,
            };
            satirNo = Math.Max(satirNo, satir.LineNumber);
            // On update, discounts are never looked up, so the DTO's percentages stand. Prices are
            // looked up unless PricesAreAuthoritative is set.
            await SatiriFiyatlaAsync(context, order.CustomerId, satir, !dto.PricesAreAuthoritative, false, cancellationToken);
            order.Details.Add(satir);
        }
        // As in create, the DTO's DiscountAmount replaces the header discount; the previously
        // stored one is not kept.
        ToplamlariHesapla(order, dto.DiscountAmount);
        await context.SaveChangesAsync(cancellationToken);
        return await GetOrderByIdAsync(order.Id, cancellationToken);
    }

    public Task<Result> ConfirmOrderAsync(int id, CancellationToken cancellationToken = default)
        => ConfirmOrderAsync(id, null, false, cancellationToken);

    public async Task<Result> ConfirmOrderAsync(int id, int? userId, bool krediOverride = false, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var order = await context.Set<SalesOrder>().Include(o => o.Details)
            .FirstOrDefaultAsync(o => o.Id == id && !o.IsDeleted, cancellationToken);
        if (order == null) return Result.Failure($"Sipariş bulunamadı: {id}");
        if (order.Status != OrderStatus.Draft)
            return Result.Failure("Yalnız taslak sipariş onaylanabilir.");
        if (order.Details.Count == 0)
            return Result.Failure("Kalemi olmayan sipariş onaylanamaz.");

        string? uyari = null;
        // Credit is checked against the stored TotalAmount, that is, the totals as of the last
        // save. If the credit check itself fails, confirmation is blocked even when an override is
        // given.
        var kredi = await _creditService.CheckCreditAsync(order.CustomerId, order.TotalAmount, cancellationToken);
        if (!kredi.IsSuccess)
            return Result.Failure(kredi.ErrorMessage!);
        // If credit is not approved, the order fails without an override, and with one it is
        // confirmed with a warning. If credit is approved with a Warning decision, the order is
        // confirmed and the credit message is returned as the warning.
        if (!kredi.Data!.IsApproved)
        {
            if (!krediOverride)
                return Result.Failure("Kredi kontrolü: " + kredi.Data.Message);
            uyari = "Kredi kontrolü aşıldı: " + kredi.Data.Message;
        }
        else if (kredi.Data.Decision == CreditDecision.Warning)
        {
            uyari = kredi.Data.Message;
        }

        order.Status = OrderStatus.Confirmed;
        // An order without a confirmed delivery date takes the requested one; an existing
        // confirmed date is kept.
        order.ConfirmedDeliveryDate ??= order.RequestedDeliveryDate;
        order.ModifiedBy = userId;
        order.ModifiedDate = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
        return uyari == null ? Result.Success() : Result.SuccessWithWarning(uyari);
    }

    public async Task<Result> CancelOrderAsync(int id, string? cancellationReason = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var order = await context.Set<SalesOrder>().Include(o => o.Details)
            .FirstOrDefaultAsync(o => o.Id == id && !o.IsDeleted, cancellationToken);
        if (order == null) return Result.Failure($"Sipariş bulunamadı: {id}");
        if (order.Status == OrderStatus.Cancelled) return Result.Failure("Sipariş zaten iptal edilmiş.");
        // Any line with a shipped quantity blocks cancellation even when the status is not
        // Shipped. Draft and confirmed orders without shipments can be cancelled.
        if (order.Status is OrderStatus.Shipped or OrderStatus.Delivered || order.Details.Any(d => d.ShippedQuantity > 0))
            return Result.Failure("Sevk edilmiş sipariş iptal edilemez.");

        order.Status = OrderStatus.Cancelled;
        // The reason is appended on its own line in brackets. Example: notes "Acil" with reason "
        // stok yok " become "Acil\n[İptal: stok yok]".
        if (!string.IsNullOrWhiteSpace(cancellationReason))
            order.Notes = string.IsNullOrWhiteSpace(order.Notes)
                ? "[İptal: " + cancellationReason.Trim() + "]"
                : order.Notes + "\n[İptal: " + cancellationReason.Trim() + "]";
        order.ModifiedDate = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result> AddOrderLineAsync(int orderId, CreateSalesOrderDetailDto dto, CancellationToken cancellationToken = default)
    {
        if (dto.OrderedQuantity <= 0) return Result.Failure("Kalem miktarı sıfırdan büyük olmalıdır.");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var (order, hata) = await TaslakSiparisAsync(context, orderId, cancellationToken);
        if (order == null) return Result.Failure(hata!);
        // The header discount is captured before lines change, because BaslikIskontosu subtracts
        // the current line discounts from the stored total. Example: a stored DiscountAmount of
        // 150 with line discounts of 100 gives a header discount of 50, which is still 50 after
        // the new line is priced.
        var baslik = BaslikIskontosu(order);
        var urunHatasi = await UrunleriDenetleAsync(context, new[] { dto.ProductId }, cancellationToken);
        if (urunHatasi != null) return Result.Failure(urunHatasi);

        // The new line gets the highest existing LineNumber plus 1, or 1 on an order with no
        // lines, so gaps left by removed lines are never reused.
        var satir = new SalesOrderDetail
        {
            LineNumber = order.Details.Count == 0 ? 1 : order.Details.Max(d => d.LineNumber) + 1,
            ProductId = dto.ProductId,
            OrderedQuantity = dto.OrderedQuantity,
            CaseQuantity = dto.CaseQuantity,
            UnitsPerCase = dto.UnitsPerCase,
            PackageDefinitionId = dto.PackageDefinitionId,
            UnitId = dto.UnitId,
            UnitPrice = dto.UnitPrice,
            DiscountPercentage = dto.DiscountPercentage,
            TaxRate = dto.TaxRate,
            WarehouseId = dto.WarehouseId,
            RequestedDeliveryDate = dto.RequestedDeliveryDate ?? order.RequestedDeliveryDate,
        };
        // The price is looked up only when no positive UnitPrice is sent, and the discount only
        // when the percentage is exactly 0, so a 0 percentage always triggers the
        // customer-discount lookup.
        await SatiriFiyatlaAsync(context, order.CustomerId, satir, dto.UnitPrice <= 0, dto.DiscountPercentage == 0, cancellationToken);
        order.Details.Add(satir);
        ToplamlariHesapla(order, baslik);
        order.ModifiedDate = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result> UpdateOrderLineAsync(int orderId, int lineId, UpdateSalesOrderDetailDto dto, CancellationToken cancellationToken = default)
    {
        if (dto.OrderedQuantity <= 0) return Result.Failure("Kalem miktarı sıfırdan büyük olmalıdır.");
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var (order, hata) = await TaslakSiparisAsync(context, orderId, cancellationToken);
        if (order == null) return Result.Failure(hata!);
        var baslik = BaslikIskontosu(order);
        // The line is searched only within this order's lines, so a line id that belongs to
        // another order is reported as not found.
        var satir = order.Details.FirstOrDefault(d => d.Id == lineId);
        if (satir == null) return Result.Failure($"Sipariş kalemi bulunamadı: {lineId}");
        // Product existence is checked again only when the product changes.
        if (satir.ProductId != dto.ProductId)
        {
            var urunHatasi = await UrunleriDenetleAsync(context, new[] { dto.ProductId }, cancellationToken);
            if (urunHatasi != null) return Result.Failure(urunHatasi);
        }

        satir.ProductId = dto.ProductId;
        satir.OrderedQuantity = dto.OrderedQuantity;
        satir.CaseQuantity = dto.CaseQuantity;
        satir.UnitsPerCase = dto.UnitsPerCase;
        satir.PackageDefinitionId = dto.PackageDefinitionId;
        satir.UnitId = dto.UnitId;
        satir.UnitPrice = dto.UnitPrice;
        satir.DiscountPercentage = dto.DiscountPercentage;
        satir.TaxRate = dto.TaxRate;
        satir.WarehouseId = dto.WarehouseId;
        // A null date keeps the line's existing requested date instead of falling back to the
        // header date.
        satir.RequestedDeliveryDate = dto.RequestedDeliveryDate ?? satir.RequestedDeliveryDate;
        // On line update, the discount is never looked up, so the sent percentage is kept even
        // when it is 0.
        await SatiriFiyatlaAsync(context, order.CustomerId, satir, dto.UnitPrice <= 0, false, cancellationToken);
        ToplamlariHesapla(order, baslik);
        order.ModifiedDate = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result> RemoveOrderLineAsync(int orderId, int lineId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var (order, hata) = await TaslakSiparisAsync(context, orderId, cancellationToken);
        if (order == null) return Result.Failure(hata!);
        var baslik = BaslikIskontosu(order);
        var satir = order.Details.FirstOrDefault(d => d.Id == lineId);
        if (satir == null) return Result.Failure($"Sipariş kalemi bulunamadı: {lineId}");
        // The last line cannot be removed, so a draft order always keeps at least one line;
        // cancelling is the route for emptying it.
        if (order.Details.Count == 1) return Result.Failure("Siparişin son kalemi silinemez; siparişi iptal edin.");

        // The line is removed from the collection and marked deleted on the context, so the header
        // totals and the row deletion are saved together.
        order.Details.Remove(satir);
        context.Set<SalesOrderDetail>().Remove(satir);
        ToplamlariHesapla(order, baslik);
        order.ModifiedDate = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
        return Result.Success();
    }

    public async Task<Result<decimal>> CalculateOrderTotalAsync(int orderId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var order = await context.Set<SalesOrder>().Include(o => o.Details)
            .FirstOrDefaultAsync(o => o.Id == orderId && !o.IsDeleted, cancellationToken);
        if (order == null) return Result<decimal>.Failure($"Sipariş bulunamadı: {orderId}");
        // Line and header totals are rebuilt from the stored quantities, prices and rates, and
        // saved with no status check, so orders in any status are rewritten.
        ToplamlariHesapla(order, BaslikIskontosu(order));
        await context.SaveChangesAsync(cancellationToken);
        return Result<decimal>.Success(order.TotalAmount);
    }

    public async Task<Result<string>> GenerateOrderNumberAsync(CancellationToken cancellationToken = default)
    {
        // Önce kod serisi (Kod Serileri ekranından yönetilir); seri yoksa SIP-YYYY-NNNNN.
        var seri = await _codeSequenceService.GetNextNumberAsync("SalesOrder", cancellationToken);
        // Any successful result from the code sequence is returned as is; only a failure falls
        // back to the numbering below.
        if (seri.IsSuccess) return seri;

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // The prefix uses the local year, so the fallback count restarts with each new year's
        // prefix.
        var onek = $"SIP-{DateTime.Now.Year}-";
        // IgnoreQueryFilters also reads orders that the context's global filters would hide, so
        // their numbers are counted as well.
        var numaralar = await context.Set<SalesOrder>().IgnoreQueryFilters()
            .Where(o => o.OrderNumber.StartsWith(onek))
            .Select(o => o.OrderNumber)
            .ToListAsync(cancellationToken);
        // Suffixes that do not parse count as 0. Example: suffixes 00041 and 00007 give 41, so the
        // next number ends in 00042; with no matching orders it ends in 00001.
        var son = numaralar.Select(n => int.TryParse(n.Substring(onek.Length), out var s) ? s : 0)
            .DefaultIfEmpty(0).Max();
        // D5 pads to at least five digits; past 99999 the suffix simply grows longer.
        return Result<string>.Success($"{onek}{son + 1:D5}");
    }

    public async Task<Result<SalesOrderDto>> DuplicateOrderAsync(int orderId, int? targetCustomerId = null, int? targetBranchId = null, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var kaynak = await context.Set<SalesOrder>().AsNoTracking().Include(o => o.Details)
            .FirstOrDefaultAsync(o => o.Id == orderId && !o.IsDeleted, cancellationToken);
        if (kaynak == null) return Result<SalesOrderDto>.Failure($"Sipariş bulunamadı: {orderId}");
        // The customer counts as changed only when a target is given and differs from the source,
        // so passing the source's own id behaves as no change.
        var musteriDegisti = targetCustomerId.HasValue && targetCustomerId.Value != kaynak.CustomerId;

        // When the customer changes, the copy takes targetBranchId as given, even if null.
        // Otherwise it keeps the source branch unless a target branch is given. The shipping
        // address is cleared whenever a customer or branch is targeted so that CreateOrderAsync
        // resolves it again. The copy is dated now, asks for delivery tomorrow, and carries no
        // ClientOperationKey or header discount.
        var dto = new CreateSalesOrderDto
        {
            OrderDate = DateTime.Now,
            SalesChannel = kaynak.SalesChannel,
            CustomerId = targetCustomerId ?? kaynak.CustomerId,
            CustomerBranchId = musteriDegisti ? targetBranchId : targetBranchId ?? kaynak.CustomerBranchId,
            ShippingAddressId = musteriDegisti || targetBranchId.HasValue ? null : kaynak.ShippingAddressId,
            SalespersonCode = kaynak.SalespersonCode,
            SalespersonName = kaynak.SalespersonName,
            RequestedDeliveryDate = DateTime.Today.AddDays(1),
            PaymentTermId = musteriDegisti ? null : kaynak.PaymentTermId,
            CurrencyId = kaynak.CurrencyId,
            ExchangeRate = kaynak.ExchangeRate,
            Notes = kaynak.Notes,
            // Başka müşteriye çoğaltılan siparişin fiyat ve iskontosu yeni müşteriye göre çözülür.
            PricesAreAuthoritative = !musteriDegisti,
            DiscountsAreAuthoritative = !musteriDegisti,
            Details = kaynak.Details.OrderBy(d => d.LineNumber).Select(d => new CreateSalesOrderDetailDto
            {
                LineNumber = d.LineNumber,
                ProductId = d.ProductId,
                OrderedQuantity = d.OrderedQuantity,
                CaseQuantity = d.CaseQuantity,
                UnitsPerCase = d.UnitsPerCase,
                PackageDefinitionId = d.PackageDefinitionId,
                UnitId = d.UnitId,
                UnitPrice = musteriDegisti ? 0m : d.UnitPrice,
                DiscountPercentage = musteriDegisti ? 0m : d.DiscountPercentage,
                TaxRate = d.TaxRate,
                WarehouseId = d.WarehouseId,
            }).ToList(),
        };
        // The copy goes through every check in CreateOrderAsync, so a product deleted since the
        // source order was saved makes the duplication fail.
        return await CreateOrderAsync(dto, cancellationToken);
    }

    public async Task<Result<List<SalesOrderDto>>> GetCustomerActiveOrdersAsync(int customerId, CancellationToken cancellationToken = default)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken);
        // An order counts as active when it is not deleted, not fully shipped, and neither
        // cancelled nor delivered.
        var siparisler = await SiparisSorgusu(context).AsNoTracking()
            .Where(o => o.CustomerId == customerId && !o.IsDeleted && !o.IsFullyShipped
                        && o.Status != OrderStatus.Cancelled && o.Status != OrderStatus.Delivered)
            .OrderByDescending(o => o.OrderDate)
            .ToListAsync(cancellationToken);
        return Result<List<SalesOrderDto>>.Success(siparisler.Select(MapToDto).ToList());
    }

    public async Task<Result<List<SatirFiyatOnizlemeSonucu>>> FiyatOnizleAsync(
        int customerId, IReadOnlyList<SatirFiyatOnizlemeIstegi> satirlar, CancellationToken cancellationToken = default)
    {
        var sonuc = new List<SatirFiyatOnizlemeSonucu>();
        foreach (var s in satirlar)
        {
            // A quantity of 0 or less is priced as 1, but the quantity that was sent is echoed
            // back in the result.
            var fiyat = await _priceService.GetSalesPriceAsync(customerId, s.ProductId, s.Quantity > 0 ? s.Quantity : 1m, cancellationToken);
            // If one product's price lookup fails, its price and tax come back as 0 and
            // PriceSource carries the error message, so the preview as a whole still succeeds.
            sonuc.Add(new SatirFiyatOnizlemeSonucu
            {
                ProductId = s.ProductId,
                Quantity = s.Quantity,
                UnitPrice = fiyat.IsSuccess ? fiyat.Data!.UnitPrice : 0m,
                TaxRate = fiyat.IsSuccess ? fiyat.Data!.TaxRate : 0m,
                PriceSource = fiyat.IsSuccess ? fiyat.Data!.PriceSource : fiyat.ErrorMessage ?? string.Empty,
            });
        }
        return Result<List<SatirFiyatOnizlemeSonucu>>.Success(sonuc);
    }

    private static IQueryable<SalesOrder> SiparisSorgusu(CyriviaDbContext context) =>
        context.Set<SalesOrder>()
            .Include(o => o.Customer)
            .Include(o => o.CustomerBranch)
            .Include(o => o.PaymentTerm)
            .Include(o => o.Currency)
            .Include(o => o.Details).ThenInclude(d => d.Product)
            .Include(o => o.Details).ThenInclude(d => d.Unit);

    /// <summary>
    /// The method returns the tracked draft order with its lines, or null with a message when the
    /// order is missing, deleted or not a draft.
    /// </summary>
    private static async Task<(SalesOrder? Order, string? Hata)> TaslakSiparisAsync(CyriviaDbContext context, int orderId, CancellationToken ct)
    {
        var order = await context.Set<SalesOrder>().Include(o => o.Details)
            .FirstOrDefaultAsync(o => o.Id == orderId && !o.IsDeleted, ct);
        if (order == null) return (null, $"Sipariş bulunamadı: {orderId}");
        if (order.Status != OrderStatus.Draft) return (null, "Yalnız taslak siparişin kalemleri değiştirilebilir.");
        return (order, null);
    }

    /// <summary>
    /// Sevk adresi verilmezse: şubenin, yoksa müşterinin sevk adresi (önce varsayılan).
    /// </summary>
    private static async Task<int?> SevkAdresiAsync(CyriviaDbContext context, int customerId, int? branchId, CancellationToken ct)
    {
        // The branch id is tried before the customer id, and null or non-positive ids are skipped.
        // Both ids are matched against BusinessPartner addresses.
        foreach (var sahip in new[] { branchId, customerId }.Where(i => i is > 0).Select(i => i!.Value))
        {
            var adres = await context.Set<Address>()
                .Where(a => a.EntityType == "BusinessPartner" && a.EntityId == sahip && a.IsActive && !a.IsDeleted)
                .OrderByDescending(a => a.IsShippingAddress).ThenByDescending(a => a.IsDefault).ThenBy(a => a.Id)
                .Select(a => (int?)a.Id).FirstOrDefaultAsync(ct);
            if (adres.HasValue) return adres;
        }
        return null;
    }

    private static async Task<string?> UrunleriDenetleAsync(CyriviaDbContext context, IEnumerable<int> productIds, CancellationToken ct)
    {
        var ids = productIds.Distinct().ToList();
        var bulunan = await context.Set<Product>().Where(p => ids.Contains(p.Id) && !p.IsDeleted)
            .Select(p => p.Id).ToListAsync(ct);
        // Example: ids 3, 5, 5, 9 where only 3 and 5 exist give "Ürün bulunamadı: 9"; null means
        // every product was found.
        var eksik = ids.Except(bulunan).ToList();
        return eksik.Count == 0 ? null : "Ürün bulunamadı: " + string.Join(", ", eksik);
    }

    /// <summary>
    /// Satırın birim fiyatını fiyat listesinden (fiyatCoz) ve iskontosunu müşteri iskontosundan
    /// (iskontoCoz) çözer, ardından satır tutarlarını hesaplar.
    /// </summary>
    private async Task SatiriFiyatlaAsync(CyriviaDbContext context, int customerId, SalesOrderDetail satir,
        bool fiyatCoz, bool iskontoCoz, CancellationToken ct)
    {
        if (fiyatCoz)
        {
            // On a failed lookup, the line keeps the price it was given.
            var fiyat = await _priceService.GetSalesPriceAsync(customerId, satir.ProductId, satir.OrderedQuantity, ct);
            if (fiyat.IsSuccess)
            {
                satir.UnitPrice = fiyat.Data!.UnitPrice;
                // The tax rate from the price list is used only when the line has no positive rate
                // of its own.
                if (satir.TaxRate <= 0) satir.TaxRate = fiyat.Data.TaxRate;
            }
        }
        // If there is still no rate, the product's tax rate is used; a product with no tax, or one
        // not found, gives 0.
        if (satir.TaxRate <= 0)
        {
            satir.TaxRate = await context.Set<Product>().Where(p => p.Id == satir.ProductId)
                .Select(p => p.Tax != null ? p.Tax.Rate : 0m).FirstOrDefaultAsync(ct);
        }
        // The discount is looked up only for a positive price, and the total percentage is rounded
        // to 4 decimal places. On a failed lookup, the line keeps its percentage.
        if (iskontoCoz && satir.UnitPrice > 0)
        {
            var iskonto = await _discountService.CalculateDiscountAsync(customerId, satir.ProductId, satir.UnitPrice, satir.OrderedQuantity, ct);
            if (iskonto.IsSuccess && iskonto.Data != null)
                satir.DiscountPercentage = Math.Round(iskonto.Data.TotalDiscountPercentage, 4);
        }
        SatirTutarlari(satir);
    }

    private static void SatirTutarlari(SalesOrderDetail satir)
    {
        // Each amount is rounded to 2 places in turn. Example: 3 × 12.50 = 37.50 gross, a 10%
        // discount of 3.75, a line total of 33.75, 20% tax of 6.75, and 40.50 with tax.
        var brut = satir.OrderedQuantity * satir.UnitPrice;
        satir.DiscountAmount = Math.Round(brut * satir.DiscountPercentage / 100m, 2);
        satir.LineTotal = Math.Round(brut - satir.DiscountAmount, 2);
        satir.TaxAmount = Math.Round(satir.LineTotal * satir.TaxRate / 100m, 2);
        satir.LineTotalWithTax = satir.LineTotal + satir.TaxAmount;
    }

    /// <summary>Başlık iskontosu: toplam iskontonun satır iskontoları dışında kalan kısmı.</summary>
    private static decimal BaslikIskontosu(SalesOrder order) =>
        Math.Max(0m, order.DiscountAmount - order.Details.Sum(d => d.DiscountAmount));

    private static void ToplamlariHesapla(SalesOrder order, decimal baslikIskontosu)
    {
        foreach (var s in order.Details) SatirTutarlari(s);
        // Gross is rounded per line before summing. Continuing the example above with a header
        // discount of 5: Subtotal 37.50, DiscountAmount 3.75 + 5 = 8.75, TaxAmount 6.75,
        // TotalAmount 35.50. Tax is computed per line before the header discount, so the header
        // discount does not lower it.
        order.Subtotal = order.Details.Sum(d => Math.Round(d.OrderedQuantity * d.UnitPrice, 2));
        order.TaxAmount = order.Details.Sum(d => d.TaxAmount);
        order.DiscountAmount = order.Details.Sum(d => d.DiscountAmount) + Math.Max(0m, baslikIskontosu);
        order.TotalAmount = order.Subtotal - order.DiscountAmount + order.TaxAmount;
    }

    /// <summary>
    /// The currency code falls back to "TRY" when the currency was not loaded or is null. A line
    /// counts as fully invoiced only when it has a positive ordered quantity that has been invoiced
    /// in full.
    /// </summary>
    private static SalesOrderDto MapToDto(SalesOrder o) => new()
    {
        Id = o.Id,
        OrderNumber = o.OrderNumber,
        OrderDate = o.OrderDate,
        SalesChannel = o.SalesChannel,
        CustomerId = o.CustomerId,
        CustomerName = o.Customer?.CompanyName ?? string.Empty,
        CustomerCode = o.Customer?.PartnerCode,
        CustomerBranchId = o.CustomerBranchId,
        CustomerBranchName = o.CustomerBranch?.CompanyName,
        ShippingAddressId = o.ShippingAddressId,
        SalespersonCode = o.SalespersonCode,
        SalespersonName = o.SalespersonName,
        RequestedDeliveryDate = o.RequestedDeliveryDate,
        ConfirmedDeliveryDate = o.ConfirmedDeliveryDate,
        PaymentTermId = o.PaymentTermId,
        PaymentTermName = o.PaymentTerm?.TermName,
        CurrencyId = o.CurrencyId,
        CurrencyCode = o.Currency?.CurrencyCode ?? "TRY",
        ExchangeRate = o.ExchangeRate,
        Status = o.Status,
        StatusText = o.Status.ToString(),
        Subtotal = o.Subtotal,
        DiscountAmount = o.DiscountAmount,
        TaxAmount = o.TaxAmount,
        TotalAmount = o.TotalAmount,
        CustomerPOReference = o.CustomerPOReference,
        CostCenterId = o.CostCenterId,
        Notes = o.Notes,
        ApprovedByContactId = o.ApprovedByContactId,
        ApprovedByName = o.ApprovedByName,
        ApprovedByTitle = o.ApprovedByTitle,
        ApprovedByPhone = o.ApprovedByPhone,
        ApprovedByEmail = o.ApprovedByEmail,
        IsFullyShipped = o.IsFullyShipped,
        IsFullyInvoiced = o.IsFullyInvoiced,
        Details = o.Details.OrderBy(d => d.LineNumber).Select(d => new SalesOrderDetailDto
        {
            Id = d.Id,
            LineNumber = d.LineNumber,
            ProductId = d.ProductId,
            ProductCode = d.Product?.ProductCode ?? string.Empty,
            ProductName = d.Product?.ProductName ?? string.Empty,
            OrderedQuantity = d.OrderedQuantity,
            CaseQuantity = d.CaseQuantity,
            UnitsPerCase = d.UnitsPerCase,
            PackageDefinitionId = d.PackageDefinitionId,
            UnitId = d.UnitId,
            UnitCode = d.Unit?.UnitCode,
            UnitPrice = d.UnitPrice,
            DiscountPercentage = d.DiscountPercentage,
            TaxRate = d.TaxRate,
            LineTotal = d.LineTotal,
            WarehouseId = d.WarehouseId,
            RequestedDeliveryDate = d.RequestedDeliveryDate,
            InvoicedQuantity = d.InvoicedQuantity,
            IsFullyInvoiced = d.InvoicedQuantity >= d.OrderedQuantity && d.OrderedQuantity > 0,
        }).ToList(),
    };
}
