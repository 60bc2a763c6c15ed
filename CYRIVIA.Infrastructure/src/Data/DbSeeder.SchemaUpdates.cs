/*
 * Brings an existing SQL Server database up to the schema the application expects by building an
 * ordered list of labelled T-SQL batches and running them one by one. Each batch checks catalog
 * views (sys.columns, sys.indexes, sys.foreign_keys, sys.schemas, INFORMATION_SCHEMA, OBJECT_ID)
 * before it adds a column, table, schema, index or foreign key, and a few batches repair data in
 * place. Before any batch runs, SchemaFastPath loads the current catalog once, and CanSkip may
 * bypass a batch. The remaining batches go through the EF Core context's ExecuteSqlRawAsync, and a
 * failing batch is logged without stopping the others. After the loop, NULL currency references
 * are filled with the TRY currency, and three critical columns are verified, with a fallback set
 * of batches that adds them if the check raises an error.
 */
using Microsoft.EntityFrameworkCore;
using System.Diagnostics;

namespace CYRIVIA.Infrastructure.Data;

public partial class DbSeeder
{

    /// <summary>
    /// Safe ALTER TABLE for columns that might not exist yet.
    /// </summary>
    private async Task ApplySchemaUpdatesAsync()
    {
        // Nothing touches the database while the list is being built, because each entry is only a
        // label plus SQL text. List order is execution order, so an entry that depends on another
        // (a foreign key on a new column, a table in a new schema, an index on a new table) must
        // be added after it.
        Console.WriteLine("[SEEDER] Checking for schema updates...");

        // Collect all updates into a list, then execute each one, skipping those already applied.
        // Each item: (label, sql). Consolidated SQL uses IF NOT EXISTS guards internally,
        // so duplicate runs are safe and no-ops.
        var updates = new List<(string label, string sql)>();

        // === Warehouses: new location columns ===
        var warehouseCols = new Dictionary<string, string>
        {
            { "Floor", "INT NULL" },
            { "Aisle", "NVARCHAR(10) NULL" },
            { "RackNumber", "INT NULL" },
            { "Level", "INT NULL" },
            { "Position", "INT NULL" },
            { "LocationType", "NVARCHAR(50) NULL" },
            { "Zone", "NVARCHAR(50) NULL" },
            { "MaxWeight", "DECIMAL(18,2) NULL" },
            { "IsOccupied", "BIT NOT NULL DEFAULT 0" },
            { "Temperature", "NVARCHAR(50) NULL" },
            { "WidthCm", "DECIMAL(18,2) NULL" },
            { "DepthCm", "DECIMAL(18,2) NULL" },
            { "HeightCm", "DECIMAL(18,2) NULL" },
            { "DepthPosition", "INT NULL" }
        };
        // The table is created only when OBJECT_ID finds nothing, so an existing table is left as
        // it is even if its columns differ. The [Warehouse] schema is not created anywhere in this
        // list; if it is absent, CREATE TABLE fails, and the loop logs the failure and continues.
        updates.Add(("Warehouse.LocationMovements", @"
            IF OBJECT_ID('[Warehouse].[LocationMovements]') IS NULL
            CREATE TABLE [Warehouse].[LocationMovements] (
                [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                [InventoryLotId] INT NOT NULL,
                [ProductId] INT NOT NULL,
                [FromLocationId] INT NULL,
                [ToLocationId] INT NOT NULL,
                [Quantity] DECIMAL(18,4) NOT NULL,
                [MovedBy] NVARCHAR(100) NULL,
                [Source] NVARCHAR(20) NULL,
                [CreatedAt] DATETIME2 NOT NULL CONSTRAINT [DF_LocationMovements_CreatedAt] DEFAULT SYSDATETIME());"));
        // Adds one guarded ADD entry per dictionary pair, and the label carries the column name so
        // a failure log points at the exact column. For a NOT NULL DEFAULT 0 column such as
        // IsOccupied, SQL Server fills existing rows with 0 when the column is added, which is
        // what lets NOT NULL pass on a populated table.
        foreach (var (col, type) in warehouseCols)
        {
            // If [MDM].[WarehouseLocations] does not exist, OBJECT_ID returns NULL, the NOT EXISTS
            // guard is true and the ALTER fails; that error is caught per entry in the loop below.
            // The type text from the dictionary is spliced in verbatim, so it must be a valid
            // T-SQL column definition.
            updates.Add(($"WarehouseLocations.{col}", $@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[WarehouseLocations]') AND name = '{col}')
                BEGIN
                    ALTER TABLE [MDM].[WarehouseLocations] ADD [{col}] {type};
                END"));
        }

        // LocationCode: NVARCHAR(max) → NVARCHAR(50), LocationName: NVARCHAR(max) → NVARCHAR(200).
        // The ALTER runs only when no existing value is longer than the new size.
        updates.Add(("WarehouseLocations.LocationCode -> NVARCHAR(50)", @"
            IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                       WHERE TABLE_SCHEMA = 'MDM' AND TABLE_NAME = 'WarehouseLocations'
                         AND COLUMN_NAME = 'LocationCode' AND CHARACTER_MAXIMUM_LENGTH = -1)
               AND NOT EXISTS (SELECT 1 FROM [MDM].[WarehouseLocations] WHERE LEN([LocationCode]) > 50)
            BEGIN
                ALTER TABLE [MDM].[WarehouseLocations] ALTER COLUMN [LocationCode] NVARCHAR(50) NOT NULL;
            END"));
        // This follows the same pattern as LocationCode: CHARACTER_MAXIMUM_LENGTH is -1 only for
        // NVARCHAR(max), so once the column is narrowed, the first guard is false and the batch
        // does nothing. A single stored name of 201 characters keeps the column at max on every
        // run. LEN of NULL is NULL, so NULL values never block the check, but the LocationCode
        // ALTER sets NOT NULL and fails if any code is NULL. The unique index entry after this
        // relies on the order: it needs a length between 1 and 450, so while LocationCode is still
        // -1, the index is skipped without error.
        updates.Add(("WarehouseLocations.LocationName -> NVARCHAR(200)", @"
            IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                       WHERE TABLE_SCHEMA = 'MDM' AND TABLE_NAME = 'WarehouseLocations'
                         AND COLUMN_NAME = 'LocationName' AND CHARACTER_MAXIMUM_LENGTH = -1)
               AND NOT EXISTS (SELECT 1 FROM [MDM].[WarehouseLocations] WHERE LEN([LocationName]) > 200)
            BEGIN
                ALTER TABLE [MDM].[WarehouseLocations] ALTER COLUMN [LocationName] NVARCHAR(200) NULL;
            END"));

        // Filtered-unique index: aynı depoda aynı LocationCode birden fazla kez (soft-deleted
        // hariç) bulunamaz. Kolon NVARCHAR(max) iken indeks oluşturulamadığı için sadece
        // boyut daraltıldıktan sonra ekleniyor; `LocationCode` boyut < 450 garantisi var.
        updates.Add(("UX_WarehouseLocations_Wh_Code", @"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'UX_WarehouseLocations_Wh_Code'
                           AND object_id = OBJECT_ID('[MDM].[WarehouseLocations]'))
               AND EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS
                           WHERE TABLE_SCHEMA = 'MDM' AND TABLE_NAME = 'WarehouseLocations'
                             AND COLUMN_NAME = 'LocationCode' AND CHARACTER_MAXIMUM_LENGTH BETWEEN 1 AND 450)
               AND NOT EXISTS (SELECT 1 FROM [MDM].[WarehouseLocations] WHERE [IsDeleted] = 0
                               GROUP BY [WarehouseId], [LocationCode] HAVING COUNT(*) > 1)
            BEGIN
                CREATE UNIQUE INDEX [UX_WarehouseLocations_Wh_Code]
                    ON [MDM].[WarehouseLocations] ([WarehouseId], [LocationCode])
                    WHERE [IsDeleted] = 0;
            END"));

        // === InspectionOrders ===
        var inspOrderCols = new Dictionary<string, string>
        {
            { "GoodsReceiptId", "INT NULL" }, { "GoodsReceiptDetailId", "INT NULL" }
        };
        // Both link columns are nullable INT, and no foreign key is added for them here, so
        // existing inspection orders get NULL and no referential check applies.
        foreach (var (col, type) in inspOrderCols)
        {
            // Uses the same guarded ADD as the warehouse columns, against
            // [Quality].[InspectionOrders]. On a rerun, sys.columns already lists the column and
            // the batch changes nothing.
            updates.Add(($"InspectionOrders.{col}", $@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Quality].[InspectionOrders]') AND name = '{col}')
                BEGIN
                    ALTER TABLE [Quality].[InspectionOrders] ADD [{col}] {type};
                END"));
        }

        // === PurchaseOrderDetails ===
        var poDetailCols = new Dictionary<string, string>
        {
            { "SupplierLotNumber", "NVARCHAR(100) NULL" }, { "InternalLotNumber", "NVARCHAR(100) NULL" },
            { "ManufacturingDate", "DATETIME2 NULL" }, { "ExpiryDate", "DATETIME2 NULL" }
        };
        // All four lot and date columns are nullable, so adding them to a populated table needs no
        // default, and existing order lines read NULL until written.
        foreach (var (col, type) in poDetailCols)
        {
            // Each column gets its own entry and label, so one failing ADD does not prevent the
            // other three.
            updates.Add(($"PurchaseOrderDetails.{col}", $@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Purchasing].[PurchaseOrderDetails]') AND name = '{col}')
                BEGIN
                    ALTER TABLE [Purchasing].[PurchaseOrderDetails] ADD [{col}] {type};
                END"));
        }

        // === GoodsReceiptDetails.Condition* — product condition capture at receipt ===
        var grDetailCols = new Dictionary<string, string>
        {
            { "ConditionCode", "NVARCHAR(30) NULL" }, { "ConditionNote", "NVARCHAR(500) NULL" },
            { "ConditionBy", "INT NULL" }, { "ConditionAt", "DATETIME2 NULL" }
        };
        // ConditionBy is a plain nullable INT with no foreign key created in this list, and
        // ConditionAt is DATETIME2 with no default, so both stay NULL on existing receipt lines.
        foreach (var (col, type) in grDetailCols)
        {
            // Uses the same sys.columns guard on [Purchasing].[GoodsReceiptDetails]. If that table
            // is missing, each of the four entries fails and is logged separately.
            updates.Add(($"GoodsReceiptDetails.{col}", $@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Purchasing].[GoodsReceiptDetails]') AND name = '{col}')
                BEGIN
                    ALTER TABLE [Purchasing].[GoodsReceiptDetails] ADD [{col}] {type};
                END"));
        }

        // === GoodsReceipts.ExtraTrailerPlates — multi-plate shipment support ===
        updates.Add(("GoodsReceipts.ExtraTrailerPlates", @"
            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Purchasing].[GoodsReceipts]') AND name = 'ExtraTrailerPlates')
            BEGIN
                ALTER TABLE [Purchasing].[GoodsReceipts] ADD [ExtraTrailerPlates] NVARCHAR(200) NULL;
            END"));

        // === Product.MinAcceptShelfLifeDays — kabul için minimum raf ömrü (gün) ===
        updates.Add(("Products.MinAcceptShelfLifeDays", @"
            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[Products]') AND name = 'MinAcceptShelfLifeDays')
            BEGIN
                ALTER TABLE [MDM].[Products] ADD [MinAcceptShelfLifeDays] INT NULL;
            END"));

        // === PriceList: new columns for validity, customer filter, base price list ===
        var priceListCols = new Dictionary<string, string>
        {
            { "CustomerTypeFilter", "NVARCHAR(MAX) NULL" },
            { "BasePriceListId", "INT NULL" },
            { "PriceAdjustmentPercent", "DECIMAL(18,4) NULL" },
            { "IsTaxInclusive", "BIT NOT NULL DEFAULT 0" }
        };
        // IsTaxInclusive is the only NOT NULL column here, so existing price lists get 0 through
        // its default. BasePriceListId is added as a bare INT, and its self-referencing foreign
        // key is a later list entry.
        foreach (var (col, type) in priceListCols)
        {
            // If the BasePriceListId ADD fails, the foreign key entry that follows finds no column
            // through its EXISTS guard and does nothing instead of raising an error.
            // PriceListItems.TaxId and its FK entry are paired the same way.
            updates.Add(($"PriceLists.{col}", $@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceLists]') AND name = '{col}')
                BEGIN
                    ALTER TABLE [MDM].[PriceLists] ADD [{col}] {type};
                END"));
        }

        // === PriceList: BasePriceListId FK (separate from column creation for safety) ===
        updates.Add(("PriceLists.BasePriceListId_FK", @"
            IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_PriceLists_PriceLists_BasePriceListId')
            AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceLists]') AND name = 'BasePriceListId')
            BEGIN
                ALTER TABLE [MDM].[PriceLists] ADD CONSTRAINT [FK_PriceLists_PriceLists_BasePriceListId]
                    FOREIGN KEY ([BasePriceListId]) REFERENCES [MDM].[PriceLists]([Id]);
            END"));

        // === PriceListItem: per-product tax override column ===
        updates.Add(("PriceListItems.TaxId", @"
            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceListItems]') AND name = 'TaxId')
            BEGIN
                ALTER TABLE [MDM].[PriceListItems] ADD [TaxId] INT NULL;
            END"));

        // === PriceListItem: TaxId FK ===
        updates.Add(("PriceListItems.TaxId_FK", @"
            IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_PriceListItems_Taxes_TaxId')
            AND EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceListItems]') AND name = 'TaxId')
            BEGIN
                ALTER TABLE [MDM].[PriceListItems] ADD CONSTRAINT [FK_PriceListItems_Taxes_TaxId]
                    FOREIGN KEY ([TaxId]) REFERENCES [MDM].[Taxes]([Id]) ON DELETE SET NULL;
            END"));

        // === PriceList: Migrate ListType values other than 2 and 3 to 2 ===
        updates.Add(("PriceLists.MigrateListType", @"
            IF EXISTS (SELECT 1 FROM [MDM].[PriceLists] WHERE [ListType] NOT IN (2, 3) AND [IsDeleted] = 0)
            BEGIN
                UPDATE [MDM].[PriceLists] SET [ListType] = 2 WHERE [ListType] NOT IN (2, 3) AND [IsDeleted] = 0;
            END"));

        // === Currency: IsDefault flag ===
        updates.Add(("Currencies.IsDefault", @"
            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[Currencies]') AND name = 'IsDefault')
            BEGIN
                ALTER TABLE [MDM].[Currencies] ADD [IsDefault] BIT NOT NULL DEFAULT 0;
                EXEC('UPDATE [MDM].[Currencies] SET [IsDefault] = 1 WHERE [CurrencyCode] = ''TRY''');
            END"));

        // === Notification schema ===
        updates.Add(("Notification.Schema", @"
            IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = 'Notification')
                EXEC('CREATE SCHEMA [Notification]');"));

        // === Communication schema + tables ===
        updates.Add(("Communication.Schema", @"
            IF NOT EXISTS (SELECT 1 FROM sys.schemas WHERE name = 'Communication')
                EXEC('CREATE SCHEMA [Communication]');"));

        // Relies on the Communication.Schema entry just above. If that entry failed, this CREATE
        // TABLE and the two after it fail too, each logged under its own label. ParentMessageId
        // references the same table, so a reply must point at an existing message Id or be NULL.
        updates.Add(("Communication.InternalMessages", @"
            IF OBJECT_ID('[Communication].[InternalMessages]') IS NULL
            CREATE TABLE [Communication].[InternalMessages] (
                [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                [SenderId] INT NOT NULL,
                [Subject] NVARCHAR(500) NOT NULL,
                [Body] NVARCHAR(MAX) NOT NULL,
                [Category] INT NOT NULL DEFAULT 1,
                [Priority] INT NOT NULL DEFAULT 2,
                [ParentMessageId] INT NULL,
                [RelatedEntityType] NVARCHAR(100) NULL,
                [RelatedEntityId] INT NULL,
                [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                [CreatedBy] INT NULL,
                [ModifiedDate] DATETIME2 NULL,
                [ModifiedBy] INT NULL,
                [IsActive] BIT NOT NULL DEFAULT 1,
                [IsDeleted] BIT NOT NULL DEFAULT 0,
                CONSTRAINT [FK_InternalMessages_Parent] FOREIGN KEY ([ParentMessageId])
                    REFERENCES [Communication].[InternalMessages]([Id])
            );"));

        // Must run after InternalMessages because of the foreign key on MessageId. ON DELETE
        // CASCADE means a hard delete of a message row also removes its recipient rows.
        // RecipientUserId has no foreign key here.
        updates.Add(("Communication.InternalMessageRecipients", @"
            IF OBJECT_ID('[Communication].[InternalMessageRecipients]') IS NULL
            CREATE TABLE [Communication].[InternalMessageRecipients] (
                [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                [MessageId] INT NOT NULL,
                [RecipientUserId] INT NOT NULL,
                [IsRead] BIT NOT NULL DEFAULT 0,
                [ReadAt] DATETIME2 NULL,
                [IsArchived] BIT NOT NULL DEFAULT 0,
                [IsDeleted] BIT NOT NULL DEFAULT 0,
                [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                [CreatedBy] INT NULL,
                [ModifiedDate] DATETIME2 NULL,
                [ModifiedBy] INT NULL,
                [IsActive] BIT NOT NULL DEFAULT 1,
                CONSTRAINT [FK_InternalMessageRecipients_Message] FOREIGN KEY ([MessageId])
                    REFERENCES [Communication].[InternalMessages]([Id]) ON DELETE CASCADE
            );"));

        // Unlike the message tables, this one declares no foreign keys, so AssignedById and
        // AssignedToId are plain INT values. Status and Priority default to 1 and 2, and
        // ProgressPercentage defaults to 0, with no range check on it.
        updates.Add(("Communication.UserTasks", @"
            IF OBJECT_ID('[Communication].[UserTasks]') IS NULL
            CREATE TABLE [Communication].[UserTasks] (
                [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                [Title] NVARCHAR(500) NOT NULL,
                [Description] NVARCHAR(MAX) NULL,
                [AssignedById] INT NOT NULL,
                [AssignedToId] INT NOT NULL,
                [Status] INT NOT NULL DEFAULT 1,
                [Priority] INT NOT NULL DEFAULT 2,
                [DueDate] DATETIME2 NULL,
                [CompletedDate] DATETIME2 NULL,
                [Category] NVARCHAR(100) NULL,
                [Notes] NVARCHAR(MAX) NULL,
                [ProgressPercentage] INT NOT NULL DEFAULT 0,
                [RelatedEntityType] NVARCHAR(100) NULL,
                [RelatedEntityId] INT NULL,
                [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                [CreatedBy] INT NULL,
                [ModifiedDate] DATETIME2 NULL,
                [ModifiedBy] INT NULL,
                [IsActive] BIT NOT NULL DEFAULT 1,
                [IsDeleted] BIT NOT NULL DEFAULT 0
            );"));

        // All seven indexes share one entry, so any error is logged under the single label
        // Communication.Indexes. Each guard looks up the index name in sys.indexes without an
        // object_id filter, so an index with the same name on any other table also suppresses
        // creation. Two of the indexes are composite: (RecipientUserId, IsRead) and (Status,
        // DueDate).
        updates.Add(("Communication.Indexes", @"
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_InternalMessages_SenderId')
                CREATE INDEX IX_InternalMessages_SenderId ON [Communication].[InternalMessages]([SenderId]);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_InternalMessages_CreatedDate')
                CREATE INDEX IX_InternalMessages_CreatedDate ON [Communication].[InternalMessages]([CreatedDate]);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_InternalMessageRecipients_RecipientUserId')
                CREATE INDEX IX_InternalMessageRecipients_RecipientUserId ON [Communication].[InternalMessageRecipients]([RecipientUserId],[IsRead]);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_InternalMessageRecipients_MessageId')
                CREATE INDEX IX_InternalMessageRecipients_MessageId ON [Communication].[InternalMessageRecipients]([MessageId]);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_UserTasks_AssignedToId')
                CREATE INDEX IX_UserTasks_AssignedToId ON [Communication].[UserTasks]([AssignedToId]);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_UserTasks_AssignedById')
                CREATE INDEX IX_UserTasks_AssignedById ON [Communication].[UserTasks]([AssignedById]);
            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_UserTasks_Status')
                CREATE INDEX IX_UserTasks_Status ON [Communication].[UserTasks]([Status],[DueDate]);"));

        // === RetentionSamples: Persisted retention samples (EF Core managed table) ===
        updates.Add(("Quality.RetentionSamples", @"
            IF OBJECT_ID('[Quality].[RetentionSamples]') IS NULL
            CREATE TABLE [Quality].[RetentionSamples] (
                [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                [SampleNumber] NVARCHAR(50) NOT NULL,
                [ProductionOrderId] INT NULL,
                [ProductionBatchId] INT NULL,
                [ProductId] INT NOT NULL,
                [LotNumber] NVARCHAR(100) NOT NULL,
                [SampleDate] DATETIME2 NOT NULL DEFAULT GETDATE(),
                [Quantity] DECIMAL(18,4) NOT NULL DEFAULT 0,
                [UnitCode] NVARCHAR(20) NULL,
                [StorageLocation] NVARCHAR(200) NULL,
                [StorageCondition] NVARCHAR(100) NOT NULL DEFAULT '4±2°C',
                [RetentionDays] INT NOT NULL DEFAULT 90,
                [ExpiryDate] DATETIME2 NOT NULL,
                [Status] NVARCHAR(50) NOT NULL DEFAULT 'Saklanıyor',
                [TakenByName] NVARCHAR(200) NULL,
                [DisposedDate] DATETIME2 NULL,
                [Notes] NVARCHAR(MAX) NULL,
                [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                [CreatedBy] INT NULL,
                [ModifiedDate] DATETIME2 NULL,
                [ModifiedBy] INT NULL,
                [IsActive] BIT NOT NULL DEFAULT 1,
                [IsDeleted] BIT NOT NULL DEFAULT 0
            );"));

        // === ProductionCCPMeasurements: Kritik kontrol noktası ölçümleri logu (EF Core managed table) ===
        updates.Add(("Production.ProductionCCPMeasurements", @"
            IF OBJECT_ID('[Production].[ProductionCCPMeasurements]') IS NULL
            CREATE TABLE [Production].[ProductionCCPMeasurements] (
                [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                [ProductionOrderId] INT NOT NULL,
                [BOMProductionParameterId] INT NULL,
                [StepName] NVARCHAR(200) NOT NULL,
                [MeasurementType] NVARCHAR(50) NOT NULL DEFAULT 'Sıcaklık',
                [MeasuredValue] DECIMAL(18,4) NOT NULL DEFAULT 0,
                [Unit] NVARCHAR(20) NULL,
                [MinLimit] DECIMAL(18,4) NULL,
                [TargetValue] DECIMAL(18,4) NULL,
                [MaxLimit] DECIMAL(18,4) NULL,
                [IsWithinLimits] BIT NOT NULL DEFAULT 1,
                [MeasuredAt] DATETIME2 NOT NULL DEFAULT GETDATE(),
                [MeasuredByName] NVARCHAR(200) NULL,
                [CorrectiveAction] NVARCHAR(MAX) NULL,
                [Notes] NVARCHAR(MAX) NULL,
                [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                [CreatedBy] INT NULL,
                [ModifiedDate] DATETIME2 NULL,
                [ModifiedBy] INT NULL,
                [IsActive] BIT NOT NULL DEFAULT 1,
                [IsDeleted] BIT NOT NULL DEFAULT 0
            );"));

        // === ProductionCheckpoints: kontrol noktası log'u ===
        // FK'lar HR şemasındaki Employees/ShiftDefinitions'a bağlı.
        updates.Add(("Production.ProductionCheckpoints", @"
            IF OBJECT_ID('[Production].[ProductionCheckpoints]') IS NULL
            CREATE TABLE [Production].[ProductionCheckpoints] (
                [Id] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
                [ReferenceType] NVARCHAR(50) NOT NULL,
                [ReferenceId] INT NOT NULL,
                [EventType] INT NOT NULL DEFAULT 0,
                [EventTime] DATETIME2 NOT NULL DEFAULT GETDATE(),
                [ShiftId] INT NULL,
                [EngineerId] INT NOT NULL,
                [HandedToEngineerId] INT NULL,
                [ProgressQuantity] DECIMAL(18,4) NULL,
                [TemperatureC] DECIMAL(9,2) NULL,
                [Notes] NVARCHAR(MAX) NULL,
                [RowVersion] ROWVERSION NULL,
                [CreatedDate] DATETIME2 NOT NULL DEFAULT GETUTCDATE(),
                [CreatedBy] INT NULL,
                [ModifiedDate] DATETIME2 NULL,
                [ModifiedBy] INT NULL,
                [IsActive] BIT NOT NULL DEFAULT 1,
                [IsDeleted] BIT NOT NULL DEFAULT 0,
                CONSTRAINT [FK_ProductionCheckpoints_Engineer]
                    FOREIGN KEY ([EngineerId]) REFERENCES [HR].[Employees]([Id]),
                CONSTRAINT [FK_ProductionCheckpoints_HandedTo]
                    FOREIGN KEY ([HandedToEngineerId]) REFERENCES [HR].[Employees]([Id]),
                CONSTRAINT [FK_ProductionCheckpoints_Shift]
                    FOREIGN KEY ([ShiftId]) REFERENCES [HR].[ShiftDefinitions]([Id])
            );
            IF OBJECT_ID('[Production].[ProductionCheckpoints]') IS NOT NULL
               AND NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_ProductionCheckpoints_Ref'
                               AND object_id = OBJECT_ID('[Production].[ProductionCheckpoints]'))
            CREATE INDEX [IX_ProductionCheckpoints_Ref]
                ON [Production].[ProductionCheckpoints]([ReferenceType], [ReferenceId]);"));

        // === HR.ShiftDefinitions.0730 transition baskı saatleri ===
        // 08:00/16:00/00:00 başlangıçlı vardiyalar 07:30/15:30/23:30'a çekiliyor.
        updates.Add(("ShiftDefinitions.TransitionTimes_0730", @"
            IF OBJECT_ID('[HR].[ShiftDefinitions]') IS NOT NULL
            BEGIN
                UPDATE [HR].[ShiftDefinitions]
                   SET [StartTime] = '07:30:00', [EndTime] = '15:30:00', [Description] = N'07:30 - 15:30'
                 WHERE [ShiftCode] = 'SABAH' AND [StartTime] = '08:00:00';
                UPDATE [HR].[ShiftDefinitions]
                   SET [StartTime] = '15:30:00', [EndTime] = '23:30:00', [Description] = N'15:30 - 23:30'
                 WHERE [ShiftCode] = 'AKSAM' AND [StartTime] = '16:00:00';
                UPDATE [HR].[ShiftDefinitions]
                   SET [StartTime] = '23:30:00', [EndTime] = '07:30:00', [Description] = N'23:30 - 07:30'
                 WHERE [ShiftCode] = 'GECE' AND [StartTime] = '00:00:00';
            END"));

        // === Warehouse: IsVirtual flag ===
        updates.Add(("Warehouses.IsVirtual", @"
            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[Warehouses]') AND name = 'IsVirtual')
            BEGIN
                ALTER TABLE [MDM].[Warehouses] ADD [IsVirtual] BIT NOT NULL DEFAULT 0;
            END"));

        // === RetentionSamples packaging & QC columns ===
        updates.Add(("RetentionSamples.PackagingQcColumns", @"
            IF OBJECT_ID('[Quality].[RetentionSamples]') IS NOT NULL
            BEGIN
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Quality].[RetentionSamples]') AND name = 'PackagingOrderId')
                    ALTER TABLE [Quality].[RetentionSamples] ADD [PackagingOrderId] INT NULL;
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Quality].[RetentionSamples]') AND name = 'TakenByUserId')
                    ALTER TABLE [Quality].[RetentionSamples] ADD [TakenByUserId] INT NULL;
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Quality].[RetentionSamples]') AND name = 'IsChecked')
                    ALTER TABLE [Quality].[RetentionSamples] ADD [IsChecked] BIT NOT NULL DEFAULT 0;
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Quality].[RetentionSamples]') AND name = 'CheckedDate')
                    ALTER TABLE [Quality].[RetentionSamples] ADD [CheckedDate] DATETIME2 NULL;
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Quality].[RetentionSamples]') AND name = 'CheckedByUserId')
                    ALTER TABLE [Quality].[RetentionSamples] ADD [CheckedByUserId] INT NULL;
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Quality].[RetentionSamples]') AND name = 'CheckNotes')
                    ALTER TABLE [Quality].[RetentionSamples] ADD [CheckNotes] NVARCHAR(MAX) NULL;
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Quality].[RetentionSamples]') AND name = 'StorageLocationId')
                    ALTER TABLE [Quality].[RetentionSamples] ADD [StorageLocationId] INT NULL;
            END"));

        // === PurchaseInvoices.InvoiceTypeCode ===
        updates.Add(("PurchaseInvoices.InvoiceTypeCode", @"
            IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[Purchasing].[PurchaseInvoices]') AND name = 'InvoiceTypeCode')
            BEGIN
                ALTER TABLE [Purchasing].[PurchaseInvoices] ADD [InvoiceTypeCode] NVARCHAR(20) NOT NULL DEFAULT 'ALIS';
            END"));

        // === DeliveryNote E-Fatura durum onarımı ===
        // UUID'si olduğu halde EDispatchStatus'u 'X'/NULL kalan ya da gönderim tarihi boş olan
        // kayıtlar 'Gönderildi' yapılıyor; eksik gönderim tarihi teslim tarihiyle dolduruluyor.
        updates.Add(("DeliveryNotes.EDispatchStatus_Fix", @"
            UPDATE [Sales].[DeliveryNotes]
            SET [EDispatchStatus] = 'Gönderildi',
                [EDispatchSentDate] = CASE WHEN [EDispatchSentDate] IS NULL THEN [DeliveryDate] ELSE [EDispatchSentDate] END
            WHERE [EDispatchUUID] IS NOT NULL AND ([EDispatchStatus] = 'X' OR [EDispatchStatus] IS NULL OR [EDispatchSentDate] IS NULL);"));

        // === BankAccounts.AccountNumber Fix ===
        // Empty account numbers are filled from the last 16 characters of the IBAN.
        updates.Add(("BankAccounts.AccountNumber_FromIBAN", @"
            UPDATE [Customer].[CustomerBankAccounts]
            SET [AccountNumber] = RIGHT([IBAN], 16)
            WHERE (ISNULL([AccountNumber], '') = '')
              AND [IBAN] IS NOT NULL AND LEN([IBAN]) >= 16;

            UPDATE [Supplier].[SupplierBankAccounts]
            SET [AccountNumber] = RIGHT([IBAN], 16)
            WHERE (ISNULL([AccountNumber], '') = '')
              AND [IBAN] IS NOT NULL AND LEN([IBAN]) >= 16;"));

        // Load the current schema once; updates whose target already exists are skipped without a round-trip.
        var schemaSets = await SchemaFastPath.LoadAsync(_context.Database.GetDbConnection());
        // successCount counts both executed and skipped entries, so the number of failures is
        // updates.Count minus successCount. For example, with 54 entries, 50 skipped and 1
        // failing, the log reports 53/54 applied and warns that 1 failed.
        int successCount = 0;
        // Counts only entries that CanSkip bypassed; it feeds just the informational line after
        // the loop.
        int skippedCount = 0;
        // Entries run strictly in list order, one awaited call each. schemaSets is loaded once
        // before the loop and is not reloaded inside it.
        foreach (var (label, sql) in updates)
        {
            // The try covers both CanSkip and the SQL call, so an exception from either is logged
            // under the entry's label and counted in neither total.
            try
            {
                // CanSkip receives the full SQL text of the entry together with the four sets
                // loaded before the loop. Whatever it decides, a true result here means no command
                // is sent for this entry.
                if (SchemaFastPath.CanSkip(sql, schemaSets.Columns, schemaSets.Objects, schemaSets.Indexes, schemaSets.ForeignKeys))
                {
                    // A skipped entry is counted here and again in successCount.
                    skippedCount++;
                    // Because skipped entries count as applied, the x/y summary line cannot tell
                    // executed work apart from bypassed work; only skippedCount separates them.
                    successCount++;
                    // Moves straight to the next entry, so nothing is sent to the server for a
                    // bypassed batch.
                    continue;
                }
                // The batch is sent as raw SQL with no parameters. Its own guards decide whether
                // anything changes, so a batch whose guard is false still completes and counts as
                // a success.
                await _context.Database.ExecuteSqlRawAsync(sql);
                // Reached only when ExecuteSqlRawAsync returns without throwing, whether or not
                // the batch actually altered anything.
                successCount++;
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so one failing entry never stops the remaining
                // entries or the steps after the loop; only its label and message are kept.
                Console.WriteLine($"[SEEDER] Schema update '{label}' FAILED: {ex.Message}");
                // The same text also goes to Trace, so any configured trace listeners record the
                // failure in addition to the console.
                Trace.WriteLine($"[SEEDER] Schema update '{label}' FAILED: {ex.Message}");
            }
        }
        // This line appears only when at least one entry was bypassed, so a database on which
        // every batch ran prints no skip line.
        if (skippedCount > 0)
        {
            // Reports how many entries the fast path bypassed in this run.
            Console.WriteLine($"[SEEDER] Schema updates: {skippedCount} zaten uygulanmış (round-trip atlandı)");
        }
        // The denominator is the full list size, including entries that were skipped.
        Console.WriteLine($"[SEEDER] Schema updates: {successCount}/{updates.Count} applied");
        // True only when at least one entry threw, because every other path increments
        // successCount.
        if (successCount < updates.Count)
        {
            // Prints the failure count; the individual failures were already logged with their
            // labels inside the loop.
            Console.WriteLine($"[SEEDER] WARNING: {updates.Count - successCount} schema updates FAILED!");
        }

        // === Retro-fill CurrencyId (NULL -> TRY) for accounting tables ===
        // Ensures existing rows have a concrete currency reference.
        // IDEMPOTENT: Safe to run multiple times on startup.
        try
        {
            // Looks up the TRY currency Id once. If no TRY row exists, the variable stays NULL and
            // none of the updates run. Each target table is checked with OBJECT_ID, but not its
            // column, so a table that exists without the named column makes the batch raise an
            // error that lands in the catch below. Only NULL references are touched, which makes a
            // rerun change nothing, and Projects and Countries use BudgetCurrencyId and
            // DefaultCurrencyId rather than CurrencyId.
            var retroFillSql = @"
                DECLARE @tryCurrencyId INT;
                SELECT @tryCurrencyId = [Id] FROM [MDM].[Currencies] WHERE [CurrencyCode] = 'TRY';
                IF @tryCurrencyId IS NOT NULL
                BEGIN
                    IF OBJECT_ID('[Accounting].[JournalEntries]') IS NOT NULL
                        UPDATE [Accounting].[JournalEntries] SET [CurrencyId] = @tryCurrencyId WHERE [CurrencyId] IS NULL;

                    IF OBJECT_ID('[Accounting].[Accounts]') IS NOT NULL
                        UPDATE [Accounting].[Accounts] SET [CurrencyId] = @tryCurrencyId WHERE [CurrencyId] IS NULL;

                    IF OBJECT_ID('[Accounting].[LedgerAccounts]') IS NOT NULL
                        UPDATE [Accounting].[LedgerAccounts] SET [CurrencyId] = @tryCurrencyId WHERE [CurrencyId] IS NULL;

                    IF OBJECT_ID('[CRM].[Opportunities]') IS NOT NULL
                        UPDATE [CRM].[Opportunities] SET [CurrencyId] = @tryCurrencyId WHERE [CurrencyId] IS NULL;

                    IF OBJECT_ID('[Project].[Projects]') IS NOT NULL
                        UPDATE [Project].[Projects] SET [BudgetCurrencyId] = @tryCurrencyId WHERE [BudgetCurrencyId] IS NULL;

                    IF OBJECT_ID('[Project].[ProjectCosts]') IS NOT NULL
                        UPDATE [Project].[ProjectCosts] SET [CurrencyId] = @tryCurrencyId WHERE [CurrencyId] IS NULL;

                    IF OBJECT_ID('[MDM].[Countries]') IS NOT NULL
                        UPDATE [MDM].[Countries] SET [DefaultCurrencyId] = @tryCurrencyId WHERE [DefaultCurrencyId] IS NULL;

                    IF OBJECT_ID('[Supplier].[SupplierGroups]') IS NOT NULL
                        UPDATE [Supplier].[SupplierGroups] SET [DefaultCurrencyId] = @tryCurrencyId WHERE [DefaultCurrencyId] IS NULL;
                END";
            // Runs after the update loop and independently of it, so it executes even when list
            // entries failed.
            await _context.Database.ExecuteSqlRawAsync(retroFillSql);
            // Printed whenever the batch completes without error, including when no TRY row exists
            // and nothing was updated.
            Console.WriteLine("[SEEDER] Null CurrencyId fields updated with TRY");
        }
        catch (Exception ex)
        {
            // Logged as a warning only; execution continues to the column check.
            Console.WriteLine($"[SEEDER] Null CurrencyId fix warning: {ex.Message}");
        }

        // === Schema Validation: Critical columns check ===
        // This runs AFTER all ALTER TABLEs. If a column is still missing, log a CRITICAL error
        // and try to add the missing columns.
        try
        {
            // RAISERROR with severity 16 makes the client call throw, which sends control to the
            // fallback catch. Only three columns are checked: Currencies.IsDefault,
            // PriceLists.CustomerTypeFilter and PriceListItems.TaxId.
            await _context.Database.ExecuteSqlRawAsync(@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[Currencies]') AND name = 'IsDefault')
                    RAISERROR('Currency.IsDefault column missing', 16, 1);
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceLists]') AND name = 'CustomerTypeFilter')
                    RAISERROR('PriceList.CustomerTypeFilter column missing', 16, 1);
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceListItems]') AND name = 'TaxId')
                    RAISERROR('PriceListItem.TaxId column missing', 16, 1);
            ");
            // Reached only when none of the three checks raised an error.
            Console.WriteLine("[SEEDER] Critical columns verified OK");
        }
        catch (Exception ex)
        {
            // The message carries the RAISERROR text that names the missing column.
            Console.WriteLine($"[SEEDER] CRITICAL COLUMN MISSING: {ex.Message}");
            // All three fallback batches share one try, so the first one that throws skips the
            // remaining ones and goes straight to the ex2 handler.
            try
            {
                // The UPDATE is wrapped in EXEC for the same reason as the list entry: a column
                // added earlier in the same batch cannot be referenced directly, because the batch
                // is compiled before the ALTER runs. Unlike the list entry, the TRY flag is set
                // here even when the column already existed, but only while it is still 0.
                await _context.Database.ExecuteSqlRawAsync(@"
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[Currencies]') AND name = 'IsDefault')
                        ALTER TABLE [MDM].[Currencies] ADD [IsDefault] BIT NOT NULL DEFAULT 0;
                    EXEC('IF EXISTS (SELECT 1 FROM [MDM].[Currencies] WHERE [CurrencyCode] = ''TRY'' AND [IsDefault] = 0)
                        UPDATE [MDM].[Currencies] SET [IsDefault] = 1 WHERE [CurrencyCode] = ''TRY'';');
                ");
                // Adds all four PriceLists columns from the list, even though only
                // CustomerTypeFilter is checked above. Each column has its own guard, so columns
                // that already exist are left untouched.
                await _context.Database.ExecuteSqlRawAsync(@"
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceLists]') AND name = 'CustomerTypeFilter')
                        ALTER TABLE [MDM].[PriceLists] ADD [CustomerTypeFilter] NVARCHAR(MAX) NULL;
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceLists]') AND name = 'BasePriceListId')
                        ALTER TABLE [MDM].[PriceLists] ADD [BasePriceListId] INT NULL;
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceLists]') AND name = 'PriceAdjustmentPercent')
                        ALTER TABLE [MDM].[PriceLists] ADD [PriceAdjustmentPercent] DECIMAL(18,4) NULL;
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceLists]') AND name = 'IsTaxInclusive')
                        ALTER TABLE [MDM].[PriceLists] ADD [IsTaxInclusive] BIT NOT NULL DEFAULT 0;
                ");
                // Runs only if the two batches above succeeded, because of the shared try.
                await _context.Database.ExecuteSqlRawAsync(@"
                    IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('[MDM].[PriceListItems]') AND name = 'TaxId')
                        ALTER TABLE [MDM].[PriceListItems] ADD [TaxId] INT NULL;
                ");
                // Printed after the three batches complete; the columns are not checked again
                // afterwards.
                Console.WriteLine("[SEEDER] Fallback: critical columns added");
            }
            catch (Exception ex2)
            {
                // The failure is logged and swallowed, so the method still returns normally.
                Console.WriteLine($"[SEEDER] Fallback FAILED: {ex2.Message}");
            }
        }
    }
}
