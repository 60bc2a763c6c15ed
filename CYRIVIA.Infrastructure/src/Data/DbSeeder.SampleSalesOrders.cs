/*
 * Seeds six sample sales orders, with their line items, into an empty sales-order table as one
 * step of the partial DbSeeder class. SeedSalesOrdersAsync first looks up currency, units, payment
 * terms, customers, branches, addresses and products by code through the shared _context. If any
 * required item is missing, it writes a console warning and returns. Each order's lines are built
 * by CreateOrderDetail, which works out discount, net and tax amounts. CreateSalesOrder then sums
 * those lines into order totals. All orders are added to the context and written by a single
 * SaveChangesAsync call at the end.
 */
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{
    private async Task SeedSalesOrdersAsync()
    {
        // Seeding runs only on an empty table. A single existing order of any kind skips the whole
        // method, so running the seeder again adds no duplicates.
        if (await _context.SalesOrders.AnyAsync())
        {
            Console.WriteLine("[SEEDER] Sales orders already seeded, skipping...");
            return;
        }

        Console.WriteLine("[SEEDER] Seeding sample sales orders...");

        // Get reference data
        var tryBirimi = await _context.Currencies.FirstOrDefaultAsync(c => c.CurrencyCode == "TRY");
        var pktBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "PKT");
        var kolBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "KOL");
        var kgBirim = await _context.Units.FirstOrDefaultAsync(u => u.UnitCode == "KG");
        var pesinTerm = await _context.PaymentTerms.FirstOrDefaultAsync(p => p.TermCode == "PESIN");
        var net30Term = await _context.PaymentTerms.FirstOrDefaultAsync(p => p.TermCode == "NET-30");
        var net60Term = await _context.PaymentTerms.FirstOrDefaultAsync(p => p.TermCode == "NET-60");

        // The currency and the PKT unit are required because every order uses tryBirimi.Id and
        // every line uses pktBirim.Id. Payment terms are optional: they are passed with ?. so an
        // order is saved without a term when a code is missing. Every early return happens before
        // anything is added to the context, so nothing is written.
        if (tryBirimi == null || pktBirim == null || kolBirim == null)
        {
            Console.WriteLine("[SEEDER] WARNING: Required lookup data not found, skipping sales order seeding");
            return;
        }

        // Get customers with branches
        var solvovan = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-0102");
        var anadoluGida = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-0003");
        var zaltalinGida = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "120-001-1262");

        // The Ids of all three customers are used below without null checks, so a missing customer
        // stops seeding.
        if (solvovan == null || anadoluGida == null || zaltalinGida == null)
        {
            Console.WriteLine("[SEEDER] WARNING: Customers not found, skipping sales order seeding");
            return;
        }

        // Get branches
        var tepebasi = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "0102-01");
        // Branches are business partners looked up by code. They are not checked, and each order
        // passes the branch Id with ?. so a missing branch leaves CustomerBranchId null.
        var batikent = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "0102-03");
        var kirikkale = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "0102-77");
        var cubukDepo = await _context.BusinessPartners.FirstOrDefaultAsync(bp => bp.PartnerCode == "0003-01");

        // Get shipping addresses
        var tepebasiAddr = await _context.Addresses.FirstOrDefaultAsync(a =>
            a.EntityType == "BusinessPartner" && a.EntityId == (tepebasi != null ? tepebasi.Id : 0) && a.IsShippingAddress);
        // A missing branch is replaced by 0 inside the query instead of being dereferenced, and
        // the resulting address may then be null.
        var batikentAddr = await _context.Addresses.FirstOrDefaultAsync(a =>
            a.EntityType == "BusinessPartner" && a.EntityId == (batikent != null ? batikent.Id : 0) && a.IsShippingAddress);
        var kirikkaleAddr = await _context.Addresses.FirstOrDefaultAsync(a =>
            a.EntityType == "BusinessPartner" && a.EntityId == (kirikkale != null ? kirikkale.Id : 0) && a.IsShippingAddress);
        var cubukDepoAddr = await _context.Addresses.FirstOrDefaultAsync(a =>
            a.EntityType == "BusinessPartner" && a.EntityId == (cubukDepo != null ? cubukDepo.Id : 0) && a.IsShippingAddress);
        var anadoluSevkAddr = await _context.Addresses.FirstOrDefaultAsync(a =>
            a.EntityType == "BusinessPartner" && a.EntityId == anadoluGida.Id && a.IsShippingAddress);
        var zaltalinAddr = await _context.Addresses.FirstOrDefaultAsync(a =>
            a.EntityType == "BusinessPartner" && a.EntityId == zaltalinGida.Id && a.IsBillingAddress);

        // Only these four addresses are required. The Kirikkale and Cubuk depot addresses may be
        // null because orders 3 and 4 fall back to another address with ??.
        if (tepebasiAddr == null || batikentAddr == null || anadoluSevkAddr == null || zaltalinAddr == null)
        {
            Console.WriteLine("[SEEDER] WARNING: Required addresses not found, skipping sales order seeding");
            return;
        }

        // Get products
        var products = await _context.Products.OrderBy(p => p.Id).Take(6).ToListAsync();
        // The orders index products[0] through products[5], so fewer than six products would
        // throw. Ordering by Id makes the same six products be chosen on every run.
        if (products.Count < 6)
        {
            Console.WriteLine("[SEEDER] WARNING: Not enough products, skipping sales order seeding");
            return;
        }

        // A 10 percent rate is passed to every line, where it sets TaxRate and produces TaxAmount.
        var taxRate = 10m; // %10 KDV

        // 1. Tepebasi subesi - Confirmed order (Toptan)
        var order1Details = new List<SalesOrderDetail>
        {
            CreateOrderDetail(1, products[0].Id, 50, pktBirim.Id, products[0].ListPrice ?? 25m, 5, taxRate),
            CreateOrderDetail(2, products[1].Id, 30, pktBirim.Id, products[1].ListPrice ?? 28m, 3, taxRate),
            CreateOrderDetail(3, products[2].Id, 20, pktBirim.Id, products[2].ListPrice ?? 22m, 0, taxRate)
        };
        // The ListPrice ?? value prices a line only when the product has no list price. Orders 1,
        // 4 and 5 pass a confirmed delivery date and the others pass null.
        var order1 = CreateSalesOrder("SO2026-00001", new DateTime(2026, 1, 15), solvovan.Id, tepebasi?.Id, tepebasiAddr.Id, "Toptan",
            new DateTime(2026, 1, 22), new DateTime(2026, 1, 20), net30Term?.Id, tryBirimi.Id, OrderStatus.Confirmed, order1Details,
            "Haftalik duzenli siparis - Tepebasi subesi");
        _context.SalesOrders.Add(order1);

        // 2. Batikent subesi - In-progress order
        var order2Details = new List<SalesOrderDetail>
        {
            CreateOrderDetail(1, products[0].Id, 100, pktBirim.Id, products[0].ListPrice ?? 25m, 8, taxRate),
            CreateOrderDetail(2, products[3].Id, 40, pktBirim.Id, products[3].ListPrice ?? 30m, 5, taxRate)
        };
        var order2 = CreateSalesOrder("SO2026-00002", new DateTime(2026, 1, 20), solvovan.Id, batikent?.Id, batikentAddr.Id, "Toptan",
            new DateTime(2026, 1, 27), null, net30Term?.Id, tryBirimi.Id, OrderStatus.InProgress, order2Details,
            "Batikent subesi - buyuk siparis");
        _context.SalesOrders.Add(order2);

        // 3. Kirikkale subesi - Large draft order (Toptan)
        var order3Details = new List<SalesOrderDetail>
        {
            CreateOrderDetail(1, products[0].Id, 80, pktBirim.Id, products[0].ListPrice ?? 25m, 10, taxRate),
            CreateOrderDetail(2, products[1].Id, 60, pktBirim.Id, products[1].ListPrice ?? 28m, 10, taxRate),
            CreateOrderDetail(3, products[2].Id, 40, pktBirim.Id, products[2].ListPrice ?? 22m, 5, taxRate),
            CreateOrderDetail(4, products[4].Id, 25, pktBirim.Id, products[4].ListPrice ?? 35m, 0, taxRate)
        };
        // When the Kirikkale branch has no shipping address, this order ships to the Tepebasi
        // address. Order 4 likewise falls back to the customer's own shipping address.
        var order3 = CreateSalesOrder("SO2026-00003", new DateTime(2026, 2, 1), solvovan.Id, kirikkale?.Id, kirikkaleAddr?.Id ?? tepebasiAddr.Id, "Toptan",
            new DateTime(2026, 2, 10), null, net60Term?.Id, tryBirimi.Id, OrderStatus.Draft, order3Details,
            "Kirikkale subesi - taslak siparis");
        _context.SalesOrders.Add(order3);

        // 4. Cubuk depo - Confirmed order
        var order4Details = new List<SalesOrderDetail>
        {
            CreateOrderDetail(1, products[0].Id, 200, pktBirim.Id, products[0].ListPrice ?? 25m, 12, taxRate),
            CreateOrderDetail(2, products[5].Id, 100, pktBirim.Id, products[5].ListPrice ?? 32m, 8, taxRate)
        };
        var order4 = CreateSalesOrder("SO2026-00004", new DateTime(2026, 1, 10), anadoluGida.Id, cubukDepo?.Id, cubukDepoAddr?.Id ?? anadoluSevkAddr.Id, "Toptan",
            new DateTime(2026, 1, 17), new DateTime(2026, 1, 16), net30Term?.Id, tryBirimi.Id, OrderStatus.Confirmed, order4Details,
            "Cubuk depo siparisi - haftalik");
        _context.SalesOrders.Add(order4);

        // 5. Completed order (Fully shipped and invoiced)
        var order5Details = new List<SalesOrderDetail>
        {
            CreateOrderDetail(1, products[0].Id, 150, pktBirim.Id, products[0].ListPrice ?? 25m, 10, taxRate),
            CreateOrderDetail(2, products[1].Id, 80, pktBirim.Id, products[1].ListPrice ?? 28m, 5, taxRate),
            CreateOrderDetail(3, products[3].Id, 50, pktBirim.Id, products[3].ListPrice ?? 30m, 5, taxRate)
        };
        // A null branchId records the order against the customer itself rather than a branch.
        var order5 = CreateSalesOrder("SO2026-00005", new DateTime(2025, 12, 20), anadoluGida.Id, null, anadoluSevkAddr.Id, "Toptan",
            new DateTime(2025, 12, 27), new DateTime(2025, 12, 26), pesinTerm?.Id, tryBirimi.Id, OrderStatus.Completed, order5Details,
            "Yilsonu siparisi - teslim edildi");
        // CreateSalesOrder does not set the shipped and invoiced percentages or flags, so this
        // completed order sets them here.
        order5.ShippedPercentage = 100;
        order5.IsFullyShipped = true;
        order5.InvoicedPercentage = 100;
        order5.IsFullyInvoiced = true;
        // Every line of order5 is marked as shipped and invoiced in full, so the line quantities
        // agree with the 100 percent figures. Amounts and totals do not change.
        foreach (var d in order5.Details)
        {
            d.ShippedQuantity = d.OrderedQuantity;
            d.InvoicedQuantity = d.OrderedQuantity;
        }
        _context.SalesOrders.Add(order5);

        // 6. Gaziantep (no branch) - Confirmed
        var order6Details = new List<SalesOrderDetail>
        {
            CreateOrderDetail(1, products[0].Id, 120, pktBirim.Id, products[0].ListPrice ?? 25m, 5, taxRate),
            CreateOrderDetail(2, products[2].Id, 60, pktBirim.Id, products[2].ListPrice ?? 22m, 3, taxRate)
        };
        var order6 = CreateSalesOrder("SO2026-00006", new DateTime(2026, 2, 5), zaltalinGida.Id, null, zaltalinAddr.Id, "Toptan",
            new DateTime(2026, 2, 15), null, net60Term?.Id, tryBirimi.Id, OrderStatus.Confirmed, order6Details,
            "Gaziantep siparisi - subesiz");
        _context.SalesOrders.Add(order6);

        // One save writes all six orders. Their details go in through each order's Details
        // collection, with no separate Add.
        await _context.SaveChangesAsync();

        Console.WriteLine("[SEEDER] 6 sample sales orders seeded with branch relationships");
    }

    /// <summary>
    /// Builds one order line from quantity, price, discount percentage and tax rate. Each derived
    /// amount is rounded to 2 decimals.
    /// </summary>
    private static SalesOrderDetail CreateOrderDetail(int lineNo, int productId, decimal qty, int unitId, decimal unitPrice, decimal discountPct, decimal taxRate)
    {
        // Discount is taken on the gross amount. Example: 50 units at 25 with 5 percent gives
        // 50*25*5/100 = 62.50.
        var discountAmount = Math.Round(qty * unitPrice * discountPct / 100, 2);
        // The line total is net of discount: 1250 - 62.50 = 1187.50.
        var lineTotal = Math.Round(qty * unitPrice - discountAmount, 2);
        // Tax is charged on the discounted line total: 1187.50 * 10 / 100 = 118.75, so
        // LineTotalWithTax becomes 1306.25. The sum is not rounded again because both parts
        // already have 2 decimals.
        var taxAmount = Math.Round(lineTotal * taxRate / 100, 2);
        return new SalesOrderDetail
        {
            LineNumber = lineNo,
            ProductId = productId,
            OrderedQuantity = qty,
            UnitId = unitId,
            UnitPrice = unitPrice,
            DiscountPercentage = discountPct,
            DiscountAmount = discountAmount,
            TaxRate = taxRate,
            TaxAmount = taxAmount,
            LineTotal = lineTotal,
            LineTotalWithTax = lineTotal + taxAmount
        };
    }

    /// <summary>
    /// Builds an order header from prepared lines, using a fixed salesperson code and name, an
    /// exchange rate of 1 and a UTC creation time.
    /// </summary>
    private static SalesOrder CreateSalesOrder(
        string orderNumber, DateTime orderDate, int customerId, int? branchId, int shippingAddressId, string salesChannel,
        DateTime requestedDelivery, DateTime? confirmedDelivery, int? paymentTermId, int currencyId, OrderStatus status,
        List<SalesOrderDetail> details, string notes)
    {
        // Order totals are sums of the already rounded line values, so they match the lines
        // exactly. Subtotal is already net of discount because LineTotal subtracts it.
        // DiscountAmount is recorded alongside but not subtracted again, so TotalAmount adds only
        // tax.
        var subtotal = details.Sum(d => d.LineTotal);
        var taxAmount = details.Sum(d => d.TaxAmount);
        var discountAmount = details.Sum(d => d.DiscountAmount);
        return new SalesOrder
        {
            OrderNumber = orderNumber,
            OrderDate = orderDate,
            CustomerId = customerId,
            CustomerBranchId = branchId,
            ShippingAddressId = shippingAddressId,
            SalesChannel = salesChannel,
            SalespersonCode = "SP001",
            SalespersonName = "Deniz Kaya",
            RequestedDeliveryDate = requestedDelivery,
            ConfirmedDeliveryDate = confirmedDelivery,
            PaymentTermId = paymentTermId,
            CurrencyId = currencyId,
            ExchangeRate = 1.0m,
            Subtotal = subtotal,
            DiscountAmount = discountAmount,
            TaxAmount = taxAmount,
            TotalAmount = subtotal + taxAmount,
            Status = status,
            Notes = notes,
            Details = details,
            CreatedDate = DateTime.UtcNow
        };
    }
}
