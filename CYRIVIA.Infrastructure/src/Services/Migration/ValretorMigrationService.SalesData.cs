/*
 * Migrates sales orders from a SQL Server source database into the PostgreSQL store, using one
 * DbContext that lives for the whole run. It loads lookup maps for companies, branches,
 * currencies, payment terms, rep employees, accounts, products and services. It then reads
 * shipment headers and their lines, drops shell records, and builds one SalesOrder with details
 * for each remaining header, saving each header on its own. Later passes work over everything
 * already in the store: they link delivery notes to invoices from a cached list of unlinked
 * invoice details, link invoices to orders, recompute order statuses from converted quantities
 * and, when documents are migrated, clear records by SourceID pattern. Problems are collected in
 * the returned MigrationResult rather than thrown.
 */
using System.Data;
using System.Diagnostics;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
/// <summary>
    /// Migrates ALL sales data from VALRETOR database to PostgreSQL.
    /// 7-Phase approach:
    /// Phase 1: Reference data (Employees, PaymentTerms, BusinessPartners from KOSBILSIPARIS2 distinct)
    /// Phase 2: Orders (SalesHareketleri SiparisAna -> SalesOrders + Details)
    /// Phase 3: Delivery Notes + Invoices (SipPlanlari + Faturalar)
    /// Phase 4: Link DeliveryNote->Invoice (via detail matching)
    /// Phase 5: Link Invoice->Order (via detail matching, O1 then O2)
    /// Phase 6: Recompute order statuses (converted quantities)
    /// Phase 7: Link DeliveryNoteDetail->Invoice if not already linked
    /// </summary>
    public async Task<MigrationResult> MigrateSalesDataAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress, CancellationToken ct)
    {
        // The stopwatch covers the whole run, and Duration is set from it on both the normal
        // return and the fatal return.
        var sw = Stopwatch.StartNew();
        var result = new MigrationResult();
        // Connection string for the firm database named by settings.FirmaAdi; it is reused for the
        // Phase 1 connection, for conn2 and for the KOSEFATURASICIL read.
        var firmaConnStr = BuildConnectionString(settings, settings.FirmaAdi);

        CyriviaDbContext? context = null;
        try
        {
            var prodConnStr = GetProductionConnectionString();
            // The context is built here from the production connection string, and this one
            // instance tracks every entity across all phases; the per-header catch in Phase 3
            // clears its tracker.
            context = new CyriviaDbContext(new DbContextOptionsBuilder<CyriviaDbContext>()
                .UseNpgsql(prodConnStr).Options);

            // ============================================================
            // MAPPING DICTIONARIES
            // ============================================================
            var companyMap = new Dictionary<string, int>();
            var branchMap = new Dictionary<string, int>();
            var warehouseMap = new Dictionary<int, string>();
            var paymentTermMap = new Dictionary<string, int>();
            var accountMap = new Dictionary<string, int>();
            // productMap and serviceCardMap map a source item id to a target item id. They stay
            // empty unless their options are on, and then every order line resolves to item 1.
            var productMap = new Dictionary<int, int>();
            var serviceCardMap = new Dictionary<int, int>();
            // Keyed by the header's DovizCinsi value; the mapped int is used as the divisor when
            // an order's ExchangeRate is computed.
            var currencyMap = new Dictionary<decimal, int>();

            // The reported steps are 1, 2, 3, 4 and 7 out of 8, so a progress bar jumps between
            // phases rather than moving evenly.
            progress?.Report(new MigrationProgress { Operation = "Sales", CurrentStep = 1, TotalSteps = 8, CurrentMessage = "Loading dictionaries..." });

            // companyMap is keyed by code and is used both for creating reference data and as the
            // second counterparty fallback in Phase 3.
            await LoadCompanyMappingAsync(companyMap, context, settings.FirmaAdi);
            await LoadBranchMappingAsync(branchMap, context);
            warehouseMap = LoadWarehouseMapping();
            currencyMap = await LoadCurrencyMappingAsync(context);

            // ============================================================
            // PHASE 1: Reference Data (from KOSBILSIPARIS2)
            // ============================================================
            progress?.Report(new MigrationProgress { Operation = "Sales", CurrentStep = 2, TotalSteps = 8, CurrentMessage = "Phase 1: Reference data..." });

            var custNoToCode = new Dictionary<string, string>();
            // Stays null until CreateDefaultSalesRepAsync runs; in Phase 3 it is the third choice
            // for SalesRepId, ahead of the literal 1.
            int? defaultRepId = null;
            var repCodeToEmployeeId = new Dictionary<string, int>();
            // This first connection is scoped to Phase 1 and disposed at the end of the block;
            // conn2 is opened afterwards for everything that follows.
            await using (var connection = new SqlConnection(firmaConnStr))
            {
                await connection.OpenAsync(ct);

                // Load customer definitions for BP matching
                custNoToCode = await LoadCustomerCodeMappingAsync(connection);
                result.Info.Add($"Customer code map loaded: {custNoToCode.Count} entries");

                if (options.MigrateReferenceData)
                {
                    // Create Sales Rep employee (valretorData)
                    defaultRepId = await CreateDefaultSalesRepAsync(context, companyMap, ct);
                    // defaultRepId is an int?, so a null result compares false here and also falls
                    // through to the warning.
                    if (defaultRepId > 0)
                        result.Info.Add($"Sales Rep employee created (Id={defaultRepId})");
                    else
                        result.Warnings.Add("CreateDefaultSalesRep returned 0 - will set EmployeeId=1 at save time");

                    // Map rep codes from KOSODEMEPLANI.MDDepotu -> employee IDs
                    repCodeToEmployeeId = await CreateRepEmployeesAsync(connection, context, companyMap, ct);
                    result.Info.Add($"Rep employees created: {repCodeToEmployeeId.Count}");

                    // Create payment terms from distinct ValorGun
                    var (ptCreated, ptList) = await CreatePaymentTermsFromDataAsync(connection, context, companyMap, ct);
                    // This running total is overwritten at the end by the sum of EntityResults, so
                    // PaymentTerms are counted there through the entity result added next.
                    result.TotalCreated += ptCreated;
                    result.EntityResults.Add(new EntityMigrationResult
                    { EntityType = "PaymentTerms", RecordsCreated = ptCreated });
                    // The mapping is loaded after the terms are created so that the newly created
                    // terms are included in paymentTermMap.
                    await LoadPaymentTermMappingAsync(paymentTermMap, context, settings.FirmaAdi);
                    result.Info.Add($"Payment terms loaded: {paymentTermMap.Count}");
                }
                else
                {
                    // When reference data is not migrated, the default rep is still requested and
                    // the existing payment terms and rep mapping are loaded instead of being
                    // created.
                    defaultRepId = await CreateDefaultSalesRepAsync(context, companyMap, ct);
                    if (defaultRepId <= 0)
                        result.Warnings.Add("CreateDefaultSalesRep returned 0 - will set EmployeeId=1 at save time");
                    await LoadPaymentTermMappingAsync(paymentTermMap, context, settings.FirmaAdi);
                    repCodeToEmployeeId = await LoadRepEmployeeMappingAsync(context, companyMap);
                }
            }

            // Re-connect for detail queries
            await using var conn2 = new SqlConnection(firmaConnStr);
            await conn2.OpenAsync(ct);

            // ALWAYS load account mapping (needed for BP resolution)
            var (accDetailed, accList) = await LoadAccountMappingAsync(conn2, context, companyMap);
            accountMap = accDetailed;
            // Entries from the detailed map win on a key collision: a key from accList is added
            // only when accountMap does not already hold it.
            foreach (var (key, val) in accList)
                if (!accountMap.ContainsKey(key)) accountMap[key] = val;
            result.Info.Add($"Account mapping loaded: {accountMap.Count} entries");

            // ============================================================
            // PHASE 2: SiparisAna -> SalesOrders
            // ============================================================
            progress?.Report(new MigrationProgress { Operation = "Sales", CurrentStep = 3, TotalSteps = 8, CurrentMessage = "Phase 2: Loading order headers & lines..." });

            // These two maps are filled further down and are reported by count.
            var baskiSicilMap = new Dictionary<string, CYRIVIA.Application.DTOs.Migration.ValretorSatisSicil2Dto>();
            var efatSicilMap = new Dictionary<string, CYRIVIA.Application.DTOs.Migration.ValretorEfatSicilDto>();

            var orders = new List<CYRIVIA.Application.DTOs.Migration.ValretorSipHeaderDto>();
            var orderLinesByGuid = new Dictionary<string, List<CYRIVIA.Application.DTOs.Migration.ValretorSipLineDto>>();
            // Maps a SipTip code to its rep code and payment-term code. It stays empty when orders
            // are not migrated, so every Phase 3 header then takes the unknown-SipTip fallback
            // path.
            var sipTipMap = new Dictionary<string, (string? RepCode, string? PmTermCode)>();

            if (options.MigrateSalesOrders)
            {
                orders = await LoadOrderHeadersAsync(conn2);
                result.Info.Add($"Valretor SC headers found: {orders.Count}");

                sipTipMap = await LoadSipTipParametreleriAsync(conn2);
                result.Info.Add($"SipTip_Parametreleri loaded: {sipTipMap.Count} entries");
                // Distinct non-null rep codes from the parameters; Cast<string> only drops
                // nullability after the Where.
                var repCodesFromParam = sipTipMap.Values.Select(v => v.RepCode).Where(r => r != null).Distinct().Cast<string>().ToList();
                // This replaces the rep map built in Phase 1 with one loaded for these codes.
                repCodeToEmployeeId = await LoadRepEmployeeMappingAsync(context, companyMap, repCodesFromParam);

                var orderGuidsList = orders.Select(o => o.OrderGuid).Distinct().ToList();
                // The logged count is the number of order guids that have lines, not the number of
                // lines.
                orderLinesByGuid = await LoadOrderLinesAsync(conn2, orderGuidsList);
                result.Info.Add($"Order lines found: {orderLinesByGuid.Count}");
            }

            // ITEMS: Products and Services
            if (options.MigrateProducts)
            {
                progress?.Report(new MigrationProgress { Operation = "Sales", CurrentStep = 3, TotalSteps = 8, CurrentMessage = "Loading products mapping..." });
                productMap = await LoadProductsMappingAsync(conn2);
                result.Info.Add($"Valretor products mapped: {productMap.Count}");
            }
            if (options.MigrateServices)
            {
                progress?.Report(new MigrationProgress { Operation = "Sales", CurrentStep = 3, TotalSteps = 8, CurrentMessage = "Loading service mapping..." });
                serviceCardMap = await LoadServiceCardsMappingAsync(conn2);
                result.Info.Add($"Valretor services mapped: {serviceCardMap.Count}");
            }

            // KOSSATFATURABASKISI.SicilNo -> BusinessPartner (user info, printer, etc.)
            baskiSicilMap = new Dictionary<string, CYRIVIA.Application.DTOs.Migration.ValretorSatisSicil2Dto>();
            // Each candidate database is tried in turn, KOSMERKEZ first. The break after a full
            // read stops at the first database that works; a failure on one candidate only adds a
            // warning and moves on to the next.
            try
            {
                // SatisSicil2 is in KOSMERKEZ (main firma DB - same DB for all firms)
                // It was in the "SatisSicil2" direct table in main db - try both
                foreach (var tc in new[] { "KOSMERKEZ", settings.FirmaAdi })
                {
                    try
                    {
                        await using var connM = new SqlConnection(BuildConnectionString(settings, tc));
                        await connM.OpenAsync(ct);
                        var bq = "SELECT CariKodu, Adi, VergiDairesi, VergiNo, KOAdres, MahalleSemt, IlceSemt, KOSehir, KOUlke, Telefon, Fax, EMail, WebAdresi FROM SatisSicil2";
                        await using var cb = new SqlCommand(bq, connM);
                        await using var rb = await cb.ExecuteReaderAsync(ct);
                        while (await rb.ReadAsync(ct))
                        {
                            var cc = Read<string>(rb, 0).Trim();
                            // Rows with an empty code are dropped, and a repeated CariKodu keeps
                            // the last row read.
                            if (!string.IsNullOrEmpty(cc))
                                baskiSicilMap[cc] = new CYRIVIA.Application.DTOs.Migration.ValretorSatisSicil2Dto
                                {
                                    CariKodu = cc,
                                    Adi = Read<string>(rb, 1),
                                    VergiDairesi = Read<string>(rb, 2),
                                    VergiNo = Read<string>(rb, 3),
                                    Adres = Read<string>(rb, 4),
                                    MahalleSemt = Read<string>(rb, 5),
                                    IlceSemt = Read<string>(rb, 6),
                                    Sehir = Read<string>(rb, 7),
                                    Telefon = Read<string>(rb, 9),
                                    Fax = Read<string>(rb, 10),
                                    EMail = Read<string>(rb, 11),
                                    WebAdresi = Read<string>(rb, 12)
                                };
                        }
                        break; // Found it
                    }
                    catch (Exception ex) { result.Warnings.Add($"SatisSicil2 try {tc}: {ex.Message}"); }
                }
                result.Info.Add($"SatisSicil2 loaded: {baskiSicilMap.Count} customer entries");
            }
            catch (Exception ex) { result.Errors.Add($"SatisSicil2: {ex.Message}"); }

            // KOSEFATURASICIL.CargoCode -> BusinessPartner (commercial entity info, IBAN, registration no)
            try
            {
                // A separate connection is used so this reader does not conflict with conn2.
                await using var connSicil = new Microsoft.Data.SqlClient.SqlConnection(firmaConnStr);
                await connSicil.OpenAsync(ct);
                var sicilQs = "SELECT CargoCode, IdentityNo, CommercialTitle, TaxAdmin, TaxID, CommercialCategory, RecordType, CityName, SubentName, StreetSaveName, DisplayAddress, IbanNo FROM KOSEFATURASICIL WHERE RecordType = 'CARI'";
                await using var csSicil = new Microsoft.Data.SqlClient.SqlCommand(sicilQs, connSicil);
                await using var rsSicil = await csSicil.ExecuteReaderAsync(ct);
                while (await rsSicil.ReadAsync(ct))
                {
                    // The null value is turned into an empty string before Trim; empty codes are
                    // skipped, and a repeated CargoCode keeps the last row.
                    var cargoCode = (Read<string>(rsSicil, 0) ?? "").Trim();
                    if (!string.IsNullOrEmpty(cargoCode))
                        efatSicilMap[cargoCode] = new CYRIVIA.Application.DTOs.Migration.ValretorEfatSicilDto
                        {
                            CargoCode = cargoCode,
                            IdentityNo = Read<string>(rsSicil, 1),
                            CommercialTitle = Read<string>(rsSicil, 2),
                            TaxAdmin = Read<string>(rsSicil, 3),
                            TaxID = Read<string>(rsSicil, 4),
                            CommercialCategory = Read<string>(rsSicil, 5),
                            RecordType = Read<string>(rsSicil, 6),
                            CityName = Read<string>(rsSicil, 7),
                            SubentName = Read<string>(rsSicil, 8),
                            StreetSaveName = Read<string>(rsSicil, 9),
                            DisplayAddress = Read<string>(rsSicil, 10),
                            IbanNo = Read<string>(rsSicil, 11)
                        };
                }
                // A failed load only adds a warning, and Phase 3 still runs with whatever entries
                // were read.
                result.Info.Add($"EfaturaSicil loaded: {efatSicilMap.Count} customer entries");
            }
            catch (Exception ex) { result.Warnings.Add($"KOSEFATURASICIL load: {ex.Message}"); }

            // ============================================================
            // PHASE 3: SalesOrders + Details + DeliveryNotes + Invoices + Details
            // ============================================================
            progress?.Report(new MigrationProgress { Operation = "Sales", CurrentStep = 4, TotalSteps = 8, CurrentMessage = "Phase 3: Creating orders, delivery notes, invoices..." });

            // Load header+line pairs per header to avoid cross-branch line mixing
            var salesHeaders = await LoadSalesHeadersAsync(conn2);
            // The result is keyed by a guid, and the loop below regroups its lines by ShipHeadRef.
            var rawSalesLinesByGuid = await LoadSalesLinesAsync(conn2, null);

            // Group lines by their shipment header
            var lineByShipHeader = new Dictionary<string, List<CYRIVIA.Application.DTOs.Migration.ValretorSalesLineDto>>();
            // The lines are regrouped so that each header receives exactly the lines whose
            // ShipHeadRef equals its Guid.
            foreach (var lineGuid in rawSalesLinesByGuid.Keys)
            {
                foreach (var line in rawSalesLinesByGuid[lineGuid])
                {
                    if (!lineByShipHeader.ContainsKey(line.ShipHeadRef))
                        lineByShipHeader[line.ShipHeadRef] = new List<CYRIVIA.Application.DTOs.Migration.ValretorSalesLineDto>();
                    lineByShipHeader[line.ShipHeadRef].Add(line);
                }
            }

            // delivCreated and invCreated make up the SalesDocuments entity result reported after
            // the loop.
            int orderCreated = 0, delivCreated = 0, invCreated = 0;
            // These count delivery notes and invoices with a matching OD or ID key that already
            // exist in the store.
            int odSacrificedDn = 0, idSacrificedDn = 0;

            // Track order creation diagnostics per shipment header
            var ordMissedReasons = new Dictionary<string, int>();

            // Each header is built and saved inside its own try, so a failure loses only that
            // header's order.
            foreach (var header in salesHeaders)
            {
                ct.ThrowIfCancellationRequested();

                // A header with no lines at all is skipped without a warning.
                if (!lineByShipHeader.TryGetValue(header.Guid, out var headerLines)) continue;
                // Only lines with a positive quantity are kept. Zero and negative quantities are
                // left out of the totals and the details.
                var headerLinesList = headerLines
                    .Where(l => l.Qty > 0).ToList();

                // FILTER: skip flagged shell records
                if (header.IptalFaturaBagla == 1)
                {
                    // The filters run in this order, so a header that matches several of them is
                    // reported only under the first match.
                    result.Warnings.Add($"Skipping Faturalar row {header.InvoiceNo}: Iptal_Fatura_Bagla=1 (cancelled/shell)");
                    continue;
                }
                if (header.KomisyonFis == 1 || header.KomisyonIade == 1)
                {
                    result.Warnings.Add($"Skipping Faturalar row {header.InvoiceNo}: KomisyonFis/KomisyonIade (consignment)");
                    continue;
                }

                // Filter Faturalar 2 rows with blank shipment number (Born2Create)
                if (string.IsNullOrWhiteSpace(header.DocNoRaw) && MapDocType(header.DocType) == "JobOrder")
                {
                    // Applied only when DocNoRaw is blank and MapDocType returns "JobOrder"; other
                    // document types with a blank number continue.
                    result.Warnings.Add($"Skipping Faturalar row {header.InvoiceNo}: Sevk No is empty (Born2Create shell)");
                    continue;
                }

                // Filter shipments with 0 total value (shell records)
                if (header.KdvMatrah == 0 && header.KdvliMatrah == 0 && header.DovizMatrah == 0)
                {
                    // This first shell test uses only the header's own three amounts; the second
                    // test below uses the totals computed from the lines.
                    result.Warnings.Add($"Skipping shipment #{header.QueryId}: all totals are 0 (shell record)");
                    continue;
                }

                var cariKod = (header.CariKodu ?? "").Trim();
                // The account is looked up by the trimmed CariKodu, and a header without a mapped
                // account creates no order.
                if (!accountMap.TryGetValue(cariKod, out var accountId))
                {
                    result.Warnings.Add($"Skipping shipment #{header.QueryId} ({header.DocNoRaw}): unmapped CariKodu='{cariKod}'");
                    continue;
                }

                // A missing InvoiceDate becomes today's date, then the year is clamped. For
                // example, 1985-06-15 becomes 1990-01-01 and 2045-03-01 becomes 2030-12-31.
                var orderDate = (header.InvoiceDate ?? DateTime.Now).Date;
                if (orderDate.Year < 1990) orderDate = new DateTime(1990, 1, 1);
                else if (orderDate.Year > 2030) orderDate = new DateTime(2030, 12, 31);
                // Subtotal and VAT come only from the positive-quantity lines, together with the
                // header discount.
                var (subtotal, vatTotal) = CalculateTotalsFromLinesAndDiscount(headerLinesList, header.TotalDiscount);

                // Skip records with 0 totals (shells, test entries, consignment)
                if (subtotal == 0 && vatTotal == 0 && header.DovizMatrah == 0 && header.TotalDiscount == 0)
                {
                    // A header is skipped here only when the line subtotal, the VAT, the foreign
                    // amount and the discount are all zero.
                    result.Warnings.Add($"Skipping shipment #{header.QueryId}: all totals are 0 (shell/consignment record)");
                    continue;
                }

                // declaredSub comes from the shared Turkish totals helper and feeds only
                // GrandTotal, while Subtotal keeps the value computed above.
                var (declaredSub, _) = AmountCalculationHelper.ComputeTurkishTotals(
                    headerLinesList.Select(l => l.NetLocal).ToList(),
                    headerLinesList.Select(l => l.VatRate).ToPerLineVatRates(),
                    header.TotalDiscount);

                // Status comes from DocType: the listed sale, purchase and return types become
                // Invoiced and everything else becomes Confirmed. Phase 6 excludes Invoiced
                // orders, so only the Confirmed ones are recomputed later.
                try
                {
                    // Priority: 1) DocType from Header (Mal Satış/Hizmet Alış/Mal Alış) 2) normal
                    var orderStatus = header.DocType switch {
                        "Mal Satış" => SalesOrderStatus.Invoiced,                    // ✅ Invoiced
                        "Hizmet Alış" or "Mal Alış" or "Mal İade" => SalesOrderStatus.Invoiced, // ✅
                        _ => SalesOrderStatus.Confirmed                                // → will recompute
                    };
                    var orderDoc = header.TransactionNo;
                    // A blank TransactionNo gets "SO-" plus the absolute hash of a new Guid,
                    // left-padded to 8 digits; a hash of 12345 gives "SO-00012345". Longer hashes
                    // are not cut, and the number differs on every run.
                    if (string.IsNullOrWhiteSpace(orderDoc)) { var h = Math.Abs(Guid.NewGuid().GetHashCode()); orderDoc = h == int.MinValue ? $"SO-00000000" : $"SO-{h.ToString().PadLeft(8, '0')}"; }

                    var sipTip = header.SipTip;
                    // An unknown SipTip adds a warning and falls back to a tuple of nulls, which
                    // sends both lookups below to their defaults.
                    if (!sipTipMap.TryGetValue(sipTip, out var sipTipLookup))
                    {
                        result.Warnings.Add($"Using Personel3+1+1 fallback for unknown SipTip '{sipTip}'");
                        sipTipLookup = (null, null);
                    }

                    // Rep order of choice: the SipTip rep code if mapped, then header.SalesRepID
                    // as a string if mapped, then defaultRepId, then 1. A rep code that exists but
                    // is unmapped falls through to the header value.
                    var salesRepId = sipTipLookup.RepCode != null && repCodeToEmployeeId.TryGetValue(sipTipLookup.RepCode, out var rid) ? rid : (header.SalesRepID.HasValue && repCodeToEmployeeId.TryGetValue(header.SalesRepID.Value.ToString(), out var rid2) ? rid2 : (defaultRepId ?? 1));
                    // Payment term order of choice: the SipTip term code if mapped, then the term
                    // keyed "30 GÜN", then 1.
                    var pmTermId = sipTipLookup.PmTermCode != null && paymentTermMap.TryGetValue(sipTipLookup.PmTermCode, out var ptId) ? ptId : (paymentTermMap.TryGetValue("30 GÜN", out var pt30Id) ? pt30Id : 1);

                    // SipTip "S" suppresses these two warnings, so an unknown SipTip other than
                    // "S" produces three warnings in total for one header.
                    if (sipTipLookup.PmTermCode == null && sipTip != "S")
                        result.Warnings.Add($"SipTip '{sipTip}' not in SipTip_Parametreleri, using defaults");
                    if (sipTipLookup.RepCode == null && sipTip != "S")
                        result.Warnings.Add($"Shipment {orderDoc}: rep code not found for employee, using defaultRep");

                    // The counterparty is looked up by CariKodu in branchMap first, then in
                    // companyMap, and otherwise set to 1.
                    var counterparty = branchMap.TryGetValue(cariKod, out var bid) ? bid :
                        companyMap.TryGetValue(cariKod, out var cid) ? cid : 1;

                    // ExchangeRate is DovizTutar divided by the mapped currency value; for
                    // example, 3400 with a mapped value of 100 gives 34, and an unmapped currency
                    // gives 1. SourceID "firma:QueryId" is also the prefix of the OD and ID keys
                    // checked below.
                    var order = new SalesOrder
                    {
                        OrderType = "Sales", DocType = header.DocType ?? "Mal Satış", IsIskonto = header.TotalDiscount > 0,
                        VatZeroRated = header.KdvOran < 0.001m,
                        DocumentNo = orderDoc, DocumentDate = orderDate, OrderDate = orderDate,
                        Status = orderStatus, CompanyId = 0, CounterpartyId = counterparty,
                        SalesRepId = salesRepId, PaymentTermId = pmTermId,
                        AccountId = accountId, CustomerOrderNo = header.CustomerOrderNo,
                        ExchangeRate = currencyMap.TryGetValue(header.DovizCinsi, out var fxOrd) ? header.DovizTutar / fxOrd : 1, UsdRate = header.UsdKur, CostDate = orderDate,
                        SourceSystem = "VALRETOR", SourceID = $"{settings.FirmaAdi}:{header.QueryId}",
                        CreatedDate = orderDate, CreatedBy = 1,
                        Subtotal = subtotal, DiscountTotal = header.TotalDiscount, VatTotal = vatTotal,
                        GrandTotal = declaredSub + vatTotal,
                        Details = new List<SalesOrderDetail>()
                    };

                    // Details are added in Sira order, and Sira becomes the detail's LineNo.
                    foreach (var lineDto in headerLinesList.OrderBy(l => l.Sira))
                    {
                        var srcId = BuildSourceId(settings.FirmaAdi, lineDto.Guid);
                        bool isItem, useService;
                        int itemId;

                        // IsItem decides whether productMap or serviceCardMap is used and sets
                        // UseServiceAccount to the opposite value; an unmapped item id becomes 1.
                        if (lineDto.IsItem)
                        {
                            isItem = true; useService = false;
                            itemId = productMap.TryGetValue(lineDto.ItemId, out var pid) ? pid : 1;
                        }
                        else
                        {
                            isItem = false; useService = true;
                            itemId = serviceCardMap.TryGetValue(lineDto.ItemId, out var sid) ? sid : 1;
                        }

                        // UsdAmount is TotalLocal times UsdRate, or times 1 when there is no rate;
                        // for example, 200 at a rate of 0.5 gives 100. The item name falls back to
                        // ItemCode when Comment is empty.
                        order.Details.Add(new SalesOrderDetail
                        {
                            LineNo = lineDto.Sira,
                            ItemId = itemId,
                            Quantity = lineDto.Qty, UnitPrice = lineDto.UnitPriceLocal,
                            DiscountRate = lineDto.DiscountPercent, DiscountAmount = lineDto.DiscountAmountLocal,
                            VatRate = lineDto.VatRate, VatAmount = lineDto.VatAmountLocal,
                            AmountBeforeVat = lineDto.NetLocal, LineTotal = lineDto.TotalLocal,
                            UsdAmount = lineDto.TotalLocal * (order.UsdRate ?? 1), FxDiff = 0,
                            LineNetWeightKg = lineDto.NetKg, LineGrossWeightKg = lineDto.GrossKg, LineVolumeM3 = lineDto.Volume,
                            IsItem = isItem, UseServiceAccount = useService,
                            ItemNameFallback = string.IsNullOrEmpty(lineDto.Comment) ? lineDto.ItemCode : lineDto.Comment,
                            SourceID = srcId, CreatedDate = orderDate, CreatedBy = 1,
                            IsComplimentary = lineDto.OzelKalem == 3,
                            ItemCodeFallback = lineDto.ItemCode,
                            OfferRefNo = string.IsNullOrEmpty(lineDto.OfferRef) ? null : lineDto.OfferRef
                        });
                    }

                    context.SalesOrders.Add(order);
                    orderCreated++;
                    if (options.MigrateSalesDocuments)
                    {
                        // Delivery notes and invoices are keyed by the order's SourceID plus ":OD"
                        // or ":ID". A record left by an earlier run is only counted here and
                        // kept: this run creates no delivery note or invoice to take its place.
                        var odKey = $"{settings.FirmaAdi}:{header.QueryId}:OD";
                        // One lookup per header for each key kind; the result only feeds the
                        // counter.
                        var existingOd = await context.DeliveryNotes.FirstOrDefaultAsync(d => d.SourceID == odKey, ct);
                        if (existingOd != null) {
                            odSacrificedDn++;
                        }

                        var invKey = $"{settings.FirmaAdi}:{header.QueryId}:ID";
                        var existingInv = await context.Invoices.FirstOrDefaultAsync(i => i.SourceID == invKey, ct);
                        if (existingInv != null) {
                            idSacrificedDn++;
                        }
                    }
                    // The order and its details are committed together by this save; any exception
                    // goes to the catch below.
                    await context.SaveChangesAsync(ct);
                }
                catch (Exception ex)
                {
                    // The error is recorded under the header's QueryId, and the loop continues
                    // with the next header.
                    result.Errors.Add($"Shipment #{header.QueryId}: {ex.Message}");
                    // Clearing the tracker detaches the failed order so that the next header's
                    // SaveChanges does not try to insert it again.
                    context.ChangeTracker.Clear();
                }
            }

            result.EntityResults.Add(new EntityMigrationResult { EntityType = "SalesOrders", RecordsCreated = orderCreated });
        // This heading is always written, and the entries below it are listed by count, highest
        // first.
        result.Info.Add("--- Order creation misses ---");
        foreach (var kvp in ordMissedReasons.OrderByDescending(k => k.Value))
            result.Info.Add($"  {kvp.Key}: {kvp.Value}");
            result.EntityResults.Add(new EntityMigrationResult { EntityType = "SalesDocuments", RecordsCreated = delivCreated + invCreated });

            // ============================================================
            // PHASE 4-7: LINKING (delegated)
            // ============================================================
            progress?.Report(new MigrationProgress { Operation = "Sales", CurrentStep = 7, TotalSteps = 8, CurrentMessage = "Phase 4-7: Linking documents..." });

            // Link DeliveryNote -> Invoice via detail matching
            // Pre-load all DNs and ALL unlinked invoice details into memory (avoids hundreds of DB queries)
            var allDNs = await context.DeliveryNotes.ToListAsync(ct);

            // Pre-cache unlinked invoice details — eliminates per-DN DB queries in TryLinkDN
            var unlinkedInvDetails = await context.SalesInvoiceDetails
                .Where(d => d.DeliveryNoteId == null)
                .Select(d => new { d.Id, d.InvoiceId, d.ItemId, d.Quantity })
                .ToListAsync(ct);

            // A delivery note counts as linked when TryLinkDNFromCache reports success; that call
            // works against the shared in-memory list of unlinked invoice details.
            int dnLinkUpdated = 0;
            foreach (var dn in allDNs)
            {
                var (linked, success) = TryLinkDNFromCache(dn, unlinkedInvDetails, context);
                if (success) dnLinkUpdated++;

                // ExecuteUpdate writes the three link columns straight to the database for every
                // delivery note, linked or not, and bypasses the change tracker.
                await context.DeliveryNotes.Where(e => e.Id == dn.Id).ExecuteUpdateAsync(s => s
                    .SetProperty(e => e.InvoiceId, dn.InvoiceId)
                    .SetProperty(e => e.IsInvoiceLocked, dn.IsInvoiceLocked)
                    .SetProperty(e => e.SalesOrderId, dn.SalesOrderId), ct);
            }
            result.Info.Add($"Phase 4: DN->Invoice linked: {dnLinkUpdated}");

            // Link Invoice -> Order (prioritize order guid/shipment linking)
            var allInvoices2 = await context.Invoices.ToListAsync(ct);
            // An invoice that already points to an order keeps that link when the order is
            // Invoiced, PartiallyInvoiced or Confirmed; any other invoice is looked up again.
            int invOrderLinked = 0;
            foreach (var inv in allInvoices2)
            {
                if (inv.SalesOrderId.HasValue)
                {
                    var existingSo = await context.SalesOrders.AsNoTracking()
                        .Where(s => s.Id == inv.SalesOrderId.Value).Select(s => s.Status).FirstOrDefaultAsync(ct);
                    if (existingSo == SalesOrderStatus.Invoiced || existingSo == SalesOrderStatus.PartiallyInvoiced
                        || existingSo == SalesOrderStatus.Confirmed)
                        continue;
                }
                var orderId = await TryFindOrderFromInvoiceAsync(inv, context, settings.FirmaAdi, ct);
                if (orderId.HasValue)
                {
                    inv.SalesOrderId = orderId.Value;
                    // Each newly found link is saved on its own, so earlier links stay in place if
                    // a later save fails.
                    await context.SaveChangesAsync(ct);
                    invOrderLinked++;
                }
            }
            result.Info.Add($"Phase 5: Invoice->Order linked: {invOrderLinked}");

            // Recompute order statuses
            var ordersToUpd = await context.SalesOrders
                .Include(o => o.Details)
                .Where(o => o.Status != SalesOrderStatus.Cancelled && o.Status != SalesOrderStatus.Closed && o.Status != SalesOrderStatus.Invoiced)
                .ToListAsync(ct);
            // Phase 6 recomputes only orders that are not Cancelled, Closed or Invoiced.
            int statusUpd = 0;
            foreach (var so in ordersToUpd)
            {
                // Example: lines of 10 and 5 converted as 10 and 0 give PartiallyInvoiced, while 4
                // and 0 give Confirmed and 0 and 0 give Created. An order with no details counts
                // as all zero and becomes Created.
                bool anyFull = so.Details.Any(d => d.ConvertedQuantity >= d.Quantity);
                bool allZero = so.Details.All(d => d.ConvertedQuantity == 0);
                var newStatus = allZero ? SalesOrderStatus.Created : anyFull ? SalesOrderStatus.PartiallyInvoiced : SalesOrderStatus.Confirmed;
                if (newStatus != so.Status)
                {
                    so.Status = newStatus; statusUpd++;
                    // Changes are saved in batches of 100 to limit how many tracked changes build
                    // up; the save after the loop writes the remainder.
                    if (statusUpd % 100 == 0) await context.SaveChangesAsync(ct);
                }
            }
            if (statusUpd > 0) await context.SaveChangesAsync(ct);
            result.Info.Add($"Phase 6: Order statuses updated: {statusUpd}");

            // Link DeliveryNoteDetail -> Invoice where not already linked
            int dndLinked = 0, dndSkip = 0;
            // Every delivery note detail is loaded with its note and item. The link attempt runs
            // on the parent note, so a note with several details is tried once per detail.
            var dndql = await context.DeliveryNoteDetails.Include(d => d.DeliveryNote).Include(d => d.Item).ToListAsync(ct);
            // An exception on one detail is recorded as a Phase 7 error and the loop goes on; a
            // failed attempt counts as skipped.
            foreach (var dnd in dndql) { try { var (nin, suc) = TryLinkDNFromCache(dnd.DeliveryNote!, unlinkedInvDetails, context); if (suc) dndLinked++; else dndSkip++; } catch (Exception e) { result.Errors.Add($"Phase 7: DND {dnd.Id}: {e.Message}"); } }
            if (options.MigrateSalesDocuments)
            {
                // The patterns are "VALRETOR:<database>:OD%" and "VALRETOR:<database>:ID%", built from the
                // open SQL Server connection's database name.
                foreach (var syd in new[] { "VALRETOR:" + conn2.Database + ":OD", "VALRETOR:" + conn2.Database + ":ID" })
                {
                    // The interpolated ExecuteSqlAsync sends likePattern as a parameter. Order
                    // details are deleted before their orders, and invoice and delivery note links
                    // are cleared before the orders are deleted.
                    var likePattern = syd + "%";
                    await context.Database.ExecuteSqlAsync($@"
                        DELETE FROM ""SalesOrderDetails"" WHERE ""SalesOrderId"" IN (SELECT ""Id"" FROM ""SalesOrders"" WHERE ""SourceID"" LIKE {likePattern});
                        UPDATE ""Invoices"" SET ""SalesOrderId"" = NULL, ""DeliveryNoteId"" = NULL WHERE ""SourceID"" LIKE {likePattern};
                        UPDATE ""DeliveryNotes"" SET ""InvoiceId"" = NULL, ""SalesOrderId"" = NULL WHERE ""SourceID"" LIKE {likePattern};
                        DELETE FROM ""SalesOrders"" WHERE ""SourceID"" LIKE {likePattern};
                    ", ct);
                }
                // The cleanup runs after the linking passes, so links set above on records that
                // match these patterns are cleared again.
                result.Info.Add($"Order + OD/ID cleanup (VALRETOR: + firma)");
            }
            // dndSkip counts every unsuccessful attempt, which this message reports as already
            // linked.
            result.Info.Add($"Phase 7: DND->Invoice double check: {dndLinked} linked, {dndSkip} already linked");

            // Only errors make the run fail; warnings do not.
            result.Success = result.Errors.Count == 0;
            // Both totals are recomputed from EntityResults and replace any running value set
            // earlier.
            result.TotalCreated = result.EntityResults.Sum(e => e.RecordsCreated);
            result.TotalSkipped = result.EntityResults.Sum(e => e.RecordsSkipped);
            result.Duration = sw.Elapsed;
            return result;
        }
        catch (Exception ex)
        {
            // Info, warnings, errors and entity results collected before the exception are kept in
            // the returned result.
            result.Success = false;
            result.Errors.Add($"Fatal: {ex.Message}");
            result.Duration = sw.Elapsed;
            return result;
        }
    }
}
