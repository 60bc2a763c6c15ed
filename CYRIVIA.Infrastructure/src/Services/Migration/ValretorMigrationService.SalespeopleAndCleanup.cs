/*
 * Moves salespeople from the VALRETOR SQL Server database into the application's users and roles,
 * and wipes migrated data from the target database table by table. MigrateSalespeopleAsync reads
 * all salesperson rows over a raw SqlConnection first, then opens a context from _contextFactory
 * and creates one user plus one role link per row, skipping names already taken. The three
 * cleaners share one pattern: walk a fixed table list ordered children before parents, issue a raw
 * DELETE per table, reseed the identity, and sum affected rows. Each method returns its own
 * MigrationResult, catching failures into it instead of throwing, and options.SkipErrors decides
 * whether one bad row or table stops the run.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Application.DTOs.Migration;
using CYRIVIA.Domain.Entities;
using CYRIVIA.Domain.Entities.Accounting;
using CYRIVIA.Domain.Entities.Customer;
using CYRIVIA.Domain.Entities.Finance;
using CYRIVIA.Domain.Entities.HR;
using CYRIVIA.Domain.Entities.MDM;
using CYRIVIA.Domain.Entities.Production;
using CYRIVIA.Domain.Entities.Purchasing;
using CYRIVIA.Domain.Entities.Quality;
using CYRIVIA.Domain.Entities.Sales;
using CYRIVIA.Domain.Entities.Supplier;
using CYRIVIA.Domain.Entities.System;
using CYRIVIA.Domain.Entities.Warehouse;
using CYRIVIA.Domain.Enums;
using CYRIVIA.Infrastructure.Data;

namespace CYRIVIA.Infrastructure.Services.Migration;

public partial class ValretorMigrationService : Application.Interfaces.Migration.IValretorMigrationService
{
    /// <summary>
    /// Works in two phases: the whole source table is loaded into memory and its connection closed
    /// before any target write. It returns early on an empty source (success with a warning) or on
    /// missing sales roles (failure). Otherwise each row becomes a user with one hashed default
    /// password and exactly one role link, and progress is reported after each successful insert.
    /// </summary>
    public async Task<MigrationResult> MigrateSalespeopleAsync(
        ValretorConnectionSettings settings, MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        // StartTime and EndTime use local time, while the rows created below are stamped with
        // DateTime.UtcNow.
        var result = new MigrationResult { Module = "Plasiyerler (Kullanıcılar)", StartTime = DateTime.Now };
        try
        {
            // 1. VALRETOR'dan plasiyerleri oku
            var plasiyerler = new List<ValretorPlasiyerDto>();
            var connStr = settings.GetConnectionString();
            
            using (var conn = new SqlConnection(connStr))
            {
                await conn.OpenAsync(ct);
                
                // Probe for TAB_USER: SELECT TOP 0 returns no rows but still throws SqlException
                // when the table is absent, which leaves hasTabUser false. The probe reader is
                // disposed at the end of the try block, before the main reader opens on the same
                // connection.
                var hasTabUser = false;
                try
                {
                    using var checkCmd = new SqlCommand("SELECT TOP 0 * FROM TAB_USER", conn);
                    using var r = await checkCmd.ExecuteReaderAsync(ct);
                    hasTabUser = true;
                }
                catch (SqlException) { }

                string sql;
                // The LEFT JOIN keeps salespeople without a user row, whose TU_ columns come back
                // NULL. Matching is on right-trimmed codes, so '17 ' and '17' pair up. If several
                // user rows share one PL number, that salesperson appears once per match.
                if (hasTabUser)
                {
                    sql = @"SELECT p.PL_NUM, p.PL_ADI, p.PL_CHNO,
                                   u.TU_UNAME, u.TU_TIP
                            FROM DB_PLASIYER p WITH (NOLOCK)
                            LEFT JOIN TAB_USER u WITH (NOLOCK) ON RTRIM(u.TU_PLNO) = RTRIM(p.PL_NUM)
                            ORDER BY p.PL_NUM";
                }
                else
                {
                    sql = @"SELECT PL_NUM, PL_ADI, PL_CHNO
                            FROM DB_PLASIYER WITH (NOLOCK)
                            ORDER BY PL_NUM";
                    result.Warnings.Add("TAB_USER tablosu bulunamadı, tüm plasiyerler SATIS_TEMSILCI olarak aktarılacak.");
                }

                using var cmd = new SqlCommand(sql, conn);
                using var reader = await cmd.ExecuteReaderAsync(ct);
                // The TU_ columns are read only when hasTabUser is true, because the fallback
                // query does not select them and indexing them would throw. DBNull maps to null,
                // which gives the username and role logic below a plain "no user record" case.
                while (await reader.ReadAsync(ct))
                {
                    plasiyerler.Add(new ValretorPlasiyerDto
                    {
                        PL_NUM = reader["PL_NUM"]?.ToString() ?? "",
                        PL_ADI = reader["PL_ADI"]?.ToString() ?? "",
                        PL_CHNO = reader["PL_CHNO"]?.ToString() ?? "",
                        TU_UNAME = hasTabUser && reader["TU_UNAME"] != DBNull.Value
                            ? reader["TU_UNAME"]?.ToString()?.Trim() : null,
                        TU_TIP = hasTabUser && reader["TU_TIP"] != DBNull.Value
                            ? Convert.ToInt32(reader["TU_TIP"]) : null
                    });
                }
            }

            // Counts joined rows, so it can exceed the number of distinct salespeople when the
            // join repeats one.
            result.TotalRecords = plasiyerler.Count;

            if (plasiyerler.Count == 0)
            {
                result.IsSuccess = true;
                result.Warnings.Add("VALRETOR'da plasiyer kaydı bulunamadı.");
                result.EndTime = DateTime.Now;
                return result;
            }

            // 2. Harmoni DB'den gerekli rolleri bul
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Roles are looked up by code once, before the loop. SATIS_TEMSILCI and SATIS_MUDUR
            // are required; DEPO_PERSONEL is optional, and when it is missing, warehouse staff
            // fall back to the sales-representative role.
            var satisTemsilciRole = await context.Set<Role>()
                .FirstOrDefaultAsync(r => r.RoleCode == "SATIS_TEMSILCI", ct);
            var satisMudurRole = await context.Set<Role>()
                .FirstOrDefaultAsync(r => r.RoleCode == "SATIS_MUDUR", ct);
            var depoPersonelRole = await context.Set<Role>()
                .FirstOrDefaultAsync(r => r.RoleCode == "DEPO_PERSONEL", ct);

            if (satisTemsilciRole == null || satisMudurRole == null)
            {
                result.Errors.Add("SATIS_TEMSILCI veya SATIS_MUDUR rolleri bulunamadı. Lütfen DbSeeder'ı çalıştırın.");
                result.IsSuccess = false;
                result.EndTime = DateTime.Now;
                return result;
            }

            // Mevcut kullanıcı adlarını yükle (duplicate kontrolü)
            var existingUsernames = (await context.Set<User>()
                .Select(u => u.Username).ToListAsync(ct)).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Every migrated user gets this same password, hashed per user through
            // PasswordHasher.Hash inside the loop.
            const string defaultPassword = "Valretor2025!";

            // processedCount counts every row reached, including skipped and failed ones, and
            // feeds ProcessedRecords. The three role counters feed the summary warning after the
            // loop.
            int processedCount = 0;
            int adminCount = 0, temsilciCount = 0, depoCount = 0;

            foreach (var pl in plasiyerler)
            {
                try
                {
                    // Cancellation is checked once per row. The filter on the catch below lets
                    // OperationCanceledException pass to the outer handler, so it is not counted
                    // as a row failure.
                    ct.ThrowIfCancellationRequested();
                    processedCount++;

                    // Rows without a salesperson number get no user and count as skipped.
                    if (string.IsNullOrWhiteSpace(pl.TrimmedNum))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // A TAB_USER login name wins; otherwise the name is built from the number, so
                    // TrimmedNum '17' gives 'PL_17'.
                    string username = !string.IsNullOrWhiteSpace(pl.TU_UNAME)
                        ? pl.TU_UNAME.Trim()
                        : "PL_" + pl.TrimmedNum;

                    // existingUsernames holds every target username and compares
                    // case-insensitively, so 'pl_17' matches an existing 'PL_17'. Successful names
                    // are added to it below, so a later joined row yielding the same name in this
                    // run is skipped too.
                    if (existingUsernames.Contains(username))
                    {
                        result.SkippedCount++;
                        continue;
                    }

                    // İsim parse
                    var nameParts = pl.TrimmedName.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    // Splits at the first space only: 'Ayşe Nur Kaya' gives first name 'Ayşe' and
                    // last name 'Nur Kaya'. A blank name yields no parts, so FirstName takes the
                    // raw value and LastName stays empty.
                    string firstName = nameParts.Length > 0 ? nameParts[0] : pl.TrimmedName;
                    string lastName = nameParts.Length > 1 ? nameParts[1] : "";

                    // User oluştur
                    var user = new User
                    {
                        Username = username,
                        PasswordHash = CYRIVIA.Shared.Security.PasswordHasher.Hash(defaultPassword),
                        Email = username.ToLowerInvariant().Replace(" ", "") + "@valretor.local",
                        FirstName = firstName,
                        LastName = lastName,
                        PreferredLanguage = "tr-TR",
                        TimeZone = "Turkey Standard Time",
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    context.Set<User>().Add(user);
                    await context.SaveChangesAsync(ct);

                    // Rol ataması
                    Role role;
                    // Role precedence: the admin flag comes first, then the warehouse flag only
                    // when the DEPO_PERSONEL role exists, otherwise sales representative. A row
                    // carrying both flags becomes a sales manager.
                    if (pl.IsAdmin)
                    {
                        role = satisMudurRole;
                        adminCount++;
                    }
                    else if (pl.IsDepo && depoPersonelRole != null)
                    {
                        role = depoPersonelRole;
                        depoCount++;
                    }
                    else
                    {
                        role = satisTemsilciRole;
                        temsilciCount++;
                    }

                    // ValidFrom is now and no end is set, giving one active role assignment per
                    // created user.
                    var userRole = new UserRole
                    {
                        UserId = user.Id,
                        RoleId = role.Id,
                        ValidFrom = DateTime.UtcNow,
                        IsActive = true,
                        CreatedDate = DateTime.UtcNow
                    };

                    context.Set<UserRole>().Add(userRole);
                    // If this second save throws, the user row from the first save is already
                    // stored, but its username has not yet been added to the set, and the catch
                    // clears the tracker.
                    await context.SaveChangesAsync(ct);

                    // Recorded only after both saves succeed.
                    existingUsernames.Add(username);
                    result.SuccessCount++;

                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = $"Kullanıcı oluşturuluyor: {pl.TrimmedName}",
                        TotalRecords = result.TotalRecords,
                        ProcessedRecords = processedCount,
                        CurrentItem = username
                    });
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Every failure is counted, but at most 100 messages are kept so Errors stays
                    // bounded on large sources. The inner message is preferred because EF wraps
                    // database errors in DbUpdateException.
                    result.FailedCount++;
                    var errMsg = ex.InnerException?.Message ?? ex.Message;
                    if (result.Errors.Count < 100)
                        result.Errors.Add($"Hata [{pl.TrimmedNum} - {pl.TrimmedName}]: {errMsg}");
                    // Clearing the change tracker drops the entity that failed to save, so the
                    // next row's SaveChangesAsync does not try it again. Without SkipErrors the
                    // exception is rethrown to the outer catch, which ends the whole run.
                    context.ChangeTracker.Clear();
                    if (!options.SkipErrors) throw;
                }
            }

            // Inserted at position 0 so the role summary is the first warning, ahead of the
            // TAB_USER warning added earlier.
            result.Warnings.Insert(0, $"Rol dağılımı: {adminCount} Satış Müdürü, {temsilciCount} Satış Temsilcisi, {depoCount} Depo Personeli");
            // Without SkipErrors any row failure has already been rethrown, so reaching here means
            // FailedCount is 0. With SkipErrors the run counts as successful even if some rows
            // failed.
            result.IsSuccess = result.FailedCount == 0 || options.SkipErrors;
        }
        catch (OperationCanceledException) { result.Errors.Add("İşlem iptal edildi."); }
        catch (Exception ex)
        {
            // Reached for rethrown row errors and for failures outside the loop, such as opening
            // the source or loading roles; the inner message is appended when there is one.
            result.IsSuccess = false;
            var inner = ex.InnerException?.Message;
            result.Errors.Add(inner != null
                ? $"Genel hata: {ex.Message} | Inner: {inner}"
                : $"Genel hata: {ex.Message}");
        }
        // Set on every path that reaches here, cancellation included.
        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Deletes migrated data across the whole target database in a fixed order and resets
    /// identities. Before the deletes it clears the partner mapping and saves image URLs through
    /// BackupImageUrlsAsync. The result's record counts are rows deleted, not tables.
    /// </summary>
    public async Task<MigrationResult> CleanExistingDataAsync(
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Veri Temizleme", StartTime = DateTime.Now };

        try
        {
            // Köprü dosyasını da sıfırla (migration yeniden yapılacağı için)
            _valretorCodeToPartnerId.Clear();
            // The in-memory code-to-partner map is cleared and the bridge file at BridgeFilePath
            // removed, so a later partner migration starts from an empty mapping. A failure to
            // delete the file is ignored and does not stop the cleanup.
            try { if (File.Exists(BridgeFilePath)) File.Delete(BridgeFilePath); } catch { }

            // One context serves every table, and no transaction is opened in this method, so
            // tables emptied before a failure stay emptied.
            await using var context = await _contextFactory.CreateDbContextAsync(ct);

            // Silinecek tablolar - bağımlılık sırasına göre (child → parent)
            // Transaction tabloları, detay tabloları, header tabloları, master veri
            var tables = new[]
            {
                // === CASH REGISTER & TRANSFER (child → parent) ===
                "dbo.CashTransactions",
                "dbo.PaymentReceipts",
                "dbo.Transfers",
                "dbo.CashRegisters",

                // === FİNANS & ÇEK (child → parent) ===
                "Finance.CheckHistories",
                "Finance.Checks",
                "Accounting.JournalEntryDetails",
                "Accounting.JournalEntries",
                "Finance.BankTransactions",
                "Finance.BankAccounts",
                "Finance.CurrentAccountTransactions",
                "Finance.CurrentAccountBalances",
                "Finance.CashFlowForecastDetails",
                "Finance.CashFlowForecasts",
                "Finance.CashFlowTransactions",
                "Finance.BudgetLines",
                "Finance.Budgets",
                "Finance.CashPositions",
                "Accounting.CostCenters",
                "Accounting.IntegrationRules",
                "Accounting.BudgetItems",
                "Accounting.LedgerTransactionLines",
                "Accounting.LedgerTransactions",
                "Accounting.AccountBalances",
                "Accounting.TrialBalanceSnapshotLines",
                "Accounting.TrialBalanceSnapshots",
                "Accounting.LedgerAccounts",
                "Accounting.AccountingPeriods",

                // === SATIŞ (child → parent) ===
                "Sales.SalesInvoiceDetails",
                "Sales.SalesInvoices",
                "Sales.DeliveryNoteDetails",
                "Sales.DeliveryNotes",
                "Sales.SalesReturnDetails",
                "Sales.SalesReturns",
                "Sales.SalesOrderDetails",
                "Sales.SalesOrders",

                // === SATIN ALMA (child → parent) ===
                "Purchasing.PurchaseInvoicePayments",
                "Purchasing.PurchaseInvoiceDetails",
                "Purchasing.PurchaseInvoices",
                "Purchasing.GoodsReceiptDetails",
                "Purchasing.GoodsReceipts",
                "Purchasing.PurchaseOrderDetails",
                "Purchasing.PurchaseOrders",

                // === PAKETLEME & STOK (child → parent) ===
                "dbo.PackagingOrderLines",
                "Quality.InspectionOrderDetails",
                "Quality.InspectionOrders",
                "Production.ProductionPlanDetails",
                "dbo.PackagingOrders",
                "Production.ProductionConsumptions",
                "Production.ProductionBatches",
                "dbo.ProductionOrderOutputs",
                "dbo.ProductionOrderLines",
                "Production.ProductionOrders",
                "Production.BOMProductionParameters",
                "Production.BOMOutputs",
                "Production.BOMDetails",
                "dbo.ProductionGroups",
                "Production.RoutingOperations",
                "Production.Routings",
                "Production.BillOfMaterials",
                "Warehouse.InventoryTransactions",
                "Warehouse.InventoryLots",
                "Warehouse.ShipmentDetails",
                "Warehouse.Shipments",
                "Warehouse.StockTransferDetails",
                "Warehouse.StockTransfers",
                "Warehouse.StockCountDetails",
                "Warehouse.StockCounts",
                "Warehouse.ProductionWarehouseHandoffs",

                // === MÜŞTERİ & FİYAT (child → parent) ===
                "Customer.CustomerDiscountExclusions",
                "Customer.CustomerDiscountTiers",
                "Customer.CustomerDiscounts",
                "MDM.PriceListItemHistories",
                "MDM.PriceListItems",
                "Customer.CustomerProductAssignments",
                "Customer.ProductListItems",
                "Customer.ProductLists",

                // === ÜRÜN MASTER (child → parent) ===
                "MDM.ProductAllergens",
                "dbo.ProductBarcodes",
                "dbo.ProductPackagings",
                "dbo.ProductCartons",
                "dbo.ProductCostDetails",
                "dbo.ProductCosts",
                "MDM.ProductNutritions",
                "MDM.ProductQualitySpecs",
                "MDM.ProductUnitConversions",
                "MDM.Products",
                "MDM.ProductCategories",

                // === OEE & ÜRETİM HATLARI ===
                "Production.OEERecords",
                "Production.WorkCenters",
                "Production.ProductionLines",

                // === DEPO & LOKASYON ===
                "MDM.WarehouseLocations",
                "MDM.Warehouses",

                // === MÜŞTERİ ALT BİLGİLERİ ===
                "Customer.CustomerCommunications",
                "Customer.CustomerNotes",
                "Customer.CustomerDocuments",
                "Customer.CustomerCreditLimits",
                "Customer.CustomerPaymentTerms",
                "Customer.CustomerContacts",
                "Customer.CustomerBankAccounts",
                "MDM.Addresses",
                "MDM.BusinessPartnerEInvoiceProfiles",

                // === SATIŞ & SATINALMA EK (child → parent) ===
                "Sales.SalesQuotationDetails",
                "Sales.SalesQuotations",
                "Purchasing.PurchaseRequisitionDetails",
                "Purchasing.PurchaseRequisitions",

                // === TEDARİKÇİ ALT (child → parent) ===
                "Supplier.SupplierBankAccounts",
                "Supplier.SupplierContacts",
                "Supplier.SupplierDocuments",
                "Supplier.SupplierNotes",
                "Supplier.SupplierPaymentTerms",
                "Supplier.SupplierCreditTerms",
                "Supplier.SupplierEvaluations",
                "Supplier.SupplierPerformanceScores",
                "Supplier.SupplierQualityRatings",
                "Supplier.SupplierPriceAgreements",

                // === İŞ ORTAĞI (child'lar önce, parent sonra) ===
                "MDM.BusinessPartners",

                // === HESAP PLANI & COĞRAFYA ===
                "Accounting.Accounts",
                "MDM.Districts",
                "MDM.Cities"
            };

            // Resim URL'lerini silmeden önce yedekle
            await this.BackupImageUrlsAsync(ct);

            // Sums rows removed across all tables; it becomes both TotalRecords and SuccessCount.
            int totalDeleted = 0;

            // Array order matters: children are deleted before parents, so rows that reference a
            // parent are gone first, as with Sales.SalesInvoiceDetails before Sales.SalesInvoices.
            // A new table placed too early makes its DELETE fail with a reference conflict.
            // Progress reports the index before each table, so it starts at 0 and never reaches
            // tables.Length.
            for (int i = 0; i < tables.Length; i++)
            {
                var table = tables[i];
                try
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = $"{table} temizleniyor...",
                        TotalRecords = tables.Length,
                        ProcessedRecords = i,
                        CurrentItem = table
                    });

                    // Önce tablonun varlığını kontrol et
                    var pkName = table.Split('.');
                    // Names are split on the dot and bracketed, so 'Sales.SalesOrders' becomes
                    // [Sales].[SalesOrders]; a name without exactly one dot is bracketed whole.
                    var qualifiedName = pkName.Length == 2 ? $"[{pkName[0]}].[{pkName[1]}]" : $"[{table}]";
                    
                    var existsSql = $"SELECT OBJECT_ID('{qualifiedName}') AS [Value]";
                    // OBJECT_ID returns NULL when no such object exists, so tables absent from
                    // this database are skipped quietly rather than reported.
                    var exists = await context.Database.SqlQueryRaw<int?>(existsSql).FirstOrDefaultAsync(ct);
                    
                    if (!exists.HasValue) continue;

                    // ExecuteSqlRawAsync returns the affected row count, which is added to the
                    // total.
                    var deleted = await context.Database.ExecuteSqlRawAsync($"DELETE FROM {qualifiedName}", ct);
                    // Next, DBCC CHECKIDENT with RESEED 0 restarts the identity counter, so the
                    // next insert into an emptied table that has held rows gets 1. Tables without
                    // an identity column raise an error there, and it is swallowed.
                    totalDeleted += deleted;
                    
                    // IDENTITY sıfırla
                    try { await context.Database.ExecuteSqlRawAsync($"DBCC CHECKIDENT('{qualifiedName}', RESEED, 0)", ct); } catch { }
                }
                catch (Exception innerEx) when (innerEx is not OperationCanceledException)
                {
                    // With SkipErrors a failing table becomes a warning and its rows are not
                    // counted; otherwise the exception ends the loop through the outer catch.
                    // Cancellation skips this filter and also lands in the outer catch.
                    result.Warnings.Add($"{table}: {innerEx.Message}");
                    if (!options.SkipErrors) throw;
                }
            }

            result.TotalRecords = totalDeleted;
            result.SuccessCount = totalDeleted;
            // Reported as success even when some tables produced warnings under SkipErrors.
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            // Any exception that escapes, cancellation included, marks the run failed, and tables
            // emptied before it stay empty.
            result.IsSuccess = false;
            result.Errors.Add($"Temizleme hatası: {ex.Message}");
        }

        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// A narrower cleanup covering only inventory movements, current-account entries, and sales and
    /// purchasing documents; master data, the partner mapping and image URLs are left alone. It
    /// uses the same per-table existence check, delete and reseed steps as CleanExistingDataAsync.
    /// </summary>
    public async Task<MigrationResult> CleanSalesDataAsync(
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Satış Verisi Temizleme", StartTime = DateTime.Now };
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            // Inventory and current-account tables come first, ahead of the sales and purchasing
            // documents, and each details table comes before its header.
            var tables = new[]
            {
                "Warehouse.InventoryTransactions",
                "Warehouse.InventoryLots",
                "Warehouse.ShipmentDetails",
                "Warehouse.Shipments",
                "Finance.CurrentAccountTransactions",
                "Finance.CurrentAccountBalances",
                "Sales.SalesInvoiceDetails",
                "Sales.SalesInvoices",
                "Sales.DeliveryNoteDetails",
                "Sales.DeliveryNotes",
                "Sales.SalesReturnDetails",
                "Sales.SalesReturns",
                "Sales.SalesOrderDetails",
                "Sales.SalesOrders",
                "Purchasing.PurchaseInvoicePayments",
                "Purchasing.PurchaseInvoiceDetails",
                "Purchasing.PurchaseInvoices",
                "Purchasing.GoodsReceiptDetails",
                "Purchasing.GoodsReceipts",
                "Purchasing.PurchaseOrderDetails",
                "Purchasing.PurchaseOrders"
            };

            int totalDeleted = 0;
            for (int i = 0; i < tables.Length; i++)
            {
                var table = tables[i];
                try
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = $"{table} temizleniyor...",
                        TotalRecords = tables.Length,
                        ProcessedRecords = i,
                        CurrentItem = table
                    });

                    var pkName = table.Split('.');
                    // Same bracketing rule as the full cleanup, so
                    // 'Finance.CurrentAccountBalances' becomes [Finance].[CurrentAccountBalances].
                    var qualifiedName = pkName.Length == 2 ? $"[{pkName[0]}].[{pkName[1]}]" : $"[{table}]";
                    
                    var existsSql = $"SELECT OBJECT_ID('{qualifiedName}') AS [Value]";
                    var exists = await context.Database.SqlQueryRaw<int?>(existsSql).FirstOrDefaultAsync(ct);
                    
                    // A NULL OBJECT_ID skips the table without a warning.
                    if (!exists.HasValue) continue;

                    var deleted = await context.Database.ExecuteSqlRawAsync($"DELETE FROM {qualifiedName}", ct);
                    totalDeleted += deleted;
                    
                    // Restarts the identity counter; tables without one make this throw, and the
                    // error is ignored.
                    try { await context.Database.ExecuteSqlRawAsync($"DBCC CHECKIDENT('{qualifiedName}', RESEED, 0)", ct); } catch { }
                }
                catch (Exception innerEx) when (innerEx is not OperationCanceledException)
                {
                    // Under SkipErrors the table's rows are left out of the total and the loop
                    // goes on with the next table.
                    result.Warnings.Add($"{table}: {innerEx.Message}");
                    if (!options.SkipErrors) throw;
                }
            }
            result.TotalRecords = totalDeleted;
            result.SuccessCount = totalDeleted;
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            // Cancellation also arrives here, because the inner filter lets it pass.
            result.IsSuccess = false;
            result.Errors.Add($"Satış verisi temizleme hatası: {ex.Message}");
        }
        result.EndTime = DateTime.Now;
        return result;
    }

    /// <summary>
    /// Removes products and the listed tables that may reference them, from sales and purchasing
    /// documents down to categories, after saving image URLs through BackupImageUrlsAsync.
    /// Partners, warehouses and accounting data are not in its list.
    /// </summary>
    public async Task<MigrationResult> CleanProductRelatedDataAsync(
        MigrationOptions options,
        IProgress<MigrationProgress>? progress = null, CancellationToken ct = default)
    {
        var result = new MigrationResult { Module = "Ürün Veri Temizleme", StartTime = DateTime.Now };
        try
        {
            await using var context = await _contextFactory.CreateDbContextAsync(ct);
            
            // Ordered children first: documents and production records come before bills of
            // materials, price lists and product sub-tables, and MDM.Products is followed only by
            // MDM.ProductCategories.
            var tables = new[]
            {
                // Child tables first
                "Sales.SalesInvoiceDetails",
                "Sales.SalesInvoices",
                "Sales.DeliveryNoteDetails",
                "Sales.DeliveryNotes",
                "Sales.SalesReturnDetails",
                "Sales.SalesReturns",
                "Sales.SalesOrderDetails",
                "Sales.SalesOrders",
                "Purchasing.PurchaseInvoicePayments",
                "Purchasing.PurchaseInvoiceDetails",
                "Purchasing.PurchaseInvoices",
                "Purchasing.GoodsReceiptDetails",
                "Purchasing.GoodsReceipts",
                "Purchasing.PurchaseOrderDetails",
                "Purchasing.PurchaseOrders",
                "dbo.PackagingOrderLines",
                "Quality.InspectionOrders",
                "Production.ProductionPlanDetails",
                "dbo.PackagingOrders",
                "Production.ProductionConsumptions",
                "Production.ProductionBatches",
                "dbo.ProductionOrderOutputs",
                "dbo.ProductionOrderLines",
                "Production.ProductionOrders",
                "Production.BOMProductionParameters",
                "Production.BOMOutputs",
                "Production.BOMDetails",
                "Production.BillOfMaterials",
                "Warehouse.InventoryTransactions",
                "Warehouse.InventoryLots",
                "Warehouse.ShipmentDetails",
                "Warehouse.Shipments",
                "Warehouse.StockTransferDetails",
                "Warehouse.StockTransfers",
                "Warehouse.StockCountDetails",
                "Warehouse.StockCounts",
                "Warehouse.ProductionWarehouseHandoffs",
                "Quality.QualityInspections",
                "Quality.InspectionPlans",
                "MDM.PriceListItemHistories",
                "MDM.PriceListItems",
                "Customer.CustomerDiscountExclusions",
                "Customer.CustomerDiscountTiers",
                "Customer.CustomerDiscounts",
                "Customer.CustomerProductAssignments",
                "Customer.ProductListItems",
                "Customer.ProductLists",
                "dbo.OperationProcedures",
                "MDM.ProductAllergens",
                "dbo.ProductBarcodes",
                "dbo.ProductPackagings",
                "dbo.ProductCartons",
                "dbo.ProductCostDetails",
                "dbo.ProductCosts",
                "MDM.ProductNutritions",
                "MDM.ProductQualitySpecs",
                "MDM.ProductUnitConversions",
                "MDM.Products",
                "MDM.ProductCategories"
            };

            // Resim URL'lerini önce koru
            await this.BackupImageUrlsAsync(ct);

            int totalDeleted = 0;
            for (int i = 0; i < tables.Length; i++)
            {
                var table = tables[i];
                try
                {
                    progress?.Report(new MigrationProgress
                    {
                        Module = result.Module,
                        CurrentOperation = $"{table} temizleniyor...",
                        TotalRecords = tables.Length,
                        ProcessedRecords = i,
                        CurrentItem = table
                    });

                    var pkName = table.Split('.');
                    // Builds the bracketed two-part name as in the other cleaners.
                    var qualifiedName = pkName.Length == 2 ? $"[{pkName[0]}].[{pkName[1]}]" : $"[{table}]";
                    
                    // The DELETE runs directly, with no OBJECT_ID step, so a table missing from
                    // the database raises an error that the catch below turns into a warning or,
                    // without SkipErrors, a failed run.
                    var deleted = await context.Database.ExecuteSqlRawAsync($"DELETE FROM {qualifiedName}", ct);
                    totalDeleted += deleted;
                    
                    // Same identity reset as the other cleaners, with its errors ignored.
                    try { await context.Database.ExecuteSqlRawAsync($"DBCC CHECKIDENT('{qualifiedName}', RESEED, 0)", ct); } catch { }
                }
                catch (Exception innerEx) when (innerEx is not OperationCanceledException)
                {
                    result.Warnings.Add($"{table}: {innerEx.Message}");
                    if (!options.SkipErrors) throw;
                }
            }
            // Counts rows, not tables, as in the other cleaners.
            result.TotalRecords = totalDeleted;
            result.SuccessCount = totalDeleted;
            result.IsSuccess = true;
        }
        catch (Exception ex)
        {
            result.IsSuccess = false;
            result.Errors.Add($"Ürün temizleme hatası: {ex.Message}");
        }
        result.EndTime = DateTime.Now;
        return result;
    }
}
