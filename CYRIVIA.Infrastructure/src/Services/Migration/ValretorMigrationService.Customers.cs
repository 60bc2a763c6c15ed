/*
 * Moves legacy customer and supplier rows into BusinessPartner records, then repairs the data that
 * depends on them. The method first pages every legacy row into memory. It merges active duplicate
 * partners already in the database by rewriting their foreign keys with raw SQL. It then generates
 * dotted partner codes per prefix and city, and updates a matching partner or inserts a new one
 * for each row. After saving, it fills the shared _valretorCodeToPartnerId map from every partner
 * code in the database and calls SaveBridgeToFile. The later stages look partners up through that
 * map, so they must run after it is built, and each opens its own DbContext from _contextFactory.
 */
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Runs the whole partner migration in fixed stages: read all legacy rows, merge duplicate
    /// active partners, assign new codes, insert or update partners, rebuild the code-to-Id bridge,
    /// then run independent post-fix stages. Each post-fix stage catches its own exception and only
    /// adds a warning, so a failure there never flips IsSuccess; only a failed final partner save
    /// or an exception outside those stages sets IsSuccess to false.
    /// </summary>
    public async Task<MigrationResult> MigrateCustomersAsync(ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // Module doubles as the label in progress reports. StartTime and EndTime use local time,
        // while the rows created further down stamp CreatedDate with UtcNow.
        var result = new MigrationResult { Module = "Müşteriler ve Satıcılar", StartTime = DateTime.Now };

        try
        {
            // 1. VERİTABANINDAN VERİLERİ AL
            var allValretorCustomers = new List<ValretorCustomerDto>();
            // Paging stops only when a page comes back empty, so the last page always costs one
            // extra call. Example: 12,000 legacy rows are read as 5000, 5000 and 2000, then an
            // empty page at offset 12000 ends the loop.
            int offset = 0;
            const int PageSize = 5000;

            while (true)
            {
                // The offset advances by the number of rows actually returned, not by PageSize, so
                // a page shorter than 5000 does not skip any rows.
                var batch = await GetValretorCustomersAsync(settings, offset, PageSize, ct);
                if (batch.Count == 0) break;

                allValretorCustomers.AddRange(batch);
                offset += batch.Count;
            }

            // TEST FİLTRESİ — belirli cari(lar)ı hedefle
            // Virgülle birden fazla terim girilebilir
            if (options.HasTestFilter)
            {
                // Both the terms and CS_ADI are upper-cased, so matching is a case-insensitive
                // substring test, and a row is kept if any term occurs in its name. Example: the
                // terms "abc" and "xyz" keep "ABC LTD" and "XYZ TİC". The filter runs before
                // TotalRecords is set, so the counts and progress reflect only matched rows.
                var terms = options.GetTestFilterTerms().Select(t => t.ToUpperInvariant()).ToList();
                allValretorCustomers = allValretorCustomers
                    .Where(c => terms.Any(t => c.CS_ADI.ToUpperInvariant().Contains(t)))
                    .ToList();
                result.Warnings.Add($"[TestFiltre] {allValretorCustomers.Count} cari eşleşti: {options.TestCustomerFilter}");
            }

            // TotalRecords includes cancelled rows. The main loop counts those as skipped, so
            // Success + Failed + Skipped can reach this total.
            result.TotalRecords = allValretorCustomers.Count;

            // This context is shared by the duplicate merge, the insert/update loop and the bridge
            // query. It lives until the outer try ends. The later stages deliberately open their
            // own contexts.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // ====================================================================
            // ŞEHİR KODU LOOKUP TABLOSU: MDM.Cities tablosundan şehir adı → kod eşleştirmesi
            // ====================================================================
            var cities = await context.Set<City>().AsNoTracking().ToListAsync(ct);

            // Şehir adı → şehir Id tablosu
            var valretorCitiesDict = cities.ToDictionary(c => c.CityName.ToUpper(), c => c.Id);

            // Şehir adından şehir koduna dönüşüm için (cari kodu üretiminde)
            var cityCodeLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // The ToDictionary above throws if two cities share an upper-cased name, and the outer
            // catch would end the run. This loop instead keeps the first code per trimmed name
            // through TryAdd and ignores cities with a blank CityCode. ResolveCityCodeAdvanced
            // receives this lookup later, while the dictionary above feeds the create and update
            // helpers.
            foreach (var city in cities)
            {
                if (!string.IsNullOrWhiteSpace(city.CityCode))
                {
                    cityCodeLookup.TryAdd(city.CityName.Trim().ToUpper(), city.CityCode.Trim());
                }
            }

            // *** OPTİMİZASYON: Tüm cari kodlarını HashSet'e al (memory-first kontrol) ***
            var usedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The partners are loaded with tracking so that the TaxNumber, TaxOffice, Phone and
            // IsActive changes made during the merge are written by the SaveChangesAsync after the
            // group loop. Only active partners with a non-null CompanyName take part, so already
            // deactivated duplicates are never merged again.
            var existingPartners = await context.Set<CYRIVIA.Domain.Entities.MDM.BusinessPartner>()
                .Where(p => p.IsActive && p.CompanyName != null)
                .ToListAsync(ct);

            // Aynı ad ve türdeki duplikatları tespit et ve birleştir
            var duplicateGroups = existingPartners
                .GroupBy(p => new { Name = p.CompanyName!.Trim().ToUpperInvariant(), p.PartnerType })
                .Where(g => g.Count() > 1)
                .ToList();

            // A duplicate shares the same trimmed, invariant upper-cased CompanyName and the same
            // PartnerType. A customer and a supplier with one name therefore stay separate. When
            // no group has more than one member, the whole merge block, including its
            // SaveChangesAsync, is skipped.
            if (duplicateGroups.Count > 0)
            {
                int mergedCount = 0;
                // Each group is resolved on its own. The first entry of the ordered list absorbs
                // every other entry of that group.
                foreach (var group in duplicateGroups)
                {
                    // En dolu kaydı birincil olarak seç (TaxNumber'ı doluysa öncelik ver)
                    var ordered = group.OrderByDescending(p => !string.IsNullOrWhiteSpace(p.TaxNumber) ? 1 : 0)
                                       .ThenByDescending(p => !string.IsNullOrWhiteSpace(p.CompanyName) ? 1 : 0)
                                       .ToList();
                    // OrderByDescending is stable, so a partner with a TaxNumber wins, and ties
                    // keep the order in which the database returned them. Every loaded row has a
                    // non-null name, so the second key only pushes whitespace-only names down.
                    // Example: in three rows where only the second has a tax number, the second
                    // becomes primary and the other two are duplicates.
                    var primary = ordered.First();

                    foreach (var duplicate in ordered.Skip(1))
                    {
                        // Each reference update moves rows from the duplicate's Id to the
                        // primary's Id, one table at a time. The updates are raw SQL and run in
                        // one transaction, so a failure partway rolls back the earlier tables.
                        var dupId = duplicate.Id;
                        var primId = primary.Id;

                        // Bilgileri birincil kayda aktar (eksik alanları doldur)
                        if (string.IsNullOrWhiteSpace(primary.TaxNumber) && !string.IsNullOrWhiteSpace(duplicate.TaxNumber))
                        {
                            // TaxOffice is copied together with TaxNumber so the pair comes from
                            // one record, even when the duplicate's TaxOffice is blank. These
                            // copies happen before the SQL transaction, so they are saved even if
                            // moving the references fails.
                            primary.TaxNumber = duplicate.TaxNumber;
                            primary.TaxOffice = duplicate.TaxOffice;
                        }
                        // Phone is filled only when the primary has none. Other fields of the
                        // duplicate are not carried over.
                        if (string.IsNullOrWhiteSpace(primary.Phone) && !string.IsNullOrWhiteSpace(duplicate.Phone))
                            primary.Phone = duplicate.Phone;

                        // FK referanslarını yeniden yaz (ExecuteSqlRawAsync ile Global Filter bypass)
                        // Transaction tablolarındaki CustomerId / SupplierId
                        try
                        {
                            // The transaction is opened on this context's connection, so every
                            // ExecuteSqlRawAsync below joins it. The {0} and {1} placeholders are
                            // sent as SQL parameters carrying the two Ids, not spliced into the
                            // text. Raw SQL goes past the change tracker, so no tracked entity
                            // sees these updates.
                            await using var mergeTx = await context.Database.BeginTransactionAsync(ct);
                            // Both the CustomerId and the SupplierId columns are rewritten,
                            // because one partner Id can appear in either role in these tables.
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Finance.CurrentAccountTransactions SET CustomerId = {0} WHERE CustomerId = {1}",
                                primId, dupId);
                            // An Id absent from a table simply updates zero rows. A table with no
                            // match does not raise an error or stop the merge.
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Finance.CurrentAccountTransactions SET SupplierId = {0} WHERE SupplierId = {1}",
                                primId, dupId);

                            // Checks tablosundaki CustomerId / SupplierId
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Finance.Checks SET CustomerId = {0} WHERE CustomerId = {1}",
                                primId, dupId);
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Finance.Checks SET SupplierId = {0} WHERE SupplierId = {1}",
                                primId, dupId);

                            // PaymentReceipts tablosundaki CustomerId / SupplierId
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE dbo.PaymentReceipts SET CustomerId = {0} WHERE CustomerId = {1}",
                                primId, dupId);
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE dbo.PaymentReceipts SET SupplierId = {0} WHERE SupplierId = {1}",
                                primId, dupId);

                            // Sales tablolarındaki CustomerId / SupplierId
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Sales.SalesOrders SET CustomerId = {0} WHERE CustomerId = {1}",
                                primId, dupId);
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Sales.SalesInvoices SET CustomerId = {0} WHERE CustomerId = {1}",
                                primId, dupId);
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Sales.DeliveryNotes SET CustomerId = {0} WHERE CustomerId = {1}",
                                primId, dupId);
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Sales.SalesReturns SET CustomerId = {0} WHERE CustomerId = {1}",
                                primId, dupId);

                            // Purchasing tablolarındaki SupplierId
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Purchasing.PurchaseOrders SET SupplierId = {0} WHERE SupplierId = {1}",
                                primId, dupId);
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Purchasing.PurchaseInvoices SET SupplierId = {0} WHERE SupplierId = {1}",
                                primId, dupId);
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Purchasing.GoodsReceipts SET SupplierId = {0} WHERE SupplierId = {1}",
                                primId, dupId);

                            // Address'lerdeki EntityId (EntityType='BusinessPartner')
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE MDM.Addresses SET EntityId = {0} WHERE EntityId = {1} AND EntityType = 'BusinessPartner'",
                                primId, dupId);

                            // CustomerBankAccount tablosundaki CustomerId
                            await context.Database.ExecuteSqlRawAsync(
                                "UPDATE Customer.CustomerBankAccounts SET CustomerId = {0} WHERE CustomerId = {1}",
                                primId, dupId);
                            // Reaching the commit is what lets the code below deactivate the
                            // duplicate. Any exception from the updates or the commit jumps to the
                            // catch first.
                            await mergeTx.CommitAsync(ct);
                        }
                        catch (Exception ex)
                        {
                            // Warnings are capped at 100 so a large merge cannot flood the result.
                            // The duplicate stays active when its references could not be moved.
                            if (result.Warnings.Count < 100) result.Warnings.Add($"Duplikat merge hatası ({duplicate.PartnerCode}→{primary.PartnerCode}): {ex.Message}");
                            continue;
                        }

                        // Duplikatı pasife al
                        duplicate.IsActive = false;
                        // mergedCount counts only duplicates whose references were committed.
                        // Failed merges are reported separately in the catch.
                        mergedCount++;
                        // This warning shares the cap of 100 with the failure warnings, so in a
                        // large merge later per-duplicate messages are dropped while the total
                        // line below is still added.
                        if (result.Warnings.Count < 100) result.Warnings.Add($"Duplikat birleştirildi: {duplicate.CompanyName} ({duplicate.PartnerCode}) → birincil: {primary.PartnerCode}");
                    }
                }
                // One save for all groups writes the field copies and the IsActive = false flags.
                // It runs even if every merge failed, because the tax and phone copies were made
                // before each transaction. An exception here reaches the outer catch and ends the
                // run.
                await context.SaveChangesAsync(ct);
                if (mergedCount > 0)
                {
                    // This summary is not capped. It is added even when the per-duplicate warnings
                    // hit the limit of 100.
                    result.Warnings.Add($"Toplam {mergedCount} duplikat kayıt birleştirildi ve pasife alındı.");
                }
            }

            // Diski Temizle (Eğer varsa, eski üst üste yazılmasın)
            _valretorCodeToPartnerId.Clear();
            // The in-memory map and its file are emptied before any new entry is added, so entries
            // from an earlier run cannot mix with this one. A failed delete is ignored, and the
            // run continues.
            try { if (File.Exists(BridgeFilePath)) File.Delete(BridgeFilePath); } catch { /* Silinemezse boş geçilsin */ }

            // All partners are read, active or not, including the duplicates just deactivated.
            // Their codes can then never be handed out again by the generator below.
            var existingCodes = await context.Set<CYRIVIA.Domain.Entities.MDM.BusinessPartner>()
                .AsNoTracking().Select(p => p.PartnerCode).ToListAsync(ct);
            foreach (var code in existingCodes)
                usedCodes.Add(code);

            // This uses the same cancellation rule as the skip in the main loop: a trimmed
            // CS_IPTAL of "1" or "E" in any case marks a cancelled row. Sorting by resolved city
            // code and then by CS_NUM (string order) makes sequence numbers follow legacy number
            // order within each city.
            var activeValretorCustomers = allValretorCustomers
                .Where(c => c.CS_IPTAL.Trim() != "1" && !c.CS_IPTAL.Trim().Equals("E", StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => ResolveCityCodeAdvanced(c.CS_SEHR.Trim(), c.CS_ADR1.Trim(), c.CS_ADR2.Trim(), c.CS_ADR3.Trim(), c.CS_BKOD.Trim(), cityCodeLookup, null))
                .ThenBy(c => c.CS_NUM)
                .ToList();

            // The key has the form prefix.cityCode, and the value is the last sequence number
            // handed out for that key during this run.
            var sequenceTracker = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Eski cari kodu → yeni partner kodu
            var valretorCodeMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // assignedCodes starts with every code in the database plus the normalized form of
            // every active legacy code. A generated code therefore cannot equal an existing
            // partner code or a normalized legacy code.
            var assignedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var code in usedCodes)
                assignedCodes.Add(code);

            foreach (var cust in activeValretorCustomers)
            {
                // The normalized codes are reserved in a separate pass before any code is
                // generated, so the generator cannot hand one of them out.
                var normalized = NormalizeValretorCode(cust.CS_NUM.Trim());
                assignedCodes.Add(normalized); // Normalleştirilmiş kodu da ekle
            }

            // Yeni partner kodu: önek.şehirKodu.sıra (örn: 120.34.0001)
            foreach (var cust in activeValretorCustomers)
            {
                var valretorNum = cust.CS_NUM.Trim();
                // Legacy numbers that start with "320" keep that prefix. Every other number,
                // whatever it starts with, gets "120".
                var prefix = valretorNum.StartsWith("320", StringComparison.OrdinalIgnoreCase) ? "320" : "120";
                var cityCode = ResolveCityCodeAdvanced(cust.CS_SEHR.Trim(), cust.CS_ADR1.Trim(), cust.CS_ADR2.Trim(), cust.CS_ADR3.Trim(), cust.CS_BKOD.Trim(), cityCodeLookup, null);
                var trackerKey = prefix + "." + cityCode;
                // TryGetValue leaves seq at 0 for a new key, so the first code is 0001. Example:
                // two customers in city 34 with prefix 120 get 120.34.0001 and 120.34.0002. If
                // 120.34.0002 is already taken, the while loop moves the second customer to
                // 120.34.0003. D4 pads to four digits and widens after 9999.
                sequenceTracker.TryGetValue(trackerKey, out var seq);
                seq++;
                var newCode = $"{prefix}.{cityCode}.{seq:D4}";
                while (assignedCodes.Contains(newCode))
                {
                    seq++;
                    newCode = $"{prefix}.{cityCode}.{seq:D4}";
                }
                // The tracker stores the sequence number actually used, including any skips over
                // taken codes, so the next customer in that city continues from there.
                sequenceTracker[trackerKey] = seq;
                assignedCodes.Add(newCode);
                // The map is keyed by the trimmed CS_NUM. If two active rows share a CS_NUM, the
                // later assignment overwrites the earlier one, and both rows look up the later
                // code in the main loop.
                valretorCodeMap[valretorNum] = newCode;
            }

            // Bekleyen eşleştirmeler: (eskiKodlar, BusinessPartner) - SaveChangesAsync sonrası Id alınacak
            var pendingValretorMappings = new List<(string[] ValretorCodes, BusinessPartner Entity)>();

            // *** OPTİMİZASYON: Tüm cari koduna göre index'li bir map oluştur (O(1) lookup) ***
            var recentPartnersCache = new Dictionary<string, BusinessPartner>(StringComparer.OrdinalIgnoreCase);

            // ============================================================
            // AŞAMA 1: TÜM CARİLERİ OLUŞTUR PARTNER KODLARINI ATA
            // ============================================================
            foreach (var valretorCust in allValretorCustomers)
            {
                // Each legacy row has its own try block, so with SkipErrors set one failing row is
                // counted and the loop moves on.
                try
                {
                    // ProcessedRecords is computed before this row is counted, so it reports the
                    // rows completed before it.
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = valretorCust.IsCustomer ? "Müşteri işleniyor" : "Satıcı işleniyor",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = result.SuccessCount + result.FailedCount + result.SkippedCount,
                        CurrentItem = valretorCust.CS_ADI.Trim()
                    });

                    // Cancelled rows are counted as skipped here, before any lookup or insert, so
                    // they get no partner, no bridge entry and none of the bank accounts from
                    // stage 2b.
                    if (valretorCust.CS_IPTAL.Trim() == "1" || valretorCust.CS_IPTAL.Trim().Equals("E", StringComparison.OrdinalIgnoreCase))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    var rawCode = valretorCust.CS_NUM.Trim();
                    // The generated code is used when the map has this row. The fallback builds
                    // 120.00 plus the last four characters of the raw code. A raw code shorter
                    // than four characters makes that range throw, and the catch below counts the
                    // row as failed.
                    string partnerCode = valretorCodeMap.TryGetValue(rawCode, out var mappedCode)
                        ? mappedCode
                        : $"120.00.{rawCode[^4..]}";
                    var oldPartnerCode = valretorCust.CS_NUM.Trim();
                    var dotPartnerCode = valretorCust.CS_NUM.Trim().Replace("-", ".");

                    // NormalizeValretorCode receives the untrimmed CS_NUM here. All four forms are
                    // compared with PartnerCode in a single database query, so a partner stored
                    // under any of them is updated instead of inserted again. The query reads the
                    // database only, so partners added in this run but not yet flushed are not
                    // found.
                    var codeBasedFormat = NormalizeValretorCode(valretorCust.CS_NUM);

                    // -- Eski cari kontrolü --
                    BusinessPartner? existing = await context.Set<BusinessPartner>()
                        .FirstOrDefaultAsync(
                            p => p.PartnerCode == partnerCode ||
                                 p.PartnerCode == oldPartnerCode ||
                                 p.PartnerCode == dotPartnerCode ||
                                 p.PartnerCode == codeBasedFormat
                                 ,
                        ct);

                    if (rawCode.Contains("1243") || rawCode.Contains("0522") || rawCode.Contains("0952"))
                    {
                        var debugInfo = $"[DEBUG] rawNum={rawCode} partnerCode={partnerCode} old={oldPartnerCode} dot={dotPartnerCode} norm={codeBasedFormat} existing={(existing != null ? $"Id={existing.Id} Code={existing.PartnerCode} Name={existing.CompanyName}" : "NULL")}";
                        var p = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VeriGocLog", "debug_customer.txt");
                        try { File.AppendAllText(p, debugInfo + Environment.NewLine); } catch { }
                    }

                    if (existing != null)
                    {
                        UpdateCustomerFromValretor(existing, valretorCust, valretorCitiesDict);
                        // The existing partner is tracked, so the changes from
                        // UpdateCustomerFromValretor are written by a later batch flush or by the
                        // final save. All five code forms point at its Id, and TryAdd keeps
                        // whichever partner claimed a code first.
                        _valretorCodeToPartnerId.TryAdd(oldPartnerCode, existing.Id);
                        _valretorCodeToPartnerId.TryAdd(dotPartnerCode, existing.Id);
                        _valretorCodeToPartnerId.TryAdd(codeBasedFormat, existing.Id);
                        _valretorCodeToPartnerId.TryAdd(existing.PartnerCode, existing.Id);
                        _valretorCodeToPartnerId.TryAdd(partnerCode, existing.Id);
                        // Adding the found partner's own code keeps the suffix search below from
                        // handing that code to a later new row.
                        usedCodes.Add(existing.PartnerCode);
                        result.SuccessCount++;
                        continue;
                    }

                    // The suffixes -2 through -99 are tried when the code is taken. If all of them
                    // are taken, the loop ends and the original code is kept unchanged. Example:
                    // with 120.34.0001 taken and 120.34.0001-2 free, the new partner gets
                    // 120.34.0001-2.
                    if (usedCodes.Contains(partnerCode))
                    {
                        for (int suffix = 2; suffix < 100; suffix++)
                        {
                            var altCode = $"{partnerCode}-{suffix}";
                            if (!usedCodes.Contains(altCode))
                            {
                                partnerCode = altCode;
                                break;
                            }
                        }
                    }
                    // The code is reserved in memory right away, because the database query above
                    // cannot see unsaved inserts from this run.
                    usedCodes.Add(partnerCode);

                    // Modeli yarat
                    var entity = CreateCustomerFromValretor(valretorCust, valretorCitiesDict, options, partnerCode);
                    // The entity is only tracked at this point. Its Id is set by the database when
                    // a later SaveChanges writes it, which is why its codes are held in the
                    // pending list instead of going into the bridge now.
                    context.Set<CYRIVIA.Domain.Entities.MDM.BusinessPartner>().Add(entity);

                    result.SuccessCount++;

                    // *** OPTİMİZASYON: Cache'e ekle (sonraki inserts için) ***
                    var cacheKey = $"{entity.CompanyName?.Trim().ToUpperInvariant()}|{(valretorCust.IsSupplier ? "S" : "C")}";
                    recentPartnersCache.TryAdd(cacheKey, entity);

                    // Eşleştirmeyi beklet (SaveChangesAsync sonrası Id atanacak)
                    pendingValretorMappings.Add(([oldPartnerCode, dotPartnerCode, codeBasedFormat, partnerCode], entity));

                    // BATCH İŞLEME: BatchSize entity'de bir SaveChanges yap ve eşleştirmeleri flush et
                    if (pendingValretorMappings.Count >= options.BatchSize)
                    {
                        // This call triggers once the pending list reaches options.BatchSize. The
                        // same call runs once more after the loop for whatever is left. A
                        // BatchSize of zero or less makes it run after every insert.
                        await PersistPendingMappingsAndClearAsync(pendingValretorMappings, context, ct);
                    }
                }
                catch (Exception ex)
                {
                    // The row's legacy number and the exception message are recorded. SuccessCount
                    // may already have been incremented for this row if the failure came after the
                    // insert above.
                    result.FailedCount++;
                    result.Errors.Add($"Cari {valretorCust.CS_NUM}: {ex.Message}");

                    // Context tracking'deki başarısız entry'yi temizle (sonraki SaveChanges'ı bloke etmesin)
                    if (pendingValretorMappings.Count > 0)
                    {
                        // The newest pending entity is detached so that a half-built insert is not
                        // written by the next SaveChanges, and its mapping is dropped so it never
                        // reaches the bridge.
                        var lastMapping = pendingValretorMappings[^1];
                        try
                        {
                            context.Entry(lastMapping.Entity).State = EntityState.Detached;
                        }
                        catch { /* Detached olsa da sorun yok */ }
                        pendingValretorMappings.RemoveAt(pendingValretorMappings.Count - 1);
                    }

                    // With SkipErrors off, the exception is rethrown to the outer catch, which
                    // marks the run failed and skips every later stage, including the bridge
                    // rebuild.
                    if (!options.SkipErrors) throw;
                }
            }

            // Akıllı Merge bittikten sonra Kalan ID'leri Diske/Belleğe oturt
            // Kalan batch'i işle
            await PersistPendingMappingsAndClearAsync(pendingValretorMappings, context, ct);
            // A failed final save is recorded as an error and the run is not reported as successful;
            // partners that were not saved simply have no Id in the bridge below.
            var finalSaveFailed = false;
            // This save covers any tracked changes still waiting, such as updates to existing
            // partners made after the last flush.
            try { await context.SaveChangesAsync(ct); } catch (Exception saveEx) { finalSaveFailed = true; result.Errors.Add($"Kayıt hatası: {saveEx.Message}"); }

            // ============================================================
            // AŞAMA 2: TÜM PARTNER KODLARINI DBBEN YÜKLE -> BRIDGE TABLOSUNU DÜZENLE
            // ============================================================
            var allPartnerIds = await context.Set<CYRIVIA.Domain.Entities.MDM.BusinessPartner>()
                .Where(p => !p.PartnerCode.Contains(":"))  // Bridge formatı değilse
                .AsNoTracking()
                .Select(p => new { p.Id, p.PartnerCode })
                .ToListAsync(ct);

            // Her kaydın HEM Id, HEM DE Temizlenmiş Kodunu (Örn: 120-01-601 ve 120.01.0601 vb) Eşler
            foreach (var bp in allPartnerIds)
            {
                // The query leaves out codes containing ":". Each partner registers its trimmed
                // code, then its normalized form and its dash-to-dot form, each only when it
                // differs from the forms before it. TryAdd keeps entries set in the main loop.
                // Example: 120-01-601 adds itself and 120.01.601, plus whatever
                // NormalizeValretorCode returns if that is different.
                var clean = bp.PartnerCode.Trim();

                _valretorCodeToPartnerId.TryAdd(clean, bp.Id);

                var normCode = NormalizeValretorCode(clean);
                if (normCode != clean) _valretorCodeToPartnerId.TryAdd(normCode, bp.Id);

                var dotCode = clean.Replace("-", ".");
                if (dotCode != clean && dotCode != normCode) _valretorCodeToPartnerId.TryAdd(dotCode, bp.Id);
            }
            // The map is written out only after every partner in the database has been added, and
            // all later stages read their partner Ids from this same map.
            SaveBridgeToFile();

            // ============================================================
            // AŞAMA 2b: BANKA HESAPLARİNI OLUŞTUR
            // ============================================================
            try
            {
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Müşteri banka hesapları oluşturuluyor..."
                });

                // This stage uses its own context and transaction. The two ExecuteDeleteAsync
                // calls run inside the transaction and remove every customer and supplier bank
                // account in the tables, not only migrated ones. A failure before the commit rolls
                // that delete back.
                await using var bankContext = await _contextFactory.CreateDbContextAsync(ct);
                await using var bankTx = await bankContext.Database.BeginTransactionAsync(ct);

                // Mevcut müşteri/satıcı banka hesaplarını temizle
                await bankContext.Set<CYRIVIA.Domain.Entities.Customer.CustomerBankAccount>().ExecuteDeleteAsync(ct);
                await bankContext.Set<CYRIVIA.Domain.Entities.Supplier.SupplierBankAccount>().ExecuteDeleteAsync(ct);

                // The banks are loaded once and reused for LookupBankId and for copying SwiftCode,
                // so there is no query per account.
                var bankEntities = await bankContext.Set<CYRIVIA.Domain.Entities.Finance.Bank>().ToListAsync(ct);

                int bankAccountCreated = 0;
                foreach (var bankCust in allValretorCustomers.Where(c => c.CS_IPTAL.Trim() != "1" && !c.CS_IPTAL.Trim().Equals("E", StringComparison.OrdinalIgnoreCase)))
                {
                    var valretorNum = bankCust.CS_NUM.Trim();
                    // The bridge key here is the trimmed raw CS_NUM. A row whose raw code was
                    // never registered, or whose Id is zero or negative, gets no accounts.
                    if (!_valretorCodeToPartnerId.TryGetValue(valretorNum, out var partnerId) || partnerId <= 0) continue;

                    // 5 banka hesabını dene
                    var accountPairs = new[]
                    {
                        (Name: bankCust.CS_BANKA1, Number: bankCust.CS_HESAP1),
                        (Name: bankCust.CS_BANKA2, Number: bankCust.CS_HESAP2),
                        (Name: bankCust.CS_BANKA3, Number: bankCust.CS_HESAP3),
                        (Name: bankCust.CS_BANKA4, Number: bankCust.CS_HESAP4),
                        (Name: bankCust.CS_BANKA5, Number: bankCust.CS_HESAP5)
                    };

                    // Five fixed slots are read in order. IsPrimary is true only for the account
                    // from slot 1, so a row whose first slot is blank gets accounts with none
                    // marked primary.
                    for (int pairIdx = 0; pairIdx < accountPairs.Length; pairIdx++)
                    {
                        // A slot is skipped only when both the name and the number are blank. A
                        // name without a number still creates an account with an empty number.
                        var (accName, accNumber) = accountPairs[pairIdx];
                        
                        // Boşsa atla
                        if (string.IsNullOrWhiteSpace(accName?.Trim()) && string.IsNullOrWhiteSpace(accNumber?.Trim()))
                            continue;

                        // IBAN normalize et; IBAN değilse hesap numarası olarak yaz.
                        var ibanCandidate = NormalizeIban(accNumber?.Trim() ?? "");
                        // When NormalizeIban returns a non-empty value, it is stored as the IBAN
                        // and AccountNumber is left empty. Otherwise the trimmed raw number goes
                        // into AccountNumber and IBAN stays null.
                        var finalAccountNum = !string.IsNullOrEmpty(ibanCandidate) ? "" : accNumber?.Trim() ?? "";

                        // Banka ID ve adını parse et
                        var bankId = LookupBankId(accName?.Trim() ?? "", bankEntities);
                        // BankId can be null when no bank matches, and then SwiftCode is null too.
                        // BranchName keeps the full trimmed account-name text, while BankName
                        // holds the parsed part.
                        var parsedBankName = ParseBankNameFromAccountName(accName?.Trim() ?? "");

                        // Suppliers and customers get identical fields, and only the table and the
                        // owning Id column differ.
                        if (bankCust.IsSupplier)
                        {
                            bankContext.Set<CYRIVIA.Domain.Entities.Supplier.SupplierBankAccount>().Add(new CYRIVIA.Domain.Entities.Supplier.SupplierBankAccount
                            {
                                SupplierId = partnerId,
                                BankId = bankId,
                                BankName = parsedBankName,
                                BranchName = accName?.Trim(),
                                AccountNumber = finalAccountNum,
                                IBAN = !string.IsNullOrEmpty(ibanCandidate) ? ibanCandidate : null,
                                SwiftCode = bankId.HasValue ? bankEntities.FirstOrDefault(b => b.Id == bankId.Value)?.SwiftCode : null,
                                CurrencyId = options.DefaultCurrencyId,
                                IsPrimary = (pairIdx == 0),
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });
                        }
                        else
                        {
                            bankContext.Set<CYRIVIA.Domain.Entities.Customer.CustomerBankAccount>().Add(new CYRIVIA.Domain.Entities.Customer.CustomerBankAccount
                            {
                                CustomerId = partnerId,
                                BankId = bankId,
                                BankName = parsedBankName,
                                BranchName = accName?.Trim(),
                                AccountNumber = finalAccountNum,
                                IBAN = !string.IsNullOrEmpty(ibanCandidate) ? ibanCandidate : null,
                                SwiftCode = bankId.HasValue ? bankEntities.FirstOrDefault(b => b.Id == bankId.Value)?.SwiftCode : null,
                                CurrencyId = options.DefaultCurrencyId,
                                IsPrimary = (pairIdx == 0),
                                IsActive = true,
                                CreatedDate = DateTime.UtcNow
                            });
                        }
                        // This counts accounts queued in the context, not accounts saved. The
                        // number is reported only after the save and commit succeed.
                        bankAccountCreated++;
                    }
                }

                // Every account from this stage is saved in one batch at the end. Any failure
                // loses all of them and rolls back the delete above as well.
                await bankContext.SaveChangesAsync(ct);
                // The commit comes after the save, so the delete and the new accounts either both
                // persist or neither does.
                await bankTx.CommitAsync(ct);
                result.Warnings.Add($"{bankAccountCreated} müşteri/satıcı banka hesabı oluşturuldu.");
            }
            catch (Exception bankEx)
            {
                // When an exception lands here, bankTx is disposed without a commit, so the
                // existing accounts that were deleted remain in place.
                result.Warnings.Add($"Banka hesabı göçü hatası: {bankEx.Message}");
            }

            // ============================================================
            // AŞAMA 2c: "VALRETOR Müşteri"/"VALRETOR Satıcı" İSİMLERİNİ GERÇEK İSİMLERLE DÜZELTME
            // Bu adla kaydedilmiş cariler, LoadValretorCustomerNameLookupAsync ile çekilen
            // gerçek cari adıyla güncellenir; boş telefon ve vergi bilgileri doldurulur.
            // Bulunamayanlar olduğu gibi kalır.
            // ============================================================
            try
            {
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Otomatik oluşturulan müşteri adları düzeltiliyor..."
                });

                // The lookup comes from the legacy source and is matched against each partner's
                // stored PartnerCode, using whatever comparer the returned dictionary has.
                var valretorNameLookup = await LoadValretorCustomerNameLookupAsync(settings, ct);

                await using var fixCtx = await _contextFactory.CreateDbContextAsync(ct);
                // A fresh tracked context loads every partner whose name starts with either
                // placeholder, including partners created before this run.
                var autoGenCustomers = await fixCtx.Set<BusinessPartner>()
                    .Where(bp => bp.CompanyName.StartsWith("VALRETOR Müşteri") || bp.CompanyName.StartsWith("VALRETOR Satıcı"))
                    .ToListAsync(ct);

                int customerFixed = 0;
                foreach (var bas in autoGenCustomers)
                {
                    if (!valretorNameLookup.TryGetValue(bas.PartnerCode, out var info))
                        continue;

                    // The name is always replaced when the lookup matches. Phone, TaxNumber and
                    // TaxOffice are filled only when blank, so values already entered are kept.
                    bas.CompanyName = info.Name;
                    // Boş alanları doldur
                    if (string.IsNullOrWhiteSpace(bas.Phone) && !string.IsNullOrWhiteSpace(info.Phone))
                        bas.Phone = info.Phone;
                    if (string.IsNullOrWhiteSpace(bas.TaxNumber) && !string.IsNullOrWhiteSpace(info.TaxNo))
                        bas.TaxNumber = info.TaxNo;
                    if (string.IsNullOrWhiteSpace(bas.TaxOffice) && !string.IsNullOrWhiteSpace(info.TaxOffice))
                        bas.TaxOffice = info.TaxOffice;
                    customerFixed++;
                }

                if (customerFixed > 0)
                {
                    // The save runs only when at least one partner changed. The count that is not
                    // found is reported separately below.
                    await fixCtx.SaveChangesAsync(ct);
                    result.Warnings.Add($"{customerFixed} adet 'VALRETOR Müşteri/Satıcı' kaydı gerçek isimle güncellendi.");
                }

                // These are placeholder partners whose code had no entry in the lookup, and they
                // keep their placeholder name.
                var unresolvedCount = autoGenCustomers.Count - customerFixed;
                if (unresolvedCount > 0)
                {
                    result.Warnings.Add($"{unresolvedCount} adet 'VALRETOR Müşteri/Satıcı' kaydı VALRETOR DB'de bulunamadı (ad güncellenemedi).");
                }
            }
            catch (Exception nameFixErr)
            {
                result.Warnings.Add($"VALRETOR Müşteri post-fix hatası: {nameFixErr.Message}");
            }

            // ============================================================
            // AŞAMA 2d: VALRETOR SİPARİŞLERİNİN SalesChannel ALANINI DÜZELT
            // "VALRETOR" kanalındaki siparişler "VALRETOR2013" kanalına çekilir.
            // ============================================================
            try
            {
                await using var scCtx = await _contextFactory.CreateDbContextAsync(ct);
                // Every order on the "VALRETOR" channel is moved to "VALRETOR2013"; orders already on
                // "VALRETOR2013" are not matched, so running this again changes nothing.
                var valretorOrders = await scCtx.Set<SalesOrder>()
                    .Where(o => o.SalesChannel == "VALRETOR")
                    .ToListAsync(ct);

                foreach (var order in valretorOrders)
                {
                    order.SalesChannel = "VALRETOR2013";
                }

                // The save and the warning happen only when some order was on the old channel.
                if (valretorOrders.Count > 0)
                {
                    await scCtx.SaveChangesAsync(ct);
                    result.Warnings.Add($"{valretorOrders.Count} sipariş SalesChannel 'VALRETOR' → 'VALRETOR2013' güncellendi.");
                }
            }
            catch (Exception salesChannelErr)
            {
                result.Warnings.Add($"SalesChannel post-fix hatası: {salesChannelErr.Message}");
            }

            // ============================================================
            // AŞAMA 2e: PaymentTermId BACKFILL
            // Ödeme vadesi boş VALRETOR siparişleri 30 günlük (yoksa ilk aktif)
            // ödeme vadesine bağlanır.
            // ============================================================
            try
            {
                await using var ptCtx = await _contextFactory.CreateDbContextAsync(ct);
                // An active term with DueDays 30 is preferred. Otherwise the first active term as
                // returned is used, and there is no ordering, so which one that is is not fixed.
                // With no active terms at all, the stage changes nothing.
                var activeTerms = await ptCtx.Set<PaymentTerm>().Where(pt => pt.IsActive).AsNoTracking().ToListAsync(ct);
                var netTerm = activeTerms.FirstOrDefault(pt => pt.DueDays == 30)?.Id
                    ?? activeTerms.FirstOrDefault()?.Id;
                if (netTerm.HasValue)
                {
                    // Only orders whose Notes begin with "VALRETOR:" are treated as migrated.
                    var broken = await ptCtx.Set<SalesOrder>()
                        .Where(o => o.PaymentTermId == null && o.Notes != null && o.Notes.StartsWith("VALRETOR:"))
                        .ToListAsync(ct);
                    // Only orders whose PaymentTermId is null are matched, so orders that already
                    // have a term keep it.
                    foreach (var o in broken)
                        o.PaymentTermId = netTerm.Value;
                    if (broken.Count > 0)
                    {
                        await ptCtx.SaveChangesAsync(ct);
                        result.Warnings.Add($"{broken.Count} sipariş PaymentTermId (Net 30 Gün) güncellendi.");
                    }
                }
            }
            catch (Exception ptErr)
            {
                result.Warnings.Add($"PaymentTermId post-fix hatası: {ptErr.Message}");
            }

            // ============================================================
            // AŞAMA 2f: SalespersonName FALLBACK (SalespersonCode)
            // Satış temsilcisi adı boş VALRETOR siparişlerinde kod gösterilir.
            // ============================================================
            try
            {
                await using var spCtx = await _contextFactory.CreateDbContextAsync(ct);
                // Only a null SalespersonName is matched. An empty string is left as it is. The
                // code is copied as the name for orders whose Notes begin with "VALRETOR:".
                var broken = await spCtx.Set<SalesOrder>()
                    .Where(o => o.SalespersonName == null && o.SalespersonCode != null && o.Notes != null && o.Notes.StartsWith("VALRETOR:"))
                    .ToListAsync(ct);
                foreach (var o in broken)
                    o.SalespersonName = o.SalespersonCode;
                if (broken.Count > 0)
                {
                    await spCtx.SaveChangesAsync(ct);
                    result.Warnings.Add($"{broken.Count} sipariş SalespersonName (kod fallback) güncellendi.");
                }
            }
            catch (Exception spErr)
            {
                result.Warnings.Add($"SalespersonName post-fix hatası: {spErr.Message}");
            }

            // ============================================================
            // AŞAMA 2g: Müşteri Banka Hesapları
            // Henüz banka hesabı olmayan carilere CS_BANKA1/CS_HESAP1 bilgisinden
            // birincil CustomerBankAccount kaydı yaz.
            // ============================================================
            try
            {
                // This stage runs after 2b. Any partner that already has a CustomerBankAccount,
                // including those created in 2b, is skipped, so it only fills customers that still
                // have no account.
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Banka hesapları oluşturuluyor..."
                });

                await using var bankCtx = await _contextFactory.CreateDbContextAsync(ct);
                var existingCustBank = await bankCtx.Set<CustomerBankAccount>().AsNoTracking().Select(b => b.CustomerId).Distinct().ToListAsync(ct);
                var existingCustBankSet = new HashSet<int>(existingCustBank);
                int created = 0;

                // This is a fresh single read from offset 0 of up to 100,000 rows, separate from
                // the paged list at the top. The test filter does not apply here.
                var all = await GetValretorCustomersAsync(settings, 0, 100_000, ct);
                foreach (var c in all)
                {
                    // Suppliers are skipped, so only customer bank accounts are written in this
                    // stage.
                    if (c.IsSupplier) continue;
                    if (string.IsNullOrWhiteSpace(c.CS_BANKA1) && string.IsNullOrWhiteSpace(c.CS_HESAP1)) continue;
                    // Unlike 2b, the bridge key here is the normalized legacy code, so it can
                    // match rows that the raw-code lookup in 2b missed.
                    var valretorId = NormalizeValretorCode(c.CS_NUM);
                    if (!_valretorCodeToPartnerId.TryGetValue(valretorId, out var bpId) || bpId == 0) continue;
                    if (existingCustBankSet.Contains(bpId)) continue;

                    // Only slot 1 is used. The raw number goes into AccountNumber without IBAN
                    // parsing, and "Bilinmiyor" fills BankName when CS_BANKA1 is blank.
                    bankCtx.Set<CustomerBankAccount>().Add(new CustomerBankAccount
                    {
                        CustomerId = bpId,
                        BankName = !string.IsNullOrWhiteSpace(c.CS_BANKA1) ? c.CS_BANKA1.Trim() : "Bilinmiyor",
                        AccountNumber = !string.IsNullOrWhiteSpace(c.CS_HESAP1) ? c.CS_HESAP1.Trim() : "",
                        CurrencyId = options.DefaultCurrencyId,
                        IsPrimary = true,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow,
                    });
                    // Adding the Id to the set means a second legacy row that maps to the same
                    // partner does not create a second primary account.
                    existingCustBankSet.Add(bpId);
                    created++;
                }
                if (created > 0)
                {
                    await bankCtx.SaveChangesAsync(ct);
                    result.Warnings.Add($"{created} müşteri banka hesabı oluşturuldu.");
                }
            }
            catch (Exception bankErr)
            {
                result.Warnings.Add($"Banka hesabı post-fix hatası: {bankErr.Message}");
            }

            // ============================================================
            // AŞAMA 2h: Yetkili Kişi (CustomerContact)
            // Henüz yetkili kişisi olmayan carilere VALRETOR yetkili bilgilerinden
            // birincil CustomerContact kaydı yaz.
            // ============================================================
            try
            {
                progress?.Report(new MigrationProgress
                {
                    Module = result.Module,
                    CurrentOperation = "Yetkili kişi bilgileri oluşturuluyor..."
                });

                await using var ctCtx = await _contextFactory.CreateDbContextAsync(ct);
                var existing = await ctCtx.Set<CustomerContact>().AsNoTracking().Select(c => c.CustomerId).Distinct().ToListAsync(ct);
                var existingSet = new HashSet<int>(existing);
                int created = 0;

                // Each tuple starts with the legacy code. The next four fields feed FirstName,
                // Phone, Mobile and Email in that order.
                var contacts = await GetValretorYetkiliAsync(settings, ct);
                foreach (var (valretorCode, inv, iso, kat, key) in contacts)
                {
                    // A contact is created only when its name field is present. Phone, Mobile and
                    // Email become null when blank.
                    if (string.IsNullOrWhiteSpace(inv)) continue;
                    var valretorId = NormalizeValretorCode(valretorCode);
                    if (!_valretorCodeToPartnerId.TryGetValue(valretorId, out var bpId) || bpId == 0) continue;
                    // A partner that already has any contact is skipped, and the set is updated
                    // below, so each partner gets at most one contact from this stage.
                    if (existingSet.Contains(bpId)) continue;

                    ctCtx.Set<CustomerContact>().Add(new CustomerContact
                    {
                        CustomerId = bpId,
                        FirstName = inv.Trim(),
                        Phone = !string.IsNullOrWhiteSpace(iso) ? iso.Trim() : null,
                        Mobile = !string.IsNullOrWhiteSpace(kat) ? kat.Trim() : null,
                        Email = !string.IsNullOrWhiteSpace(key) ? key.Trim() : null,
                        IsPrimary = true,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow,
                    });
                    existingSet.Add(bpId);
                    created++;
                }
                if (created > 0)
                {
                    await ctCtx.SaveChangesAsync(ct);
                    result.Warnings.Add($"{created} yetkili kişi (CustomerContact) oluşturuldu.");
                }
            }
            catch (Exception ctErr)
            {
                result.Warnings.Add($"Yetkili kişi post-fix hatası: {ctErr.Message}");
            }

            // ============================================================
            // AŞAMA 3: TDHP HESAPLARİNI OLUŞTUR
            // ============================================================
            try
            {
                progress?.Report(new MigrationProgress
                {
                    Module = "Müşteriler",
                    CurrentOperation = "TDHP hesapları oluşturuluyor..."
                });

                // This stage runs last, after every partner insert and post-fix, and receives
                // result so its outcome is recorded with the rest.
                await CreateAccountsForBusinessPartnersAsync(ct, result);
            }
            catch (Exception accEx)
            {
                result.Warnings.Add($"TDHP hesap oluşturma hatası: {accEx.Message}");
            }

            result.IsSuccess = !finalSaveFailed;
        }
        catch (Exception ex)
        {
            // This catch is reached by an exception from loading, merging, generating codes or
            // building the bridge, by a rethrow from the main loop when SkipErrors is off, or by
            // cancellation outside the stage-level catches. All remaining stages are skipped, but
            // the counts gathered so far are still returned.
            result.IsSuccess = false;
            result.Errors.Add($"Genel hata: {ex.Message}");
        }

        // EndTime is set on both the success and the failure path, because this line follows the
        // outer try/catch.
        result.EndTime = DateTime.Now;
        return result;
    }
}
