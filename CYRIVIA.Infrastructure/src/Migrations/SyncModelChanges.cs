/*
 * Brings the MDM schema of a SQL Server database up to the model by adding pricing, tax and
 * default-currency columns, a price-change history table, a filtered unique index and a tax
 * foreign key, and it undoes all of these on rollback. Up sends one raw SQL statement per change.
 * Each statement is guarded by a lookup in sys.columns, sys.indexes, sys.tables or
 * sys.foreign_keys, so a change that is already present is skipped. Columns are added before the
 * statements that index or constrain TaxId and IsDefault. Each bit column is added NOT NULL with
 * DEFAULT 0, which fills existing rows with 0. Down reverses the changes through EF Core's typed
 * builder operations, removing constraints and indexes before the columns they depend on.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <summary>
    /// Idempotent migration — safe to run multiple times.
    /// Uses raw SQL with IF NOT EXISTS checks so it works on databases
    /// that already have some or all of these columns/tables.
    /// </summary>
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260227153331_SyncModelChanges")]
    public partial class SyncModelChanges : Migration
    {
        /// <summary>
        /// The filtered unique index IX_Currencies_Default_Unique covers only rows where IsDefault
        /// = 1 and IsDeleted = 0, so at most one live currency can be the default. Two live rows
        /// both set to 1 collide, while any number of rows at 0, or deleted defaults, pass. The
        /// TaxId foreign key uses ON DELETE SET NULL, which works because TaxId is added as
        /// nullable, so deleting a tax clears TaxId on its price list items. The history table's
        /// indexes exist only because its BEGIN...END block created them along with it. Its foreign
        /// keys have no ON DELETE clause, so deleting a referenced item, price list or product that
        /// still has history rows fails.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ---------------------------------------------------------------
            // 1. Add IsDiscountExempt column to MDM.Products (idempotent)
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('MDM.Products') AND name = 'IsDiscountExempt')
                    ALTER TABLE [MDM].[Products] ADD [IsDiscountExempt] bit NOT NULL DEFAULT 0;
            ");

            // ---------------------------------------------------------------
            // 2. Add CustomerTypeFilter column to MDM.PriceLists (idempotent)
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('MDM.PriceLists') AND name = 'CustomerTypeFilter')
                    ALTER TABLE [MDM].[PriceLists] ADD [CustomerTypeFilter] nvarchar(max) NULL;
            ");

            // ---------------------------------------------------------------
            // 2b. Add IsTaxInclusive column to MDM.PriceLists (idempotent)
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('MDM.PriceLists') AND name = 'IsTaxInclusive')
                    ALTER TABLE [MDM].[PriceLists] ADD [IsTaxInclusive] bit NOT NULL DEFAULT 0;
            ");

            // ---------------------------------------------------------------
            // 3. Add TaxId column to MDM.PriceListItems (idempotent)
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('MDM.PriceListItems') AND name = 'TaxId')
                    ALTER TABLE [MDM].[PriceListItems] ADD [TaxId] int NULL;
            ");

            // ---------------------------------------------------------------
            // 4. Add IsDefault column to MDM.Currencies (idempotent)
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('MDM.Currencies') AND name = 'IsDefault')
                    ALTER TABLE [MDM].[Currencies] ADD [IsDefault] bit NOT NULL DEFAULT 0;
            ");

            // ---------------------------------------------------------------
            // 5. Drop index on ListType if it exists
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PriceLists_ListType' AND object_id = OBJECT_ID('MDM.PriceLists'))
                    DROP INDEX [IX_PriceLists_ListType] ON [MDM].[PriceLists];
            ");

            // ---------------------------------------------------------------
            // 6. Create MDM.PriceListItemHistories (idempotent)
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'PriceListItemHistories' AND schema_id = SCHEMA_ID('MDM'))
                BEGIN
                    CREATE TABLE [MDM].[PriceListItemHistories] (
                        [Id] int NOT NULL IDENTITY(1,1),
                        [PriceListItemId] int NOT NULL,
                        [PriceListId] int NOT NULL,
                        [ProductId] int NOT NULL,
                        [OldUnitPrice] decimal(18,4) NOT NULL,
                        [NewUnitPrice] decimal(18,4) NOT NULL,
                        [ChangeDate] datetime2 NOT NULL,
                        [ChangedByUserId] int NULL,
                        [ChangeNote] nvarchar(max) NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_PriceListItemHistories] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_PriceListItemHistories_PriceListItems_PriceListItemId] FOREIGN KEY ([PriceListItemId]) REFERENCES [MDM].[PriceListItems] ([Id]),
                        CONSTRAINT [FK_PriceListItemHistories_PriceLists_PriceListId] FOREIGN KEY ([PriceListId]) REFERENCES [MDM].[PriceLists] ([Id]),
                        CONSTRAINT [FK_PriceListItemHistories_Products_ProductId] FOREIGN KEY ([ProductId]) REFERENCES [MDM].[Products] ([Id])
                    );

                    CREATE INDEX [IX_PriceListItemHistories_PriceListId_ProductId] ON [MDM].[PriceListItemHistories] ([PriceListId], [ProductId]);
                    CREATE INDEX [IX_PriceListItemHistories_PriceListItemId_ChangeDate] ON [MDM].[PriceListItemHistories] ([PriceListItemId], [ChangeDate]);
                    CREATE INDEX [IX_PriceListItemHistories_ProductId] ON [MDM].[PriceListItemHistories] ([ProductId]);
                END
            ");

            // ---------------------------------------------------------------
            // 7. Create index on PriceListItems.TaxId if missing
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_PriceListItems_TaxId' AND object_id = OBJECT_ID('MDM.PriceListItems'))
                    CREATE INDEX [IX_PriceListItems_TaxId] ON [MDM].[PriceListItems] ([TaxId]);
            ");

            // ---------------------------------------------------------------
            // 8. Create unique index on Currencies.IsDefault if missing
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'IX_Currencies_Default_Unique' AND object_id = OBJECT_ID('MDM.Currencies'))
                    CREATE UNIQUE INDEX [IX_Currencies_Default_Unique] ON [MDM].[Currencies] ([IsDefault]) WHERE [IsDefault] = 1 AND [IsDeleted] = 0;
            ");

            // ---------------------------------------------------------------
            // 9. Add FK from PriceListItems.TaxId -> Taxes.Id if missing
            // ---------------------------------------------------------------
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT 1 FROM sys.foreign_keys WHERE name = 'FK_PriceListItems_Taxes_TaxId')
                    ALTER TABLE [MDM].[PriceListItems] ADD CONSTRAINT [FK_PriceListItems_Taxes_TaxId] FOREIGN KEY ([TaxId]) REFERENCES [MDM].[Taxes] ([Id]) ON DELETE SET NULL;
            ");
        }

        /// <summary>
        /// Reverses every change Up makes, ordered so that each constraint or index is removed
        /// before the column it covers.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because SQL Server will not drop TaxId while a constraint
            // still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_PriceListItems_Taxes_TaxId",
                schema: "MDM",
                table: "PriceListItems");

            // Dropping the history table also removes its three indexes and its foreign keys to
            // PriceListItems, PriceLists and Products, so none of those need separate steps.
            migrationBuilder.DropTable(
                name: "PriceListItemHistories",
                schema: "MDM");

            // This index and the next must be gone before TaxId and IsDefault are dropped below,
            // because SQL Server refuses to drop a column that an index depends on.
            migrationBuilder.DropIndex(
                name: "IX_PriceListItems_TaxId",
                schema: "MDM",
                table: "PriceListItems");

            // Removing the filtered unique index lifts the one-default-currency rule ahead of
            // dropping IsDefault, which the index names in both its key and its filter.
            migrationBuilder.DropIndex(
                name: "IX_Currencies_Default_Unique",
                schema: "MDM",
                table: "Currencies");

            // Up gave this bit column an unnamed DEFAULT 0 constraint, and EF Core's SQL Server
            // provider looks up and drops such a default constraint before dropping the column.
            migrationBuilder.DropColumn(
                name: "IsDiscountExempt",
                schema: "MDM",
                table: "Products");

            // CustomerTypeFilter was added nullable with no default, so this drop only discards
            // any stored filter text.
            migrationBuilder.DropColumn(
                name: "CustomerTypeFilter",
                schema: "MDM",
                table: "PriceLists");

            // IsTaxInclusive also carries a DEFAULT 0 constraint from Up, handled the same way as
            // IsDiscountExempt.
            migrationBuilder.DropColumn(
                name: "IsTaxInclusive",
                schema: "MDM",
                table: "PriceLists");

            // TaxId can be dropped at this point because its foreign key and its index were
            // removed earlier in this method.
            migrationBuilder.DropColumn(
                name: "TaxId",
                schema: "MDM",
                table: "PriceListItems");

            // IsDefault comes after IX_Currencies_Default_Unique is gone, and its default
            // constraint from Up is removed with it.
            migrationBuilder.DropColumn(
                name: "IsDefault",
                schema: "MDM",
                table: "Currencies");

            // Recreates the non-unique ListType index that Up drops, so a rollback restores the
            // earlier indexing of PriceLists.
            migrationBuilder.CreateIndex(
                name: "IX_PriceLists_ListType",
                schema: "MDM",
                table: "PriceLists",
                column: "ListType");
        }
    }
}
