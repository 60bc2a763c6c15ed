/*
 * Adds an optional BankId reference from both the supplier and the customer bank account tables to
 * the Finance.Banks table, and removes it again on rollback. Up adds each column, then an index on
 * it, then the foreign key that depends on that column. Down undoes these steps in the opposite
 * order, so no constraint or index outlives the column it covers.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260317004756_AddBankIdToPartnerBankAccounts")]
    public partial class AddBankIdToPartnerBankAccounts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable so existing rows stay valid without a bank assigned; they
            // read as null until a bank is set.
            migrationBuilder.AddColumn<int>(
                name: "BankId",
                schema: "Supplier",
                table: "SupplierBankAccounts",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "BankId",
                schema: "Customer",
                table: "CustomerBankAccounts",
                type: "int",
                nullable: true);

            // An index on each new foreign-key column lets lookups and joins by bank avoid
            // scanning the whole account table.
            migrationBuilder.CreateIndex(
                name: "IX_SupplierBankAccounts_BankId",
                schema: "Supplier",
                table: "SupplierBankAccounts",
                column: "BankId");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerBankAccounts_BankId",
                schema: "Customer",
                table: "CustomerBankAccounts",
                column: "BankId");

            // NoAction means the database rejects deleting a bank that accounts still reference,
            // rather than cascading the delete or nulling the reference.
            migrationBuilder.AddForeignKey(
                name: "FK_CustomerBankAccounts_Banks_BankId",
                schema: "Customer",
                table: "CustomerBankAccounts",
                column: "BankId",
                principalSchema: "Finance",
                principalTable: "Banks",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);

            migrationBuilder.AddForeignKey(
                name: "FK_SupplierBankAccounts_Banks_BankId",
                schema: "Supplier",
                table: "SupplierBankAccounts",
                column: "BankId",
                principalSchema: "Finance",
                principalTable: "Banks",
                principalColumn: "Id",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys are dropped first because the database refuses to drop an index or
            // column that a constraint still depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_CustomerBankAccounts_Banks_BankId",
                schema: "Customer",
                table: "CustomerBankAccounts");

            migrationBuilder.DropForeignKey(
                name: "FK_SupplierBankAccounts_Banks_BankId",
                schema: "Supplier",
                table: "SupplierBankAccounts");

            migrationBuilder.DropIndex(
                name: "IX_SupplierBankAccounts_BankId",
                schema: "Supplier",
                table: "SupplierBankAccounts");

            migrationBuilder.DropIndex(
                name: "IX_CustomerBankAccounts_BankId",
                schema: "Customer",
                table: "CustomerBankAccounts");

            // Dropping the columns last discards any bank links stored in them, so a rollback does
            // not keep these values.
            migrationBuilder.DropColumn(
                name: "BankId",
                schema: "Supplier",
                table: "SupplierBankAccounts");

            migrationBuilder.DropColumn(
                name: "BankId",
                schema: "Customer",
                table: "CustomerBankAccounts");
        }
    }
}
