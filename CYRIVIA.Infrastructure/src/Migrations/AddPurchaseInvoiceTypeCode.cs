/*
 * Adds a required invoice-type code column to the Purchasing.PurchaseInvoices table, and removes
 * it again when the migration is rolled back, so Down exactly reverses Up.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260308034834_AddPurchaseInvoiceTypeCode")]
    public partial class AddPurchaseInvoiceTypeCode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows need a value: defaultValue fills each
            // existing row with "ALIS" and becomes the column default for inserts that omit it.
            migrationBuilder.AddColumn<string>(
                name: "InvoiceTypeCode",
                schema: "Purchasing",
                table: "PurchaseInvoices",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "ALIS");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored type code, so reapplying Up resets all
            // rows to the default.
            migrationBuilder.DropColumn(
                name: "InvoiceTypeCode",
                schema: "Purchasing",
                table: "PurchaseInvoices");
        }
    }
}
