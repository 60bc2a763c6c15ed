/*
 * Extends the dbo.PaymentReceipts table with three nullable integer columns for accounting links
 * and ties two of them to tables in the Accounting schema. Up adds the columns, indexes
 * CostCenterId and CreditAccountId, then adds foreign keys from those two columns to
 * Accounting.CostCenters and Accounting.Accounts. Down undoes these steps in reverse dependency
 * order: constraints first, then indexes, then columns.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260309011526_AddPaymentReceiptAccountingFields")]
    public partial class AddPaymentReceiptAccountingFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The columns are nullable, so existing receipt rows get NULL and the add succeeds on
            // a non-empty table without any default value.
            migrationBuilder.AddColumn<int>(
                name: "CostCenterId",
                schema: "dbo",
                table: "PaymentReceipts",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "CreditAccountId",
                schema: "dbo",
                table: "PaymentReceipts",
                type: "int",
                nullable: true);

            // JournalEntryId is added as a plain column; this migration gives it neither an index
            // nor a foreign key.
            migrationBuilder.AddColumn<int>(
                name: "JournalEntryId",
                schema: "dbo",
                table: "PaymentReceipts",
                type: "int",
                nullable: true);

            // An index on each referencing column lets queries by cost center or account, and the
            // check the database runs when a referenced row is deleted, find matching receipts
            // without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_PaymentReceipts_CostCenterId",
                schema: "dbo",
                table: "PaymentReceipts",
                column: "CostCenterId");

            migrationBuilder.CreateIndex(
                name: "IX_PaymentReceipts_CreditAccountId",
                schema: "dbo",
                table: "PaymentReceipts",
                column: "CreditAccountId");

            // With NoAction, deleting an Accounts row that a receipt still references fails,
            // rather than cascading to the receipt or clearing its CreditAccountId.
            migrationBuilder.AddForeignKey(
                name: "FK_PaymentReceipts_Accounts_CreditAccountId",
                schema: "dbo",
                table: "PaymentReceipts",
                column: "CreditAccountId",
                principalSchema: "Accounting",
                principalTable: "Accounts",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            // Deleting a CostCenters row that any receipt still references is likewise refused
            // rather than cascaded or set to NULL.
            migrationBuilder.AddForeignKey(
                name: "FK_PaymentReceipts_CostCenters_CostCenterId",
                schema: "dbo",
                table: "PaymentReceipts",
                column: "CostCenterId",
                principalSchema: "Accounting",
                principalTable: "CostCenters",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys are dropped first, because an index or column that a constraint
            // still depends on cannot be removed.
            migrationBuilder.DropForeignKey(
                name: "FK_PaymentReceipts_Accounts_CreditAccountId",
                schema: "dbo",
                table: "PaymentReceipts");

            migrationBuilder.DropForeignKey(
                name: "FK_PaymentReceipts_CostCenters_CostCenterId",
                schema: "dbo",
                table: "PaymentReceipts");

            migrationBuilder.DropIndex(
                name: "IX_PaymentReceipts_CostCenterId",
                schema: "dbo",
                table: "PaymentReceipts");

            migrationBuilder.DropIndex(
                name: "IX_PaymentReceipts_CreditAccountId",
                schema: "dbo",
                table: "PaymentReceipts");

            // Dropping the columns discards every value stored in them, so rolling back and
            // reapplying leaves these fields NULL on existing receipts.
            migrationBuilder.DropColumn(
                name: "CostCenterId",
                schema: "dbo",
                table: "PaymentReceipts");

            migrationBuilder.DropColumn(
                name: "CreditAccountId",
                schema: "dbo",
                table: "PaymentReceipts");

            migrationBuilder.DropColumn(
                name: "JournalEntryId",
                schema: "dbo",
                table: "PaymentReceipts");
        }
    }
}
