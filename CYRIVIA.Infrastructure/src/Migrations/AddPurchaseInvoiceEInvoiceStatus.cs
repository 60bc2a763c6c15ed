/*
 * Adds a nullable text column for an e-invoice status to the purchase invoices table in the
 * Purchasing schema when applied, and removes it on rollback; the attributes bind the migration to
 * the application's database context.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using CYRIVIA.Infrastructure.Data;
#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260320170019_AddPurchaseInvoiceEInvoiceStatus")]
    public partial class AddPurchaseInvoiceEInvoiceStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing invoice rows need no default value when the column is added.
            migrationBuilder.AddColumn<string>(
                name: "EInvoiceStatus",
                schema: "Purchasing",
                table: "PurchaseInvoices",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any status values already stored in this column.
            migrationBuilder.DropColumn(
                name: "EInvoiceStatus",
                schema: "Purchasing",
                table: "PurchaseInvoices");
        }
    }
}
