/*
 * Copies sales-invoice records whose numbers start with S2 out of the external VALRETOR2013 SQL
 * Server database into SalesOrder and SalesOrderDetail rows. It first builds in-memory lookups
 * from the current database: customers, branches, products, addresses, units, currencies and
 * payment terms. It then reads every matching header and line from the external database into
 * lists before writing anything. Each header is matched to a customer, an optional branch, a
 * shipping address and a parsed date, and its lines are priced and mapped to products. Orders are
 * then added and saved in batches inside one transaction, with local helper functions mapping
 * unit, currency and due-day values through the lookups loaded at the start.
 */
using CYRIVIA.Domain.Enums;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.Common.Interfaces;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Entities.Warehouse;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Database seeder for initial data
/// </summary>
public partial class DbSeeder
{
    /// <summary>
    /// Import S2 (sales invoices) from VALRETOR2013 as SalesOrders + SalesOrderDetails.
    /// Only imports orders with date >= 2025-01-01.
    /// </summary>
    public async Task SeedSalesOrdersIfNeededAsync()
    {
        // The import runs only on an empty SalesOrders table; any existing order, imported or not,
        // skips it entirely.
        if (await _context.SalesOrders.AnyAsync())
        {
            Console.WriteLine("[SEEDER] Sales orders already exist, skipping...");
            return;
        }

        Console.WriteLine("[SEEDER] Importing sales orders from VALRETOR2013 (2025+)...");

        // Customer lookup: code -> customerId
        var customers = await _context.BusinessPartners
            .Where(bp => bp.ParentCustomerId == null && !bp.IsDeleted)
            .ToDictionaryAsync(bp => bp.PartnerCode, bp => bp.Id);

        // Partners with a parent are treated as branches. Customers and branches share the
        // BusinessPartners table, so the address lookup below works for either by Id. The customer
        // dictionary above throws on a duplicate PartnerCode and compares codes case-sensitively.
        var branches = await _context.BusinessPartners
            .Where(bp => bp.ParentCustomerId != null && !bp.IsDeleted)
            .Select(bp => new { bp.Id, bp.PartnerCode, bp.ParentCustomerId })
            .ToListAsync();

        // Groups branches by parent so ALT_NO is only matched among one customer's branches. Codes
        // here ignore case, so two branches of one parent whose codes differ only in case make
        // ToDictionary throw.
        var branchLookup = branches
            .GroupBy(b => b.ParentCustomerId!.Value)
            .ToDictionary(
                g => g.Key,
                g => g.ToDictionary(b => b.PartnerCode, b => b.Id, StringComparer.OrdinalIgnoreCase));

        // Product lookup: LegacyCode -> ProductId
        var products = await _context.Products
            .Where(p => !p.IsDeleted && p.LegacyCode != null && p.LegacyCode != "")
            .ToDictionaryAsync(p => p.LegacyCode!.Trim(), p => p.Id, StringComparer.OrdinalIgnoreCase);

        // Address lookup: entityId -> shipping AddressId (first address per customer)
        var addresses = await _context.Addresses
            .Where(a => a.EntityType == "BusinessPartner")
            .GroupBy(a => a.EntityId)
            .Select(g => new { EntityId = g.Key, AddressId = g.Min(a => a.Id) })
            .ToDictionaryAsync(x => x.EntityId, x => x.AddressId);

        // Unit lookups
        var units = await _context.Units.ToDictionaryAsync(u => u.UnitCode, u => u.Id);
        // Loaded once and read later by the local MapCurrency and MapPaymentTerm functions.
        var currencies = await _context.Currencies.ToDictionaryAsync(c => c.CurrencyCode, c => c.Id);
        var paymentTerms = await _context.PaymentTerms.ToListAsync();

        // When a code is absent from the table, the literal second argument is used as the Id, so
        // these lookups never fail.
        var tryId = currencies.GetValueOrDefault("TRY", 1);
        var usdId = currencies.GetValueOrDefault("USD", 2);
        var eurId = currencies.GetValueOrDefault("EUR", 3);
        var adUnitId = units.GetValueOrDefault("AD", 1);
        var pktUnitId = units.GetValueOrDefault("PKT", 2);
        var kgUnitId = units.GetValueOrDefault("KG", 6);
        var mtUnitId = units.GetValueOrDefault("MT", 11);

        Console.WriteLine($"[SEEDER] Lookups ready: {customers.Count} customers, {products.Count} products, {addresses.Count} addresses");

        // Connect to VALRETOR2013
        var headers = new List<(string KNUM, string ChangeDate, string CHNO, string ALT_NO, decimal TOP1, decimal ISK, decimal KDV, int VGUN, string PARA)>();
        // Lines are grouped by the trimmed invoice number so each header finds its lines with one
        // lookup; both collections stay in memory for the whole run.
        var details = new Dictionary<string, List<(string Stok, string StokAd, decimal Adet, decimal Fiyat, string Birim, decimal KdvPct, decimal Isk1, decimal Isk2, decimal Isk3, decimal Isk4, decimal Isk5)>>();

        try
        {
            await using var valretorConn = new Microsoft.Data.SqlClient.SqlConnection(
                "Server=localhost;Database=VALRETOR2013;Integrated Security=True;TrustServerCertificate=True;MultipleActiveResultSets=True");
            await valretorConn.OpenAsync();

            // Read S2 headers with date >= 2025
            await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                SELECT ASC_KNUM_TUR, ASC_TAR, LTRIM(RTRIM(ASC_CHNO)) as CHNO,
                       LTRIM(RTRIM(ISNULL(ASC_ALT_NO,''))) as ALT_NO,
                       ISNULL(ASC_TOP,0) as TOP1, ISNULL(ASC_ISK,0) as ISK,
                       ISNULL(ASC_KDV,0) as KDV, ISNULL(ASC_VGUN,0) as VGUN,
                       LTRIM(RTRIM(ISNULL(ASC_PARA,''))) as PARA
                FROM DB_SATISSICIL 
                WHERE ASC_TAR >= '20250101' AND ASC_KNUM_TUR LIKE 'S2%'
                ORDER BY ASC_TAR", valretorConn))
            {
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Numeric columns are cast directly when already decimal and converted
                    // otherwise. Strings are trimmed in SQL and again here, and a non-string value
                    // such as DBNull becomes an empty string through the as-cast.
                    headers.Add((
                        (reader["ASC_KNUM_TUR"] as string ?? "").Trim(),
                        (reader["ASC_TAR"] as string ?? "").Trim(),
                        (reader["CHNO"] as string ?? "").Trim(),
                        (reader["ALT_NO"] as string ?? "").Trim(),
                        reader["TOP1"] is decimal d0 ? d0 : Convert.ToDecimal(reader["TOP1"]),
                        reader["ISK"] is decimal d1 ? d1 : Convert.ToDecimal(reader["ISK"]),
                        reader["KDV"] is decimal d2 ? d2 : Convert.ToDecimal(reader["KDV"]),
                        Convert.ToInt32(reader["VGUN"]),
                        (reader["PARA"] as string ?? "").Trim()
                    ));
                }
                Console.WriteLine($"[SEEDER] Read {headers.Count} S2 order headers from VALRETOR2013");
            }

            // Read S2 details
            await using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(@"
                SELECT LTRIM(RTRIM(d.ADT_KNUM)) as KNUM, 
                       LTRIM(RTRIM(d.ADT_STNO)) as STNO,
                       LTRIM(RTRIM(ISNULL(d.ADT_STADI,''))) as STADI,
                       ISNULL(d.ADT_ADET,0) as ADET, ISNULL(d.ADT_FIYAT,0) as FIYAT,
                       LTRIM(RTRIM(ISNULL(d.ADT_BIRIM,''))) as BIRIM, ISNULL(d.ADT_KDVY,0) as KDVY,
                       ISNULL(d.ADT_ISK1,0) as ISK1, ISNULL(d.ADT_ISK2,0) as ISK2,
                       ISNULL(d.ADT_ISK3,0) as ISK3, ISNULL(d.ADT_ISK4,0) as ISK4,
                       ISNULL(d.ADT_ISK5,0) as ISK5
                FROM DB_SATISDATA d
                INNER JOIN DB_SATISSICIL s ON d.ADT_KNUM = s.ASC_KNUM_TUR
                WHERE s.ASC_TAR >= '20250101' AND s.ASC_KNUM_TUR LIKE 'S2%'
                  AND d.ADT_STNO IS NOT NULL AND LTRIM(RTRIM(d.ADT_STNO)) != ''
                ORDER BY d.ADT_KNUM", valretorConn))
            {
                await using var reader = await cmd.ExecuteReaderAsync();
                int detCount = 0;
                while (await reader.ReadAsync())
                {
                    var knum = (reader["KNUM"] as string ?? "").Trim();
                    // The first line for a given number creates its list.
                    if (!details.ContainsKey(knum))
                        details[knum] = new List<(string, string, decimal, decimal, string, decimal, decimal, decimal, decimal, decimal, decimal)>();
                    details[knum].Add((
                        (reader["STNO"] as string ?? "").Trim(),
                        (reader["STADI"] as string ?? "").Trim(),
                        Convert.ToDecimal(reader["ADET"]),
                        Convert.ToDecimal(reader["FIYAT"]),
                        (reader["BIRIM"] as string ?? "").Trim(),
                        Convert.ToDecimal(reader["KDVY"]),
                        Convert.ToDecimal(reader["ISK1"]),
                        Convert.ToDecimal(reader["ISK2"]),
                        Convert.ToDecimal(reader["ISK3"]),
                        Convert.ToDecimal(reader["ISK4"]),
                        Convert.ToDecimal(reader["ISK5"])
                    ));
                    detCount++;
                }
                Console.WriteLine($"[SEEDER] Read {detCount} order lines for {details.Count} orders");
            }
        }
        catch (Exception ex)
        {
            // Any failure while opening or reading lands here, not just a failed connection.
            // Whatever was read so far is dropped, and the method returns before the transaction
            // starts, so nothing is written.
            Console.WriteLine($"[SEEDER] WARNING: Could not connect to VALRETOR2013: {ex.Message}");
            Console.WriteLine("[SEEDER] Skipping sales order import");
            return;
        }

        // A header with no address is counted in skippedNoCustomer and one with an unparseable
        // date in skippedNoDetails; the final log prints only their sum.
        int totalOrders = 0, skippedNoCustomer = 0, skippedNoDetails = 0, totalLines = 0;
        int batchSize = 0;
        var orderNumberSeq = new Dictionary<string, int>(); // year -> seq

        // One transaction covers every batch and the code sequence, so a failed save leaves no
        // partial import behind to block the next run.
        await using var tx = await _context.Database.BeginTransactionAsync();
        // Headers arrive sorted by the yyyyMMdd date string, whose text order equals date order,
        // so the per-year order numbers below ascend with the order date.
        foreach (var header in headers)
        {
            // Find customer
            if (!customers.TryGetValue(header.CHNO, out var customerId))
            {
                skippedNoCustomer++;
                continue;
            }

            // Find branch (ALT_NO -> branch)
            int? branchId = null;
            // Customers were matched exactly and case-sensitively on the trimmed CHNO. Branch
            // lookup happens only when ALT_NO is non-blank and that customer has branches.
            if (!string.IsNullOrWhiteSpace(header.ALT_NO) && branchLookup.TryGetValue(customerId, out var custBranches))
            {
                // Try direct code match first
                if (!custBranches.TryGetValue(header.ALT_NO, out var bId))
                {
                    // Try suffix match
                    var match = custBranches.Keys.FirstOrDefault(k => k.EndsWith(header.ALT_NO, StringComparison.OrdinalIgnoreCase));
                    // The suffix match takes the first code ending with ALT_NO in dictionary
                    // enumeration order; with ALT_NO "3", both "A-3" and "A-13" qualify and either
                    // may be picked.
                    if (match != null)
                        bId = custBranches[match];
                }
                // bId stays 0 when neither match succeeds, so branchId stays null and the
                // customer's own address is used.
                if (bId > 0) branchId = bId;
            }

            // Shipping address
            int? shippingAddrId = null;
            if (branchId.HasValue && addresses.TryGetValue(branchId.Value, out var branchAddrId))
                shippingAddrId = branchAddrId;
            else if (addresses.TryGetValue(customerId, out var custAddrId))
                shippingAddrId = custAddrId;

            // With no address row for either the branch or the customer, the header is dropped,
            // since ShippingAddressId is later set from this value as a non-null int.
            if (!shippingAddrId.HasValue)
            {
                skippedNoCustomer++;
                continue;
            }

            // Check if header has detail lines
            if (!details.TryGetValue(header.KNUM, out var lines) || lines.Count == 0)
            {
                skippedNoDetails++;
                continue;
            }

            // Parse date
            if (!DateTime.TryParseExact(header.ChangeDate, "yyyyMMdd", null,
                System.Globalization.DateTimeStyles.None, out var orderDate))
            {
                // ChangeDate must be exactly yyyyMMdd; a malformed value drops the header.
                skippedNoDetails++;
                continue;
            }

            // Generate order number: SOYYYY-NNNNN
            var yearMonth = orderDate.Year.ToString();
            // Counters are kept per calendar year and start at zero on each run, so the first
            // order of a year becomes SOYYYY-00001 and the 123rd SOYYYY-00123. A header whose
            // lines all drop out below has already taken a number, leaving a gap.
            if (!orderNumberSeq.ContainsKey(yearMonth))
                orderNumberSeq[yearMonth] = 0;
            orderNumberSeq[yearMonth]++;
            var orderNumber = $"SO{yearMonth}-{orderNumberSeq[yearMonth]:D5}";

            // Map order status by order date
            var orderStatus = orderDate.Year <= 2025 ? OrderStatus.Invoiced :
                            orderDate < new DateTime(2026, 2, 1) ? OrderStatus.Delivered :
                            OrderStatus.Confirmed;

            // Build order details
            var orderDetails = new List<SalesOrderDetail>();
            int lineNo = 0;

            foreach (var line in lines)
            {
                // A line is dropped only when both quantity and price are zero or negative, so a
                // zero-priced line with a positive quantity is kept. Lines whose stock code
                // matches no product LegacyCode are dropped without being counted.
                if (line.Adet <= 0 && line.Fiyat <= 0) continue;

                // Find product by LegacyCode (StockCode)
                if (!products.TryGetValue(line.Stok, out var productId))
                    continue;

                // Advances only for kept lines, so line numbers run from 1 without gaps.
                lineNo++;

                // Map unit
                var unitId = MapUnit(line.Birim);

                // Calculate line amounts
                var taxRate = line.KdvPct > 0 ? line.KdvPct : 0m;
                // Isk1 to Isk5 are applied one after another on the running amount, not summed.
                // For example, 10 × 20.00 = 200.00; Isk1 10 gives 180.00, then Isk2 5 gives
                // 171.00.
                var grossAmount = line.Adet * line.Fiyat;
                var lineAmount = grossAmount;
                if (line.Isk1 > 0) lineAmount *= (1 - line.Isk1 / 100);
                if (line.Isk2 > 0) lineAmount *= (1 - line.Isk2 / 100);
                if (line.Isk3 > 0) lineAmount *= (1 - line.Isk3 / 100);
                if (line.Isk4 > 0) lineAmount *= (1 - line.Isk4 / 100);
                if (line.Isk5 > 0) lineAmount *= (1 - line.Isk5 / 100);

                // Continuing the example: the discount is 29.00 and the net is 171.00; with KdvPct
                // 20 the tax is 34.20 and LineTotalWithTax is 205.20. Math.Round without a mode
                // rounds midpoints to even, each line separately.
                var discountAmount = Math.Round(grossAmount - lineAmount, 2);
                var netLineTotal = Math.Round(lineAmount, 2);
                var taxAmount = Math.Round(netLineTotal * taxRate / 100, 2);
                // The check avoids dividing by a zero or negative gross amount and leaves the
                // percent at 0; in the example 29 / 200 × 100 gives 14.50.
                var discountPct = grossAmount > 0 ? Math.Round((discountAmount / grossAmount) * 100, 2) : 0;

                orderDetails.Add(new SalesOrderDetail
                {
                    LineNumber = lineNo,
                    ProductId = productId,
                    OrderedQuantity = line.Adet,
                    UnitId = unitId,
                    UnitPrice = line.Fiyat,
                    DiscountPercentage = discountPct,
                    DiscountAmount = discountAmount,
                    TaxRate = taxRate,
                    TaxAmount = taxAmount,
                    LineTotal = netLineTotal,
                    LineTotalWithTax = netLineTotal + taxAmount,
                    ShippedQuantity = orderStatus >= OrderStatus.Delivered ? line.Adet : 0,
                    InvoicedQuantity = orderStatus >= OrderStatus.Invoiced ? line.Adet : 0
                });
            }

            // A header whose every line was dropped is skipped here.
            if (orderDetails.Count == 0)
            {
                skippedNoDetails++;
                continue;
            }

            // Totals sum already-rounded line values. Subtotal is net of discount, and TotalAmount
            // adds only tax to it.
            var subtotal = orderDetails.Sum(d => d.LineTotal);
            var orderTaxAmount = orderDetails.Sum(d => d.TaxAmount);
            var discountAmountTotal = orderDetails.Sum(d => d.DiscountAmount);

            // Map currency & payment term
            var currencyId = MapCurrency(header.PARA);
            // VGUN is matched as a due-day count against PaymentTerms.DueDays.
            var paymentTermId = MapPaymentTerm(header.VGUN);

            // Status comes from the order date alone through the two thresholds above. The shipped
            // and invoiced flags, percentages, line quantities and ConfirmedDeliveryDate compare
            // the status with >= against Delivered or Invoiced, so they depend on the numeric
            // order of the OrderStatus values. ExchangeRate is 1 whatever the currency.
            var so = new SalesOrder
            {
                OrderNumber = orderNumber,
                OrderDate = orderDate,
                CustomerId = customerId,
                CustomerBranchId = branchId,
                ShippingAddressId = shippingAddrId.Value,
                SalesChannel = "Toptan",
                RequestedDeliveryDate = orderDate.AddDays(3),
                ConfirmedDeliveryDate = orderStatus >= OrderStatus.Delivered ? orderDate.AddDays(2) : null,
                PaymentTermId = paymentTermId,
                CurrencyId = currencyId,
                ExchangeRate = 1m,
                Subtotal = subtotal,
                DiscountAmount = discountAmountTotal,
                TaxAmount = orderTaxAmount,
                TotalAmount = subtotal + orderTaxAmount,
                Status = orderStatus,
                CustomerPOReference = header.KNUM,
                Notes = $"VALRETOR2013 Import: {header.KNUM}",
                IsFullyShipped = orderStatus >= OrderStatus.Delivered,
                ShippedPercentage = orderStatus >= OrderStatus.Delivered ? 100 : 0,
                IsFullyInvoiced = orderStatus >= OrderStatus.Invoiced,
                InvoicedPercentage = orderStatus >= OrderStatus.Invoiced ? 100 : 0,
                Details = orderDetails,
                CreatedDate = DateTime.UtcNow
            };

            // Lines travel in the Details collection and are inserted with the order on the next
            // save.
            _context.SalesOrders.Add(so);
            totalOrders++;
            totalLines += orderDetails.Count;

            // Save in batches to avoid OOM
            batchSize++;
            // Every 200 added orders are saved, but they stay uncommitted until CommitAsync. The
            // progress check runs only at these save points, and since 1000 is a multiple of 200
            // it prints on every fifth one.
            if (batchSize >= 200)
            {
                await _context.SaveChangesAsync();
                batchSize = 0;
                if (totalOrders % 1000 == 0)
                    Console.WriteLine($"[SEEDER] ... {totalOrders} orders imported so far");
            }
        }

        // Saves the remainder after the last full batch.
        if (batchSize > 0)
            await _context.SaveChangesAsync();

        // Update code sequence
        var salesOrderSeq = await _context.CodeSequences.FirstOrDefaultAsync(cs => cs.DocumentType == "SalesOrder");
        if (salesOrderSeq != null)
        {
            // Takes the largest per-year counter plus one, not the total. With 1500 orders in one
            // year and 40 in the next it is 1501; with no imported orders it is 1. Nothing changes
            // when no SalesOrder row exists.
            salesOrderSeq.CurrentNumber = orderNumberSeq.Values.DefaultIfEmpty(0).Max() + 1;
            await _context.SaveChangesAsync();
        }
        // If anything above throws, the transaction is disposed without commit and every batch
        // saved so far is rolled back.
        await tx.CommitAsync();

        Console.WriteLine($"[SEEDER] Sales order import complete: {totalOrders} orders, {totalLines} lines imported, {skippedNoCustomer + skippedNoDetails} skipped");

        // Compares the trimmed unit text exactly and case-sensitively. PKT, KG, AD and MT use
        // looked-up Ids, the other listed codes map to fixed Ids, and any other value, including
        // an empty one, becomes the AD unit.
        int MapUnit(string birim)
        {
            // VALRETOR2013 BIRIM values are various. Map to CYRIVIA unit codes.
            return birim switch
            {
                "PKT" => pktUnitId,
                "KG" => kgUnitId,
                "AD" => adUnitId,
                "TAK" => 3,
                "RL" => 4,
                "BKT" => 5,
                "MT" => mtUnitId,
                "DZ" => 8,
                "LAM" => 19,
                "PRO" => 19,
                _ => adUnitId
            };
        }

        // Only the exact strings Euro and Dolar select EUR and USD; every other value, including
        // an empty one, falls back to TRY.
        int MapCurrency(string paymentType)
        {
            return paymentType switch
            {
                "Euro" => eurId,
                "Dolar" => usdId,
                _ => tryId
            };
        }

        int MapPaymentTerm(int dueDays)
        {
            // Tries the first term with the same DueDays, then the first coded NET0, then Id 1
            // when neither exists. The terms were loaded without ordering, so when several share a
            // due-day count, which one wins is not fixed.
            var match = paymentTerms.FirstOrDefault(t => t.DueDays == dueDays) ?? paymentTerms.FirstOrDefault(t => t.TermCode == "NET0");
            return match?.Id ?? 1;
        }
    }
}
