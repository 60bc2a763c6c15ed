/*
 * Adds two columns to MDM.PriceLists: a nullable CustomerOwnerId and a ListType int that defaults
 * to 1. It also adds an index on each column and a foreign key from CustomerOwnerId to
 * MDM.BusinessPartners.Id. Up checks the catalog views before each change, so objects that already
 * exist are skipped. Down removes the same objects without any checks.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CYRIVIA.Infrastructure.Migrations
{
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251207203647_AddPriceListTypeAndCustomerOwner")]
    public partial class AddPriceListTypeAndCustomerOwner : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ListType is NOT NULL, so DEFAULT 1 is what fills rows already in the table when the
            // column is added.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'MDM' AND TABLE_NAME = 'PriceLists' AND COLUMN_NAME = 'CustomerOwnerId')
                    ALTER TABLE [MDM].[PriceLists] ADD [CustomerOwnerId] int NULL;
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = 'MDM' AND TABLE_NAME = 'PriceLists' AND COLUMN_NAME = 'ListType')
                    ALTER TABLE [MDM].[PriceLists] ADD [ListType] int NOT NULL DEFAULT 1;
            ");

            // Runs after the column statements, so both columns exist before they are indexed;
            // matching on object_id keeps a same-named index on another table from counting.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_PriceLists_CustomerOwnerId' AND object_id = OBJECT_ID('[MDM].[PriceLists]'))
                    CREATE INDEX [IX_PriceLists_CustomerOwnerId] ON [MDM].[PriceLists] ([CustomerOwnerId]);
                IF NOT EXISTS (SELECT * FROM sys.indexes WHERE name = 'IX_PriceLists_ListType' AND object_id = OBJECT_ID('[MDM].[PriceLists]'))
                    CREATE INDEX [IX_PriceLists_ListType] ON [MDM].[PriceLists] ([ListType]);
            ");

            // ON DELETE NO ACTION means deleting a BusinessPartner still referenced as an owner is
            // rejected rather than cascading.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_NAME = 'FK_PriceLists_BusinessPartners_CustomerOwnerId')
                    ALTER TABLE [MDM].[PriceLists] ADD CONSTRAINT [FK_PriceLists_BusinessPartners_CustomerOwnerId] FOREIGN KEY ([CustomerOwnerId]) REFERENCES [MDM].[BusinessPartners] ([Id]) ON DELETE NO ACTION;
            ");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key and indexes depend on the columns, so they are dropped before the
            // columns.
            migrationBuilder.DropForeignKey(
                name: "FK_PriceLists_BusinessPartners_CustomerOwnerId",
                table: "PriceLists",
                schema: "MDM");

            migrationBuilder.DropIndex(
                name: "IX_PriceLists_CustomerOwnerId",
                table: "PriceLists",
                schema: "MDM");

            migrationBuilder.DropIndex(
                name: "IX_PriceLists_ListType",
                table: "PriceLists",
                schema: "MDM");

            migrationBuilder.DropColumn(
                name: "CustomerOwnerId",
                table: "PriceLists",
                schema: "MDM");

            migrationBuilder.DropColumn(
                name: "ListType",
                table: "PriceLists",
                schema: "MDM");
        }
    }
}
