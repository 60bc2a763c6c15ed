/*
 * Brings a SQL Server sales database up to the expected schema by sending guarded DDL batches
 * through an executor that the caller supplies. ApplyAsync awaits six steps in a fixed order. Each
 * step wraps its statements in try/catch, logs any failure and returns, so a failing step never
 * stops the later ones. Each statement first checks for existing objects or conflicting data, so a
 * rerun is a no-op, and an index that existing data blocks is skipped without a log entry. Two
 * steps also delete rows older than 30 days on every run.
 */
using System;
using System.Threading.Tasks;

namespace CYRIVIA.Infrastructure.Data;

/// <summary>
/// Satışın veri bütünlüğü ve stok doğruluğu için merkezi şema evrimi (SQL Server).
/// Burada yalnız geriye dönük uyumlu, idempotent DDL vardır.
/// </summary>
public static class SchemaEvolutionSales
{
    public static async Task ApplyAsync(Func<string, Task> runDdl, Action<string>? log = null)
    {
        // No exception leaves these calls, so ApplyAsync completes even when every step fails;
        // only the log shows what was applied.
        await SalesOrderReservationsAsync(runDdl, log);
        await BelgeNumarasiTekilligiAsync(runDdl, log);
        await StokGorunurlukIndexiAsync(runDdl, log);
        await ApiOturumVeIdempotensAsync(runDdl, log);
        await IstemciIslemAnahtariAsync(runDdl, log);
        await BelgeNumarasiSayaciAsync(runDdl, log);
    }

    /// <summary>Belge numaralarını önek bazında sıradan üretmek için sayaç tablosu.</summary>
    private static async Task BelgeNumarasiSayaciAsync(Func<string, Task> runDdl, Action<string>? log)
    {
        // Only the table is created here. Prefix is the primary key, so each prefix holds exactly
        // one NextValue row, and ModifiedDate defaults to the UTC time of insert.
        try
        {
            await runDdl(
                "IF NOT EXISTS (SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.name = 'NumberSequences' AND s.name = 'System') " +
                "CREATE TABLE [System].[NumberSequences] ([Prefix] NVARCHAR(40) NOT NULL PRIMARY KEY, [NextValue] INT NOT NULL, [ModifiedDate] DATETIME2 NOT NULL CONSTRAINT [DF_NumberSequences_Modified] DEFAULT SYSUTCDATETIME());");
        }
        catch (Exception ex) { log?.Invoke("[ŞEMA-SATIŞ] NumberSequences DDL: " + ex.Message); }
    }

    /// <summary>
    /// İstemcinin ürettiği işlem anahtarıyla aynı siparişin iki kez oluşturulmasını engeller.
    /// Mevcut siparişlerde NULL kalır.
    /// </summary>
    private static async Task IstemciIslemAnahtariAsync(Func<string, Task> runDdl, Action<string>? log)
    {
        // Both statements share one try, so a failure while adding the column also skips the
        // index.
        try
        {
            await runDdl(
                "IF OBJECT_ID(N'[Sales].[SalesOrders]','U') IS NOT NULL " +
                "AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Sales' AND TABLE_NAME = 'SalesOrders' AND COLUMN_NAME = 'ClientOperationKey') " +
                "ALTER TABLE [Sales].[SalesOrders] ADD [ClientOperationKey] NVARCHAR(160) NULL;");
            // Runs as its own batch and only once the column exists. The index is filtered to
            // non-NULL keys, so any number of older orders can keep NULL while every non-NULL key
            // must be unique. If live data already repeats a key, the index is not created.
            await runDdl(
                "IF OBJECT_ID(N'[Sales].[SalesOrders]','U') IS NOT NULL " +
                "AND EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Sales' AND TABLE_NAME = 'SalesOrders' AND COLUMN_NAME = 'ClientOperationKey') " +
                "AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_SalesOrders_ClientOperationKey') " +
                "AND NOT EXISTS (SELECT 1 FROM [Sales].[SalesOrders] WHERE [ClientOperationKey] IS NOT NULL " +
                "GROUP BY [ClientOperationKey] HAVING COUNT(*) > 1) " +
                "CREATE UNIQUE INDEX [UX_SalesOrders_ClientOperationKey] ON [Sales].[SalesOrders]([ClientOperationKey]) WHERE [ClientOperationKey] IS NOT NULL;");
        }
        catch (Exception ex) { log?.Invoke("[ŞEMA-SATIŞ] ClientOperationKey DDL: " + ex.Message); }
    }

    /// <summary>
    /// Yenileme anahtarları ve API idempotens kayıtları için tablolar ve indeksler;
    /// 30 günden eski kayıtlar her çalıştırmada temizlenir.
    /// </summary>
    private static async Task ApiOturumVeIdempotensAsync(Func<string, Task> runDdl, Action<string>? log)
    {
        // All seven statements share one try, so the first failure skips the rest. For example, if
        // the TokenHash index fails, the ApiIdempotency table is not created on that run.
        try
        {
            await runDdl(
                "IF NOT EXISTS (SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.name = 'RefreshTokens' AND s.name = 'System') " +
                "CREATE TABLE [System].[RefreshTokens] ([Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [UserId] INT NOT NULL, [TokenHash] NVARCHAR(64) NOT NULL, [DeviceKey] NVARCHAR(64) NULL, [IpAddress] NVARCHAR(45) NULL, [PreviousTokenId] INT NULL, [CreatedAt] DATETIME2 NOT NULL CONSTRAINT [DF_RefreshTokens_Created] DEFAULT SYSUTCDATETIME(), [ExpiresAt] DATETIME2 NOT NULL, [RevokedAt] DATETIME2 NULL);");
            // Each TokenHash may appear in only one row. If duplicates already exist, the index is
            // skipped and the duplicates remain.
            await runDdl(
                "IF OBJECT_ID(N'[System].[RefreshTokens]','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_RefreshTokens_TokenHash') " +
                "AND NOT EXISTS (SELECT 1 FROM [System].[RefreshTokens] GROUP BY [TokenHash] HAVING COUNT(*) > 1) " +
                "CREATE UNIQUE INDEX [UX_RefreshTokens_TokenHash] ON [System].[RefreshTokens]([TokenHash]);");
            // UserId and DeviceKey are the keys and ExpiresAt and RevokedAt are included, so
            // lookups by user and device read those dates from the index alone.
            await runDdl(
                "IF OBJECT_ID(N'[System].[RefreshTokens]','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_RefreshTokens_UserDevice') " +
                "CREATE INDEX [IX_RefreshTokens_UserDevice] ON [System].[RefreshTokens]([UserId],[DeviceKey]) INCLUDE ([ExpiresAt],[RevokedAt]);");
            // Purges by expiry. A token whose ExpiresAt is 31 days before the run is deleted,
            // while one that expired 29 days ago is kept, whether or not it was revoked.
            await runDdl(
                "IF OBJECT_ID(N'[System].[RefreshTokens]','U') IS NOT NULL DELETE FROM [System].[RefreshTokens] WHERE [ExpiresAt] < DATEADD(DAY, -30, SYSUTCDATETIME());");
            await runDdl(
                "IF NOT EXISTS (SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id WHERE t.name = 'ApiIdempotency' AND s.name = 'System') " +
                "CREATE TABLE [System].[ApiIdempotency] ([Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [IdempotencyKey] NVARCHAR(160) NOT NULL, [Endpoint] NVARCHAR(120) NOT NULL, [RequestHash] NVARCHAR(64) NOT NULL, [ResponseJson] NVARCHAR(MAX) NULL, [CreatedEntityId] INT NULL, [UserId] INT NULL, [Status] TINYINT NOT NULL CONSTRAINT [DF_ApiIdempotency_Status] DEFAULT 0, [CreatedDate] DATETIME2 NOT NULL CONSTRAINT [DF_ApiIdempotency_Created] DEFAULT SYSUTCDATETIME(), [CompletedDate] DATETIME2 NULL);");
            // Uniqueness is on IdempotencyKey alone, not per Endpoint or UserId, so the same key
            // cannot be stored for two endpoints.
            await runDdl(
                "IF OBJECT_ID(N'[System].[ApiIdempotency]','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_ApiIdempotency_Key') " +
                "AND NOT EXISTS (SELECT 1 FROM [System].[ApiIdempotency] GROUP BY [IdempotencyKey] HAVING COUNT(*) > 1) " +
                "CREATE UNIQUE INDEX [UX_ApiIdempotency_Key] ON [System].[ApiIdempotency]([IdempotencyKey]);");
            // Unlike tokens, idempotency rows are purged by CreatedDate, whatever their Status or
            // CompletedDate.
            await runDdl(
                "IF OBJECT_ID(N'[System].[ApiIdempotency]','U') IS NOT NULL DELETE FROM [System].[ApiIdempotency] WHERE [CreatedDate] < DATEADD(DAY, -30, SYSUTCDATETIME());");
        }
        catch (Exception ex) { log?.Invoke("[ŞEMA-SATIŞ] API oturum/idempotens DDL: " + ex.Message); }
    }

    /// <summary>
    /// ReleasedQuantity defaults to 0 and ReleasedDate to NULL, so a newly inserted reservation
    /// counts as open for both filtered indexes below.
    /// </summary>
    private static async Task SalesOrderReservationsAsync(Func<string, Task> runDdl, Action<string>? log)
    {
        try
        {
            await runDdl(
                "IF NOT EXISTS (SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id " +
                "WHERE t.name = 'SalesOrderReservations' AND s.name = 'Sales') " +
                "CREATE TABLE [Sales].[SalesOrderReservations] ([Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY, [SalesOrderId] INT NOT NULL, [SalesOrderDetailId] INT NOT NULL, [InventoryLotId] INT NOT NULL, [LotUnitId] INT NULL, [Quantity] DECIMAL(18,4) NOT NULL, [ReleasedQuantity] DECIMAL(18,4) NOT NULL CONSTRAINT [DF_SalesOrderReservations_Released] DEFAULT 0, [CreatedDate] DATETIME2 NOT NULL CONSTRAINT [DF_SalesOrderReservations_Created] DEFAULT SYSUTCDATETIME(), [CreatedBy] INT NULL, [ReleasedDate] DATETIME2 NULL, [ReleaseReason] NVARCHAR(40) NULL);");
            await runDdl(
                "IF OBJECT_ID(N'[Sales].[SalesOrderReservations]','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SalesOrderReservations_Order') " +
                "CREATE INDEX [IX_SalesOrderReservations_Order] ON [Sales].[SalesOrderReservations]([SalesOrderId]);");
            // Indexes only open reservations (no ReleasedDate) per lot. It also includes the
            // order, line and quantity columns, so reads of open reservations by lot stay in the
            // index.
            await runDdl(
                "IF OBJECT_ID(N'[Sales].[SalesOrderReservations]','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_SalesOrderReservations_LotOpen') " +
                "CREATE INDEX [IX_SalesOrderReservations_LotOpen] ON [Sales].[SalesOrderReservations]([InventoryLotId]) INCLUDE ([SalesOrderId],[SalesOrderDetailId],[Quantity],[ReleasedQuantity]) WHERE [ReleasedDate] IS NULL;");
            await runDdl(
                "IF OBJECT_ID(N'[Sales].[SalesOrderReservations]','U') IS NOT NULL AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_SalesOrderReservations_OpenLineLot') " +
                "AND NOT EXISTS (SELECT 1 FROM [Sales].[SalesOrderReservations] WHERE [ReleasedDate] IS NULL " +
                "  GROUP BY [SalesOrderDetailId],[InventoryLotId] HAVING COUNT(*) > 1) " +
                "CREATE UNIQUE INDEX [UX_SalesOrderReservations_OpenLineLot] ON [Sales].[SalesOrderReservations]([SalesOrderDetailId],[InventoryLotId]) WHERE [ReleasedDate] IS NULL;");
        }
        catch (Exception ex) { log?.Invoke("[ŞEMA-SATIŞ] SalesOrderReservations DDL: " + ex.Message); }
    }

    private static async Task BelgeNumarasiTekilligiAsync(Func<string, Task> runDdl, Action<string>? log)
    {
        // Each tuple holds the schema, table, number column, index name and target length; all
        // four use 50.
        var alanlar = new[]
        {
            ("Sales", "SalesOrders", "OrderNumber", "UX_SalesOrders_OrderNumber", 50),
            ("Sales", "SalesQuotations", "QuotationNumber", "UX_SalesQuotations_QuotationNumber", 50),
            ("dbo", "PaymentReceipts", "ReceiptNumber", "UX_PaymentReceipts_ReceiptNumber", 50),
            ("dbo", "DispatchLists", "DispatchNumber", "UX_DispatchLists_DispatchNumber", 50)
        };

        foreach (var (schema, table, column, indexName, maxLength) in alanlar)
        {
            // The try wraps each tuple separately, so a failure on one table is logged and the
            // loop goes on to the next.
            try
            {
                // Narrows an NVARCHAR(MAX) column, which reports length -1, to NVARCHAR(50) NOT
                // NULL only when no value exceeds 50 characters. A 51-character value leaves the
                // column at MAX. A NULL value makes the ALTER fail, which also skips this tuple's
                // index.
                await runDdl(
                    $"IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='{schema}' " +
                    $"  AND TABLE_NAME='{table}' AND COLUMN_NAME='{column}' AND CHARACTER_MAXIMUM_LENGTH = -1) " +
                    $"AND NOT EXISTS (SELECT 1 FROM [{schema}].[{table}] WHERE LEN([{column}]) > {maxLength}) " +
                    $"ALTER TABLE [{schema}].[{table}] ALTER COLUMN [{column}] NVARCHAR({maxLength}) NOT NULL;");

                // Runs only once the column is no longer MAX, since a MAX column cannot be an
                // index key. Uniqueness covers rows with IsDeleted = 0 and a non-NULL number, so
                // soft-deleted rows may reuse a number. Duplicate live numbers leave the index
                // uncreated.
                await runDdl(
                    $"IF OBJECT_ID(N'[{schema}].[{table}]','U') IS NOT NULL " +
                    $"AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = '{indexName}') " +
                    $"AND NOT EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA='{schema}' " +
                    $"  AND TABLE_NAME='{table}' AND COLUMN_NAME='{column}' AND CHARACTER_MAXIMUM_LENGTH = -1) " +
                    $"AND NOT EXISTS (SELECT 1 FROM [{schema}].[{table}] WHERE [IsDeleted] = 0 AND [{column}] IS NOT NULL " +
                    $"  GROUP BY [{column}] HAVING COUNT(*) > 1) " +
                    $"CREATE UNIQUE INDEX [{indexName}] ON [{schema}].[{table}]([{column}]) WHERE [IsDeleted] = 0 AND [{column}] IS NOT NULL;");
            }
            catch (Exception ex)
            {
                log?.Invoke($"[ŞEMA-SATIŞ] {schema}.{table}.{column} tekillik DDL: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Satılabilir stok sorguları için ürün/depo/kalite durumuna göre filtreli indeks.
    /// INCLUDE'lar bu dar filtreli indeksi aynı zamanda kapsayan indeks yapar.
    /// </summary>
    private static async Task StokGorunurlukIndexiAsync(Func<string, Task> runDdl, Action<string>? log)
    {
        try
        {
            // The keys are ProductId, WarehouseId and QualityStatus, and the index is filtered to
            // lots with IsActive = 1 and IsDeleted = 0. Queries on those keys can read quantities,
            // dates, unit, lot, location and cost from the INCLUDE list without a table lookup.
            await runDdl(
                "IF OBJECT_ID(N'[Warehouse].[InventoryLots]','U') IS NOT NULL " +
                "AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_InventoryLots_Product_Wh_Sellable') " +
                "CREATE INDEX [IX_InventoryLots_Product_Wh_Sellable] ON [Warehouse].[InventoryLots]([ProductId],[WarehouseId],[QualityStatus]) " +
                "INCLUDE ([AvailableQuantity],[ReservedQuantity],[Quantity],[ExpiryDate],[ManufacturingDate],[UnitId],[LotNumber],[LocationId],[UnitCost]) " +
                "WHERE [IsActive] = 1 AND [IsDeleted] = 0;");
        }
        catch (Exception ex) { log?.Invoke("[ŞEMA-SATIŞ] InventoryLots stok görünürlük index'i: " + ex.Message); }
    }
}
