/*
 * Adds a table in the dbo schema that links a customer (a business partner) to a product, with a
 * reason and audit and soft-delete columns. Up creates it only when absent, and Down removes it.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251207100303_AddCustomerDiscountExclusionTable")]
    public partial class AddCustomerDiscountExclusionTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The existence check matches TABLE_NAME in any schema, so a same-named table
            // elsewhere also skips creation. With NO ACTION, deleting a business partner or
            // product that still has exclusion rows fails. There is no unique constraint on the
            // CustomerId and ProductId pair, so duplicate rows are allowed. Both foreign key
            // columns get separate indexes.
            migrationBuilder.Sql(@"
                IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES
                               WHERE TABLE_NAME = 'CustomerDiscountExclusions')
                BEGIN
                    CREATE TABLE [dbo].[CustomerDiscountExclusions] (
                        [Id] int NOT NULL IDENTITY,
                        [CustomerId] int NOT NULL,
                        [ProductId] int NOT NULL,
                        [Reason] nvarchar(max) NULL,
                        [CreatedDate] datetime2 NOT NULL,
                        [CreatedBy] int NULL,
                        [ModifiedDate] datetime2 NULL,
                        [ModifiedBy] int NULL,
                        [IsActive] bit NOT NULL,
                        [IsDeleted] bit NOT NULL,
                        CONSTRAINT [PK_CustomerDiscountExclusions] PRIMARY KEY ([Id]),
                        CONSTRAINT [FK_CustomerDiscountExclusions_BusinessPartners_CustomerId] FOREIGN KEY ([CustomerId]) REFERENCES [MDM].[BusinessPartners] ([Id]) ON DELETE NO ACTION,
                        CONSTRAINT [FK_CustomerDiscountExclusions_Products_ProductId] FOREIGN KEY ([ProductId]) REFERENCES [MDM].[Products] ([Id]) ON DELETE NO ACTION
                    );
                    CREATE INDEX [IX_CustomerDiscountExclusions_CustomerId] ON [dbo].[CustomerDiscountExclusions] ([CustomerId]);
                    CREATE INDEX [IX_CustomerDiscountExclusions_ProductId] ON [dbo].[CustomerDiscountExclusions] ([ProductId]);
                END
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The drop runs without an existence check, so rolling back fails if the table is
            // missing.
            migrationBuilder.DropTable(
                name: "CustomerDiscountExclusions",
                schema: "dbo");
        }
    }
}
