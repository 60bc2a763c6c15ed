/*
 * Copies customer-to-product assignments from a SQL Server source table into the target EF Core
 * database. All source rows are read into memory first, and a dry run stops there and reports
 * every row as imported. Otherwise the method loads reference data once from the target into
 * in-memory lookups: product associations with their sales organisations, machines, business
 * partners, existing assignments and sales-organisation parents. It then walks the rows in batches
 * of 1000, each batch with its own context, and builds one product-level assignment per row.
 * Counters, diagnostics and warnings go into the returned result, and progress is reported at each
 * phase.
 */
using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Application.Interfaces.Migration;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

/// <summary>
/// Service for migrating data from VALRETOR SQL Server to CYRIVIA PostgreSQL
/// </summary>
public partial class ValretorMigrationService : IValretorMigrationService
{
    /// <summary>
    /// Always returns a result. Any exception inside the try block, including an
    /// OperationCanceledException raised through the token, is caught below and turned into Success
    /// = false with its message appended, so callers must inspect the result rather than expect a
    /// throw.
    /// </summary>
    public async Task<MigrationResult> MigrateCustomerProductsAsync(
        ValretorConnectionSettings settings,
        IProgress<MigrationProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new MigrationResult();
        // The stopwatch covers connection, extraction and import, and Duration is set on each of
        // the three exit paths: dry run, completion and fatal error.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        progress?.Report(new MigrationProgress
        {
            Phase = "Conectando",
            Message = "Conectando a la base de datos VALRETOR..."
        });

        // Declared outside the try so the catch path can still see it. It holds every source row
        // at once, so memory grows with the size of the source table.
        var products = new List<ValretorCustomerProductDto>();

        try
        {
            // Connect to VALRETOR SQL Server and extract data
            await using var connection = new SqlConnection(settings.ConnectionString);
            // The connection, command and reader are await-using declarations scoped to the try
            // block, so the source connection stays open until the whole import below has
            // finished.
            await connection.OpenAsync(ct);

            progress?.Report(new MigrationProgress
            {
                Phase = "Extrayendo",
                Message = "Extrayendo datos de Customer_Products..."
            });

            // Query with LinkedMachineIds from CustomerProduct_Machines
            var query = @"
                SELECT
                    pa.Id AS ValretorId,
                    pa.BusinessPartnerNumber AS CustomerNumber,
                    pa.Product AS ProductId,
                    pa.Channel,
                    CAST(pa.CreationDate AS datetime2) AS CreationDate,
                    pa.IsEnabled,
                    STUFF((
                        SELECT ',' + CAST(cpm.MachineId AS VARCHAR(36))
                        FROM Base.CustomerProduct_Machines cpm
                        WHERE cpm.CustomerProductId = pa.Id
                        FOR XML PATH('')
                    ), 1, 1, '') AS LinkedMachineIds
                FROM Base.Customer_Products pa";

            // The subquery concatenates a row's machine ids as ",id1,id2" through FOR XML PATH,
            // and STUFF removes the leading comma. A row without machines yields NULL. The order
            // of the SELECT list fixes the ordinals read below.
            await using var command = new SqlCommand(query, connection);
            // Gives the single unfiltered query 120 seconds instead of the SqlCommand default of
            // 30.
            command.CommandTimeout = 120;

            await using var reader = await command.ExecuteReaderAsync(ct);
            // Only Channel and LinkedMachineIds are null-checked. A NULL in any other column makes
            // its typed getter throw, which ends the whole run in the outer catch. IsEnabled is
            // read with GetInt32, so the source value must arrive as an int.
            while (await reader.ReadAsync(ct))
            {
                products.Add(new ValretorCustomerProductDto
                {
                    ValretorId = reader.GetGuid(0),
                    CustomerNumber = reader.GetString(1),
                    ProductId = reader.GetString(2),
                    Channel = reader.IsDBNull(3) ? null : reader.GetString(3),
                    CreationDate = reader.GetDateTime(4),
                    IsEnabled = reader.GetInt32(5),
                    LinkedMachineIds = reader.IsDBNull(6) ? null : reader.GetString(6)
                });
            }

            // TotalRecords counts every extracted row, before any customer or product matching.
            result.TotalRecords = products.Count;

            progress?.Report(new MigrationProgress
            {
                Phase = "Extraído",
                Message = $"Extraídos {products.Count} registros de VALRETOR"
            });

            // The dry run never opens the target database and validates nothing. Every extracted
            // row is reported as imported and successful.
            if (settings.DryRun)
            {
                result.Success = true;
                result.ImportedRecords = products.Count;
                sw.Stop();
                result.Duration = sw.Elapsed;

                progress?.Report(new MigrationProgress
                {
                    Phase = "Completado (Simulación)",
                    ItemsProcessed = products.Count,
                    ItemsTotal = products.Count,
                    Percentage = 100,
                    Message = $"Simulación: {products.Count} registros serían importados",
                    RecordsSuccessful = products.Count
                });

                return result;
            }

            // Import to CYRIVIA database in batches
            // CRITICAL: Each batch gets its own DbContext to prevent memory exhaustion and
            // connection pool contention.
            using var initContext = new CyriviaDbContext(settings.TargetOptions);

            // 1. Pre-fetch all material lookup data (ONE query per table, reused across all batches)
            const int BATCH_SIZE = 1000;

            progress?.Report(new MigrationProgress
            {
                Phase = "Preparando",
                Message = "Cargando datos de referencia (modelos y ventas)..."
            });

            // initContext serves only these pre-load queries and lives until the try block ends,
            // alongside the per-batch contexts. Rows with reason MDM_PRODUCT are the products.
            // ProductCode later becomes the dictionary key, so it must be non-null for
            // ToDictionary to succeed.
            var mdmProducts = await initContext.MaterialAssociations
                .Where(p => p.AssociationReason == "MDM_PRODUCT")
                .Select(p => new
                {
                    p.Id,
                    ProductCode = p.ProductCode!,
                    ProductLine = p.ExtendedDescription!,
                    SalesOrganizationId = (int?)p.DestinationOrganizationId
                })
                .ToListAsync(ct);

            // Fetch all sales org associations in one query
            var materialAssociations = await initContext.MaterialAssociations
                .Where(p => p.AssociationReason == "MDM_PRODUCT")
                .Select(p => p.Id)
                .ToListAsync(ct);

            // Filters server-side on the MDM_PRODUCT ids. It pairs each association with the code,
            // name and public version of each sales organisation linked to it.
            var salesOrgAssocs = await initContext.Set<MaterialAssociationSalesOrganization>()
                .Where(p => materialAssociations.Contains(p.MaterialAssociationId))
                .Select(p => new { p.MaterialAssociationId, p.Organization!.Code, p.Organization.Name, p.PublicVersionNumber })
                .ToListAsync(ct);

            // Build combined lookup dictionary: ProductId → (materialAssociationId, productCode, productLine, salesOrganizationId, salesOrg, publicVersionNumber)
            var mdmProductLookup = mdmProducts
                .GroupJoin(salesOrgAssocs,
                    hp => hp.Id,
                    salesOrgAssoc => salesOrgAssoc.MaterialAssociationId,
                    (hp, sorgs) => new { Product = hp, SalesOrgs = sorgs })
                .SelectMany(x => x.SalesOrgs.DefaultIfEmpty(),
                    (x, sorg) =>
                    {
                        // GroupJoin plus DefaultIfEmpty is a left join. A product with no sales
                        // organisation still yields one row with sorg null, so its display and
                        // version are null. The display has the form "Code (Name)", e.g. "1000
                        // (North)".
                        var salesOrgDisplay = sorg != null
                            ? $"{sorg.Code} ({sorg.Name})"
                            : null;
                        // A product linked to several sales organisations yields several rows
                        // here. DistinctBy then keeps only the first per ProductCode, so each code
                        // maps to one organisation. When there is none, SalesOrg falls back to
                        // ProductLine, the extended description.
                        return new
                        {
                            x.Product.Id,
                            x.Product.ProductCode,
                            x.Product.ProductLine,
                            x.Product.SalesOrganizationId,
                            SalesOrgDisplay = salesOrgDisplay,
                            PublicVersionNumber = sorg?.PublicVersionNumber
                        };
                    })
                .DistinctBy(p => p.ProductCode)
                .ToDictionary(
                    p => p.ProductCode,
                    p => (MaterialAssociationId: (int?)p.Id, p.ProductCode, p.ProductLine,
                          p.SalesOrganizationId, SalesOrg: p.SalesOrgDisplay ?? p.ProductLine,
                          p.PublicVersionNumber));

            // result.Errors also carries informational counts like this one, so a non-empty list
            // does not by itself mean failure. Success is decided separately at the end.
            result.Errors.Add($"Materiales cargados: {mdmProductLookup.Count} modelos");

            progress?.Report(new MigrationProgress
            {
                Phase = "Preparando",
                Message = "Cargando máquinas y perfiles de pago..." 
            });

            // Query ALL MaterialAssociations (both MDM_MODEL and MDM_VISIBILITY) with their machines
            var assocMachines = await initContext.MaterialAssociations
                .Where(p => p.AssociationReason == "MDM_MODEL" || p.AssociationReason == "MDM_VISIBILITY")
                .SelectMany(p => p.Machines.Select(m => new
                {
                    MaterialId = p.Id,
                    MachineId = m.Id,
                    MachineName = m.Name ?? $"Machine-{m.Id}"
                }))
                .ToListAsync(ct);

            // Groups machines by association id. Indexing a key that is absent later yields an
            // empty sequence rather than throwing. The fallback name "Machine-{id}" is already
            // applied inside the query.
            var machineLookup = assocMachines
                .ToLookup(m => m.MaterialId, m => (m.MachineId, m.MachineName));
            // Distinct compares anonymous objects by value, so this counts distinct (material,
            // machine, name) combinations.
            result.Errors.Add($"Máquinas vinculadas cargadas: {assocMachines.Distinct().Count()}");

            // Query PaymentProfile → PaymentProfileName lookup
            var paymentProfileLookup = await initContext.PaymentProfiles
                .Select(p => new { p.Id, p.Name })
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
            result.Errors.Add($"Payment profiles cargados: {paymentProfileLookup.Count}");

            // 2. Pre-fetch BusinessPartners (filter to needed customers only)
            progress?.Report(new MigrationProgress
            {
                Phase = "Preparando",
                Message = "Cargando Business Partners..."
            });

            // Loads every business partner and filters in memory against the customer numbers
            // present in the source. If two matched partners share a customer number, ToDictionary
            // throws and the run ends in the outer catch.
            var allBps = await initContext.BusinessPartners.ToListAsync(ct);
            var requiredCustomerNumbers = products.Select(p => p.CustomerNumber).Distinct().ToHashSet();
            var bpByCustomerNumber = allBps
                .Where(bp => requiredCustomerNumbers.Contains(bp.CustomerNumber))
                .ToDictionary(bp => bp.CustomerNumber, bp => bp.Id);

            // For example, 500 required numbers with 480 found gives "... 20 faltantes", followed
            // by a sample of up to five missing numbers.
            result.Errors.Add($"Diagnóstico: {requiredCustomerNumbers.Count} customer numbers requeridos, {bpByCustomerNumber.Count} encontrados en BD ({requiredCustomerNumbers.Except(bpByCustomerNumber.Keys).Count()} faltantes)");

            if (requiredCustomerNumbers.Except(bpByCustomerNumber.Keys).Any())
            {
                var missingSample = requiredCustomerNumbers.Except(bpByCustomerNumber.Keys).Take(5);
                result.Errors.Add($"Ej. customer numbers faltantes: {string.Join(", ", missingSample)}");
            }

            // 3. Pre-fetch existing assignments for ALL needed BPs (match key = CustomerNumber + MaterialId + SalesOrganizationId)
            progress?.Report(new MigrationProgress
            {
                Phase = "Preparando",
                Message = "Cargando asignaciones existentes..."
            });

            // These ids restrict the existing-assignment query to customers that appear in the
            // VALRETOR data.
            var bpIds = bpByCustomerNumber.Values.Distinct().ToList();

            // Only assignments of matched customers are loaded. The grouping that follows rebuilds
            // each key by scanning bpByCustomerNumber for the customer number of the CustomerId,
            // e.g. "C100_42_7". When several rows share a key, ordering on the boolean "level is
            // Product" descending makes a Product-level row's Id win.
            var existingAssignmentsRaw = await initContext.Set<CustomerProductAssignment>()
                .Where(a => bpIds.Contains(a.CustomerId))
                .Select(a => new { a.CustomerId, a.MaterialId, a.SalesOrganizationId, a.Id, a.HierarchyLevel })
                .ToListAsync(ct);

            // Build lookup: "CustomerNumber_MaterialId_SalesOrganizationId" → integer PK
            var existingAssignmentLookup = existingAssignmentsRaw
                .GroupBy(a => $"{bpByCustomerNumber.First(kv => kv.Value == a.CustomerId).Key}_{a.MaterialId}_{a.SalesOrganizationId}")
                .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.HierarchyLevel == CYRIVIA.Domain.Enums.HierarchyLevel.Product).First().Id);

            result.Errors.Add($"Asignaciones existentes cargadas: {existingAssignmentLookup.Count}");

            // 4. Pre-fetch parent assignments (SalesOrg fallback: sorg_{Channel})
            // MaterialId is the MaterialAssociation ID (not Product ID), so use those IDs for ALL products
            var materialAssociationIds = mdmProductLookup
                .Where(kv => kv.Value.MaterialAssociationId.HasValue)
                .Select(kv => kv.Value.MaterialAssociationId!.Value)
                .ToList();

            // A copy of the association ids of every product in the lookup; the two hierarchy
            // queries below filter on it.
            var allProductMaterialIds = materialAssociationIds.ToList();

            // 5. Pre-fetch hierarchy lookup: MaterialId → Salesorg Code (for children with HierarchyParentId)
            progress?.Report(new MigrationProgress
            {
                Phase = "Preparando",
                Message = "Construyendo jerarquía de sorg..."
            });

            // Reads only Salesorg-level assignments that have a parent, for any customer. Their
            // parent ids are resolved to sales organisation codes in a second query.
            var childrenWithHierarchy = await initContext.Set<CustomerProductAssignment>()
                .AsNoTracking()
                .Where(a => allProductMaterialIds.Contains(a.MaterialId)
                    && a.HierarchyParentId.HasValue
                    && a.HierarchyLevel == CYRIVIA.Domain.Enums.HierarchyLevel.Salesorg)
                .Select(a => new { a.MaterialId, a.HierarchyParentId })
                .ToListAsync(ct);

            // Load all sorg assignments referenced by children (single query)
            var sorgParentIds = childrenWithHierarchy
                .Where(c => c.HierarchyParentId.HasValue)
                .Select(c => c.HierarchyParentId!.Value)
                .Distinct()
                .ToList();

            // The second query is skipped when no parent ids exist, leaving an empty dictionary so
            // later lookups simply miss.
            var sorgParentsById = sorgParentIds.Count > 0
                ? await initContext.Set<CustomerProductAssignment>()
                    .AsNoTracking()
                    .Where(a => sorgParentIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.SalesOrganizationCode })
                    .ToDictionaryAsync(a => a.Id, a => a.SalesOrganizationCode, ct)
                : new Dictionary<int, string?>();

            // Build lookup: MaterialId → Salesorg Code (only for children that HAVE a sorg parent)
            var sorgByMaterialId = childrenWithHierarchy
                .Where(c => c.HierarchyParentId.HasValue && sorgParentsById.ContainsKey(c.HierarchyParentId!.Value))
                .DistinctBy(c => c.MaterialId)
                .ToDictionary(c => c.MaterialId, c => sorgParentsById[c.HierarchyParentId!.Value]);

            // sorgByMaterialId keeps one code per material, taken from the first matching child
            // regardless of customer. The message reads like "Materiales con jerarquía: 12/40".
            result.Errors.Add($"Materiales con jerarquía: {sorgByMaterialId.Count}/{allProductMaterialIds.Count}");

            // Ensures the fixed notice is appended only once, after the first batch whose save
            // completes without an exception.
            bool hasWarnedUuidBypass = false;

            // Track keys that are missing parent assignments across all batches
            var missingParentKeys = new HashSet<string>();

            // Example: 2500 rows give batches starting at 0, 1000 and 2000, the last holding 500.
            for (int batchStart = 0; batchStart < products.Count; batchStart += BATCH_SIZE)
            {
                // Cancellation is checked once per batch. The exception thrown here, like one from
                // any awaited call, lands in the outer catch and is reported as a fatal error.
                ct.ThrowIfCancellationRequested();

                // CRITICAL: Create a NEW DbContext for this batch.
                // Reusing one DbContext keeps its database connection and tracked entities,
                // causing pool contention over thousands of iterations.
                using var batchContext = new CyriviaDbContext(settings.TargetOptions);

                var batchProducts = products.Skip(batchStart).Take(BATCH_SIZE).ToList();
                var assignmentsToUpsert = new List<CustomerProductAssignment>();

                foreach (var product in batchProducts)
                {
                    // Rows whose customer number has no business partner count as failed and
                    // produce no assignment.
                    if (!bpByCustomerNumber.TryGetValue(product.CustomerNumber, out var customerId))
                    {
                        result.FailedRecords++;
                        continue;
                    }

                    // Look up material info (O(1) — from pre-fetched query)
                    var materialInfo = mdmProductLookup.TryGetValue(product.ProductId, out var material)
                        ? material
                        : (MaterialAssociationId: (int?)null, ProductCode: product.ProductId,
                           ProductLine: "Unknown", SalesOrganizationId: (int?)null, SalesOrg: (string?)null,
                           PublicVersionNumber: (string?)null);

                    // An unknown ProductId got a fallback tuple with a null association id. It
                    // becomes 0 here and the row counts as failed, so the fallback values are
                    // never written.
                    var materialAssociationId = materialInfo.MaterialAssociationId ?? 0;
                    if (materialAssociationId == 0)
                    {
                        result.FailedRecords++;
                        continue;
                    }

                    int? salesOrganizationId = materialInfo.SalesOrganizationId;

                    // Resolve SalesOrganizationId from sorg code in SalesOrg display string
                    if (!string.IsNullOrEmpty(materialInfo.SalesOrg))
                    {
                        // The lazy pattern captures the text inside the first pair of parentheses.
                        // Only if that text parses as an integer does it replace the association's
                        // DestinationOrganizationId. For example, "1000 (2000)" yields 2000, while
                        // "1000 (North)" keeps the original. The same parsing applies when
                        // SalesOrg fell back to ProductLine.
                        var match = System.Text.RegularExpressions.Regex.Match(materialInfo.SalesOrg!, @"\((.+?)\)");
                        if (match.Success && int.TryParse(match.Groups[1].Value, out var sorgId))
                        {
                            salesOrganizationId = sorgId;
                        }
                    }

                    // Lookup existing assignment (O(1) — composite key CustomerNumber_MaterialId_SalesOrgId)
                    var assignmentKey = $"{product.CustomerNumber}_{materialInfo.MaterialAssociationId}_{salesOrganizationId ?? 0}";
                    // The key must be built exactly like the keys of existingAssignmentLookup. A
                    // null sales organisation is keyed as 0, e.g. "C100_42_0", matching how such
                    // rows are stored.
                    var existingAssignmentId = existingAssignmentLookup.TryGetValue(assignmentKey, out var existingId) ? existingId : 0;

                    // Track missing parent assignments
                    // Look up sorg code by MaterialId (= MaterialAssociationId)
                    var hasParentAssignment = sorgByMaterialId.TryGetValue(materialAssociationId, out var sorgCode) && !string.IsNullOrEmpty(sorgCode);

                    // The parent check uses only the material, so any customer's sorg child for
                    // this material satisfies it. A missing parent is only recorded; the product
                    // assignment is still built.
                    if (!hasParentAssignment && materialAssociationId > 0)
                    {
                        // The Channel comes from the VALRETOR row, so a null channel yields a key
                        // ending in "_sorg_". The HashSet collapses repeats across batches.
                        missingParentKeys.Add($"{product.CustomerNumber}_{materialAssociationId}_sorg_{product.Channel}");
                    }

                    // Visibility entries come from the target's machines for the association.
                    // MaterialAssociationId always has a value here after the zero check, so the
                    // branch is always taken.
                    var visibilities = new List<CustomerProductVisibility>();
                    if (materialInfo.MaterialAssociationId.HasValue)
                    {
                        var machines = machineLookup[materialInfo.MaterialAssociationId.Value];
                        foreach (var (machineId, machineName) in machines)
                        {
                            visibilities.Add(new CustomerProductVisibility
                            {
                                MachineId = machineId,
                                MachineName = machineName ?? $"Machine-{machineId}"
                            });
                        }
                    }

                    // Base attributes for all hierarchy levels (salesorg, channel, product) — same VALRETOR data, same visibility
                    var hierarchyAttributes = new CustomerProductAttributes
                    {
                        SalesOrganizationCode = salesOrganizationId?.ToString(),
                        SalesOrgDescriptionCodeAndText = materialInfo.SalesOrg,
                        ProductCode = materialInfo.ProductCode ?? product.ProductId,
                        ProductCodeAndText = product.ProductId,
                        ProductLine = materialInfo.ProductLine,
                        Visibilities = visibilities
                    };

                    // ASSIGNMENT 4: PRODUCT (leaf)
                    var productAssignment = new CustomerProductAssignment
                    {
                        Id = existingAssignmentId,
                        CustomerId = customerId,
                        MaterialId = materialAssociationId,
                        MaterialAssociationId = materialAssociationId,
                        SalesOrganizationId = salesOrganizationId.HasValue ? int.TryParse(salesOrganizationId.Value.ToString(), out var sorgVal) ? sorgVal : 0 : 0,
                        Direction = "IN",
                        Status = product.IsEnabled == 1 ? CYRIVIA.Domain.Enums.AssignmentStatus.Active : CYRIVIA.Domain.Enums.AssignmentStatus.Inactive,
                        EffectivityStartDate = product.CreationDate,
                        HierarchyLevel = CYRIVIA.Domain.Enums.HierarchyLevel.Product,
                        ExtendedAttributes = System.Text.Json.JsonSerializer.Serialize(hierarchyAttributes)
                    };

                    // Id carries the matched existing assignment's key, or 0 for a new row.
                    // SalesOrganizationId stores 0 when no organisation was resolved, the same way
                    // the lookup key encodes it. Status maps IsEnabled 1 to Active and any other
                    // value to Inactive, and the attributes are stored as serialised JSON.
                    assignmentsToUpsert.Add(productAssignment);

                    // Only the first row of the first batch can supply the sample, and only while
                    // nothing has been imported. If that row is skipped, no sample is set.
                    if (result.ImportedRecords == 0 && batchStart == 0 && product == batchProducts[0])
                    {
                        result.SampleExtendedAttributes = productAssignment.ExtendedAttributes ?? "";
                        result.SampleVisibilities = System.Text.Json.JsonSerializer.Serialize(visibilities);
                    }
                }

                // Insert ONLY new assignments via AddRange and SaveChangesAsync
                // This prevents EF Core from overwriting existing records with default values during bulk migrations
                try
                {
                    // Filter to ONLY new assignments (Id=0) for AddRange
                    var newAssignments = assignmentsToUpsert.Where(a => a.Id == 0).ToList();

                    // Assignments whose Id came from the existing lookup are never attached to
                    // batchContext, so the save writes only the new ones.
                    if (newAssignments.Count > 0)
                    {
                        batchContext.Set<CustomerProductAssignment>().AddRange(newAssignments);
                    }

                    // Only save if there are records to save
                    if (assignmentsToUpsert.Count > 0)
                    {
                        // One save per batch. EF Core runs SaveChanges in a transaction by
                        // default, so a failure saves none of the batch's new rows.
                        await batchContext.SaveChangesAsync(ct);
                    }
                    // Counts every assignment built in the batch, whether it is new or matched to
                    // an existing Id.
                    result.ImportedRecords += assignmentsToUpsert.Count;

                    if (!hasWarnedUuidBypass)
                    {
                        hasWarnedUuidBypass = true;
                        result.Errors.Add("Las asignaciones cliente-producto se insertaron en crudo como enteros reting. Esto asegura su existencia, sin embargo, no pudo inicializar vínculos de historial probados complejos.");
                    }
                }
                catch (Exception ex)
                {
                    // Records the innermost exception's message tagged with the batch's start
                    // offset, e.g. "Error batch 2000: ...". All rows of the batch are added to
                    // FailedRecords, and the loop continues with the next batch.
                    var innerEx = ex;
                    while (innerEx.InnerException != null)
                    {
                        innerEx = innerEx.InnerException;
                    }
                    result.Errors.Add($"Error batch {batchStart}: {innerEx.Message}");
                    result.FailedRecords += batchProducts.Count;
                }

                // ChangeTracker will be discarded when batchContext is disposed.

                var processed = batchStart + batchProducts.Count;
                // Example: 2000 of 4500 rows processed gives (int)44.4 = 44 percent. The loop only
                // runs when products is non-empty, so the division never sees zero.
                progress?.Report(new MigrationProgress
                {
                    Phase = "Insertando",
                    ItemsProcessed = processed,
                    ItemsTotal = products.Count,
                    Percentage = (int)((double)processed / products.Count * 100),
                    Message = $"Procesados {processed} de {products.Count} asignaciones...",
                    RecordsSuccessful = result.ImportedRecords
                });
            }

            // Success requires FailedRecords to be zero; the informational entries in Errors do
            // not affect it.
            result.Success = result.FailedRecords == 0;
            sw.Stop();
            result.Duration = sw.Elapsed;

            // Log missing parent assignments as errors for first few
            if (missingParentKeys.Count > 0)
            {
                // Lists at most ten of the missing-parent keys, then a count of the rest. For
                // example, 25 keys give ten lines plus "... y 15 ...". HashSet order decides which
                // ten appear.
                foreach (var key in missingParentKeys.Take(10))
                {
                    result.Errors.Add($"Parent sorg assignment no existe: Key={key} (crear sorg asignaciones primero)");
                }
                if (missingParentKeys.Count > 10)
                {
                    result.Errors.Add($"... y {missingParentKeys.Count - 10} parent assignments faltantes más");
                }
            }

            // Add diagnostic info to result
            result.Errors.Add($"Diagnóstico: ProductId buscado en VALRETOR=\"({string.Join(", ", products.Take(1).Select(p => p.ProductId))})\", " +
                              $"SalesOrgLookup={mdmProductLookup.Count} (returnados {missingParentKeys.Count} keys sin parent sorg assignment)");

            // Unlike the per-batch reports, this final report carries no percentage or item
            // counts, only the summary message.
            progress?.Report(new MigrationProgress
            {
                Phase = "Completado",
                Message = $"Migración finalizada en {sw.Elapsed.TotalSeconds:F1}s. " +
                          $"Importados: {result.ImportedRecords}, Fallidos: {result.FailedRecords}, " +
                          $"Parent assignments faltantes: {missingParentKeys.Count} (crear sorg asignaciones primero)"
            });
        }
        catch (Exception ex)
        {
            // Records the duration and message. Counters and Errors entries gathered before the
            // failure stay in the result, and batches already saved remain in the target.
            sw.Stop();
            result.Success = false;
            result.Duration = sw.Elapsed;
            result.Errors.Add($"Error fatal: {ex.Message}");

            progress?.Report(new MigrationProgress
            {
                Phase = "Error",
                Message = ex.Message
            });
        }

        return result;
    }
}
