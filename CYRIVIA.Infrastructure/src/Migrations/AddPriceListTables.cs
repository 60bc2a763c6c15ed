/*
 * Creates the MDM price list schema: a PriceLists table tied to Currencies, a PriceListItems table
 * tied to PriceLists and Products, supporting indexes, and a foreign key from the existing
 * BusinessPartners.PriceListId column to PriceLists. Up wraps every step in raw SQL existence
 * checks, so it can run against a database where some or all of these objects already exist.
 * PriceLists is created before PriceListItems and the BusinessPartners key because both reference
 * it. The unique index on PriceListId, ProductId and MinQuantity is filtered to non-null
 * MinQuantity, so a list can hold several null-MinQuantity rows for one product but only one row
 * per product for, say, MinQuantity 10.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251207132919_AddPriceListTables")]
    public partial class AddPriceListTables : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Create PriceLists table if it doesn't exist
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'MDM' AND TABLE_NAME = 'PriceLists')
                BEGIN
                    CREATE TABLE [MDM].[PriceLists] (
                        [Id] int NOT NULL IDENTITY,
                        [Code] nvarchar(450) NOT NULL,
                        [Name] nvarchar(max) NOT NULL,
                        [Description] nvarchar(max) NULL,
                        [CurrencyId] int NOT NULL,
                        [EffectiveDate] datetime2 NOT NULL,
                        [ExpiryDate] datetime2 NULL,
                        [IsDefault] bit NOT NULL,
                        [Priority] int NOT NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        [RowVersion] varbinary(max) NULL,
                        CONSTRAINT [PK_PriceLists] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_PriceLists_Currencies_CurrencyId] FOREIGN KEY ([CurrencyId]) REFERENCES [MDM].[Currencies] ([Id]) ON DELETE NO ACTION
                    );
                END
            ");

            // Create PriceListItems table if it doesn't exist
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'MDM' AND TABLE_NAME = 'PriceListItems')
                BEGIN
                    CREATE TABLE [MDM].[PriceListItems] (
                        [Id] int NOT NULL IDENTITY,
                        [PriceListId] int NOT NULL,
                        [ProductId] int NOT NULL,
                        [UnitPrice] decimal(18,4) NOT NULL,
                        [MinQuantity] decimal(18,4) NULL,
                        [MaxQuantity] decimal(18,4) NULL,
                        [EffectiveDate] datetime2 NULL,
                        [ExpiryDate] datetime2 NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_PriceListItems] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_PriceListItems_PriceLists_PriceListId] FOREIGN KEY ([PriceListId]) REFERENCES [MDM].[PriceLists] ([Id]) ON DELETE NO ACTION,
                        CONSTRAINT [FK_PriceListItems_Products_ProductId] FOREIGN KEY ([ProductId]) REFERENCES [MDM].[Products] ([Id]) ON DELETE NO ACTION
                    );
                END
            ");

            // Create indexes if they don't exist
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_BusinessPartners_PriceListId' AND object_id = OBJECT_ID('[MDM].[BusinessPartners]'))
                    CREATE INDEX [IX_BusinessPartners_PriceListId] ON [MDM].[BusinessPartners] ([PriceListId]);
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_PriceListItems_PriceListId_ProductId_MinQuantity' AND object_id = OBJECT_ID('[MDM].[PriceListItems]'))
                    CREATE UNIQUE INDEX [IX_PriceListItems_PriceListId_ProductId_MinQuantity] ON [MDM].[PriceListItems] ([PriceListId], [ProductId], [MinQuantity]) WHERE [MinQuantity] IS NOT NULL;
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_PriceListItems_ProductId' AND object_id = OBJECT_ID('[MDM].[PriceListItems]'))
                    CREATE INDEX [IX_PriceListItems_ProductId] ON [MDM].[PriceListItems] ([ProductId]);
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_PriceLists_Code' AND object_id = OBJECT_ID('[MDM].[PriceLists]'))
                    CREATE UNIQUE INDEX [IX_PriceLists_Code] ON [MDM].[PriceLists] ([Code]);
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_PriceLists_CurrencyId' AND object_id = OBJECT_ID('[MDM].[PriceLists]'))
                    CREATE INDEX [IX_PriceLists_CurrencyId] ON [MDM].[PriceLists] ([CurrencyId]);
            ");

            // Add foreign key constraint if it doesn't exist
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_NAME = 'FK_BusinessPartners_PriceLists_PriceListId')
                    ALTER TABLE [MDM].[BusinessPartners] ADD CONSTRAINT [FK_BusinessPartners_PriceLists_PriceListId] FOREIGN KEY ([PriceListId]) REFERENCES [MDM].[PriceLists] ([Id]);
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down uses plain builder calls with no existence checks, so each object must be
            // present when it runs. The BusinessPartners key goes first because SQL Server will
            // not drop PriceLists while another table's foreign key still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_BusinessPartners_PriceLists_PriceListId",
                table: "BusinessPartners",
                schema: "MDM");

            // PriceListItems is dropped before PriceLists because its PriceListId foreign key
            // points at PriceLists. Dropping the table also removes its two indexes and its key to
            // Products.
            migrationBuilder.DropTable(
                name: "PriceListItems",
                schema: "MDM");

            // Dropping PriceLists removes its Code and CurrencyId indexes along with its key to
            // Currencies. The Currencies table itself is left untouched.
            migrationBuilder.DropTable(
                name: "PriceLists",
                schema: "MDM");

            // This index sits on BusinessPartners, so the table drops above do not remove it. The
            // PriceListId column stays in place, because Up only indexes and constrains that
            // column and never adds it.
            migrationBuilder.DropIndex(
                name: "IX_BusinessPartners_PriceListId",
                table: "BusinessPartners",
                schema: "MDM");
        }
    }
}
