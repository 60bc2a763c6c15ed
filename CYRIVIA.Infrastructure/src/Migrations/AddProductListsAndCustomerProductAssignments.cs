using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251207200500_AddProductListsAndCustomerProductAssignments")]
    public partial class AddProductListsAndCustomerProductAssignments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Add RestrictToAssignedProducts to BusinessPartners (if not exists)
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'MDM' AND TABLE_NAME = 'BusinessPartners' AND COLUMN_NAME = 'RestrictToAssignedProducts')
                    ALTER TABLE [MDM].[BusinessPartners] ADD [RestrictToAssignedProducts] bit NOT NULL DEFAULT 0;
            ");

            // Create ProductLists table (if not exists)
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'ProductLists')
                BEGIN
                    CREATE TABLE [Customer].[ProductLists] (
                        [Id] int NOT NULL IDENTITY,
                        [Code] nvarchar(max) NOT NULL,
                        [Name] nvarchar(max) NOT NULL,
                        [Description] nvarchar(max) NULL,
                        [EffectiveDate] datetime2 NOT NULL,
                        [ExpiryDate] datetime2 NOT NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        [RowVersion] varbinary(max) NULL,
                        CONSTRAINT [PK_ProductLists] PRIMARY KEY ([Id])
                    );
                END
            ");

            // Create CustomerProductAssignments table (if not exists)
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'CustomerProductAssignments')
                BEGIN
                    CREATE TABLE [Customer].[CustomerProductAssignments] (
                        [Id] int NOT NULL IDENTITY,
                        [CustomerId] int NOT NULL,
                        [ProductListId] int NULL,
                        [ProductId] int NULL,
                        [EffectiveDate] datetime2 NOT NULL,
                        [ExpiryDate] datetime2 NOT NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_CustomerProductAssignments] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_CustomerProductAssignments_BusinessPartners_CustomerId] FOREIGN KEY ([CustomerId]) REFERENCES [MDM].[BusinessPartners] ([Id]) ON DELETE NO ACTION,
                        CONSTRAINT [FK_CustomerProductAssignments_ProductLists_ProductListId] FOREIGN KEY ([ProductListId]) REFERENCES [Customer].[ProductLists] ([Id]),
                        CONSTRAINT [FK_CustomerProductAssignments_Products_ProductId] FOREIGN KEY ([ProductId]) REFERENCES [MDM].[Products] ([Id])
                    );
                    CREATE INDEX [IX_CustomerProductAssignments_CustomerId] ON [Customer].[CustomerProductAssignments] ([CustomerId]);
                    CREATE INDEX [IX_CustomerProductAssignments_ProductId] ON [Customer].[CustomerProductAssignments] ([ProductId]);
                    CREATE INDEX [IX_CustomerProductAssignments_ProductListId] ON [Customer].[CustomerProductAssignments] ([ProductListId]);
                END
            ");

            // Create ProductListItems table (if not exists)
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = 'Customer' AND TABLE_NAME = 'ProductListItems')
                BEGIN
                    CREATE TABLE [Customer].[ProductListItems] (
                        [Id] int NOT NULL IDENTITY,
                        [ProductListId] int NOT NULL,
                        [ProductId] int NOT NULL,
                        [SortOrder] int NOT NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_ProductListItems] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_ProductListItems_ProductLists_ProductListId] FOREIGN KEY ([ProductListId]) REFERENCES [Customer].[ProductLists] ([Id]) ON DELETE NO ACTION,
                        CONSTRAINT [FK_ProductListItems_Products_ProductId] FOREIGN KEY ([ProductId]) REFERENCES [MDM].[Products] ([Id]) ON DELETE NO ACTION
                    );
                    CREATE INDEX [IX_ProductListItems_ProductId] ON [Customer].[ProductListItems] ([ProductId]);
                    CREATE INDEX [IX_ProductListItems_ProductListId] ON [Customer].[ProductListItems] ([ProductListId]);
                END
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down has no existence checks, unlike Up, so each drop expects its object to be
            // present. Assignments are dropped first because their ProductListId foreign key
            // references ProductLists, and that table cannot be dropped while a referencing
            // constraint remains.
            migrationBuilder.DropTable(
                name: "CustomerProductAssignments",
                schema: "Customer");

            // ProductListItems also references ProductLists through a NO ACTION foreign key, so it
            // must be gone before the next drop. Its order relative to the assignments table does
            // not matter, because neither table references the other.
            migrationBuilder.DropTable(
                name: "ProductListItems",
                schema: "Customer");

            // ProductLists is dropped only after both dependent tables are gone. Dropping it any
            // earlier would fail on the foreign keys that still reference it.
            migrationBuilder.DropTable(
                name: "ProductLists",
                schema: "Customer");

            // Removing the flag discards every partner's RestrictToAssignedProducts value. No
            // dropped table references this column, since the assignments foreign key targets
            // BusinessPartners.Id, so its place at the end is not forced by a dependency.
            migrationBuilder.DropColumn(
                name: "RestrictToAssignedProducts",
                schema: "MDM",
                table: "BusinessPartners");
        }
    }
}
