/*
 * Moves the discount exclusions table from dbo into the Customer schema and extends discounts with
 * tier rows, a cascade strategy, a percentage cap, and category-scoped, date-bounded exclusions.
 * Up is a chain of raw SQL batches. Each batch is guarded by an INFORMATION_SCHEMA or sys.indexes
 * check, so a step whose target already exists is skipped. The order matters: the product foreign
 * key is dropped before the schema transfer, and it is re-added only at the end, once ProductId is
 * nullable and CategoryId exists. Down reverses this with builder operations and returns the table
 * to dbo.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251207113830_AddDynamicDiscountTiers")]
    public partial class AddDynamicDiscountTiers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Önce tabloyu dbo'dan Customer schema'sına transfer et
            migrationBuilder.Sql(@"
                IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME = 'CustomerDiscountExclusions')
                BEGIN
                    -- FK'yi kaldır
                    IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_NAME = 'FK_CustomerDiscountExclusions_Products_ProductId')
                        ALTER TABLE [dbo].[CustomerDiscountExclusions] DROP CONSTRAINT [FK_CustomerDiscountExclusions_Products_ProductId];
                    -- Schema transfer
                    ALTER SCHEMA [Customer] TRANSFER [dbo].[CustomerDiscountExclusions];
                END
            ");

            // CustomerDiscounts tablosuna yeni alanlar ekle (yoksa)
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerDiscounts' AND COLUMN_NAME = 'CascadeStrategy')
                    ALTER TABLE [Customer].[CustomerDiscounts] ADD [CascadeStrategy] int NOT NULL DEFAULT 0;
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerDiscounts' AND COLUMN_NAME = 'MaxDiscountPercentage')
                    ALTER TABLE [Customer].[CustomerDiscounts] ADD [MaxDiscountPercentage] decimal(18,4) NULL;
            ");

            // Exclusions'a yeni alanlar ekle
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerDiscountExclusions' AND COLUMN_NAME = 'CategoryId')
                    ALTER TABLE [Customer].[CustomerDiscountExclusions] ADD [CategoryId] int NULL;
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerDiscountExclusions' AND COLUMN_NAME = 'EffectiveDate')
                    ALTER TABLE [Customer].[CustomerDiscountExclusions] ADD [EffectiveDate] datetime2 NOT NULL DEFAULT '0001-01-01';
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerDiscountExclusions' AND COLUMN_NAME = 'ExpiryDate')
                    ALTER TABLE [Customer].[CustomerDiscountExclusions] ADD [ExpiryDate] datetime2 NULL;
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerDiscountExclusions' AND COLUMN_NAME = 'Scope')
                    ALTER TABLE [Customer].[CustomerDiscountExclusions] ADD [Scope] int NOT NULL DEFAULT 0;
                -- ProductId nullable yap
                IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerDiscountExclusions' AND COLUMN_NAME = 'ProductId' AND IS_NULLABLE = 'NO')
                    ALTER TABLE [Customer].[CustomerDiscountExclusions] ALTER COLUMN [ProductId] int NULL;
            ");

            // Yeni CustomerDiscountTiers tablosu oluştur
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerDiscountTiers')
                BEGIN
                    CREATE TABLE [Customer].[CustomerDiscountTiers] (
                        [Id] int NOT NULL IDENTITY,
                        [DiscountId] int NOT NULL,
                        [TierSequence] int NOT NULL,
                        [DiscountPercentage] decimal(18,4) NOT NULL,
                        [TierName] nvarchar(max) NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_CustomerDiscountTiers] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_CustomerDiscountTiers_CustomerDiscounts_DiscountId] FOREIGN KEY ([DiscountId]) REFERENCES [Customer].[CustomerDiscounts] ([Id]) ON DELETE NO ACTION
                    );
                    CREATE INDEX [IX_CustomerDiscountTiers_DiscountId] ON [Customer].[CustomerDiscountTiers] ([DiscountId]);
                END
            ");

            // Depends on the earlier batch having added CategoryId. The sys.indexes check matches
            // both the index name and the object id of the Customer-schema table, so an index with
            // the same name on another table does not block this one.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_CustomerDiscountExclusions_CategoryId' AND object_id = OBJECT_ID('[Customer].[CustomerDiscountExclusions]'))
                    CREATE INDEX [IX_CustomerDiscountExclusions_CategoryId] ON [Customer].[CustomerDiscountExclusions] ([CategoryId]);
            ");

            // These checks look up constraints by name across all schemas. A constraint with the
            // same name anywhere in the database therefore skips the add. The product key now
            // references MDM.Products from the Customer-schema table, and rows whose ProductId is
            // null pass the constraint check.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_NAME = 'FK_CustomerDiscountExclusions_CustomerCategories_CategoryId')
                    ALTER TABLE [Customer].[CustomerDiscountExclusions] ADD CONSTRAINT [FK_CustomerDiscountExclusions_CustomerCategories_CategoryId] FOREIGN KEY ([CategoryId]) REFERENCES [Customer].[CustomerCategories] ([Id]);
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_NAME = 'FK_CustomerDiscountExclusions_Products_ProductId')
                    ALTER TABLE [Customer].[CustomerDiscountExclusions] ADD CONSTRAINT [FK_CustomerDiscountExclusions_Products_ProductId] FOREIGN KEY ([ProductId]) REFERENCES [MDM].[Products] ([Id]);
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys come off first. SQL Server refuses to drop a column that a constraint
            // still references, so CategoryId could not be removed below while this key exists.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomerDiscountExclusions_CustomerCategories_CategoryId",
                table: "CustomerDiscountExclusions",
                schema: "Customer");

            // Must be dropped before the schema move and before the ProductId alter. It is
            // re-created at the end against the dbo table.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomerDiscountExclusions_Products_ProductId",
                table: "CustomerDiscountExclusions",
                schema: "Customer");

            // Dropping the tiers table also removes its foreign key to CustomerDiscounts and its
            // DiscountId index, along with all tier rows.
            migrationBuilder.DropTable(
                name: "CustomerDiscountTiers",
                schema: "Customer");

            // The index has to go before CategoryId, because SQL Server will not drop a column
            // that an index depends on.
            migrationBuilder.DropIndex(
                name: "IX_CustomerDiscountExclusions_CategoryId",
                table: "CustomerDiscountExclusions",
                schema: "Customer");

            // Up gave this column an unnamed default constraint. EF's SQL Server generator looks
            // that constraint up and drops it before dropping the column.
            migrationBuilder.DropColumn(
                name: "CascadeStrategy",
                table: "CustomerDiscounts",
                schema: "Customer");

            // Nullable with no default in Up, so only the column itself is removed.
            migrationBuilder.DropColumn(
                name: "MaxDiscountPercentage",
                table: "CustomerDiscounts",
                schema: "Customer");

            // Safe to drop here only because its foreign key and index were removed earlier in
            // this method.
            migrationBuilder.DropColumn(
                name: "CategoryId",
                table: "CustomerDiscountExclusions",
                schema: "Customer");

            // Like CascadeStrategy, this column carries a default constraint from Up, which the
            // generated SQL drops first.
            migrationBuilder.DropColumn(
                name: "EffectiveDate",
                table: "CustomerDiscountExclusions",
                schema: "Customer");

            // Nullable with no default, matching how Up added it.
            migrationBuilder.DropColumn(
                name: "ExpiryDate",
                table: "CustomerDiscountExclusions",
                schema: "Customer");

            // Also carries an unnamed default of 0 from Up, handled the same way as the other
            // defaulted columns.
            migrationBuilder.DropColumn(
                name: "Scope",
                table: "CustomerDiscountExclusions",
                schema: "Customer");

            // A rename with an unchanged name and a new schema is emitted as a schema transfer.
            // This moves the table back to dbo, reversing the transfer at the start of Up. Every
            // step after this one must therefore address the dbo schema.
            migrationBuilder.RenameTable(
                name: "CustomerDiscountExclusions",
                schema: "Customer",
                newName: "CustomerDiscountExclusions",
                newSchema: "dbo");

            // Restores ProductId as NOT NULL with a column default of 0. This runs before the
            // foreign key below, so the constraint is created against the final column definition.
            migrationBuilder.AlterColumn<int>(
                name: "ProductId",
                schema: "dbo",
                table: "CustomerDiscountExclusions",
                type: "int",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "int",
                oldNullable: true);

            // Re-creates the product key on the dbo table with Restrict. Deleting a product that
            // an exclusion still references is then refused rather than cascaded.
            migrationBuilder.AddForeignKey(
                name: "FK_CustomerDiscountExclusions_Products_ProductId",
                schema: "dbo",
                table: "CustomerDiscountExclusions",
                column: "ProductId",
                principalSchema: "MDM",
                principalTable: "Products",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
