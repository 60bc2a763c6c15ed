/*
 * Links cash registers, business partners and bank accounts to accounting accounts by adding a
 * nullable AccountId column to each of the three tables, which sit in three different schemas.
 * Each new column is indexed and given a foreign key to Accounting.Accounts.Id. Up builds in the
 * order columns, then indexes, then keys, because each step needs the one before it to exist. Down
 * undoes the same objects in reverse order: keys, then indexes, then columns.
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
    [Migration("20260307210143_AddAccountRelationships")]
    public partial class AddAccountRelationships : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in the table get NULL and no default value is needed; a
            // non-null column on a populated table would need one.
            migrationBuilder.AddColumn<int>(
                name: "AccountId",
                schema: "dbo",
                table: "CashRegisters",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "AccountId",
                schema: "MDM",
                table: "BusinessPartners",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "AccountId",
                schema: "Finance",
                table: "BankAccounts",
                type: "int",
                nullable: true);

            // Indexes the new columns so joins to Accounts, and the check run when an account is
            // deleted, can look up referencing rows without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_CashRegisters_AccountId",
                schema: "dbo",
                table: "CashRegisters",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_BusinessPartners_AccountId",
                schema: "MDM",
                table: "BusinessPartners",
                column: "AccountId");

            migrationBuilder.CreateIndex(
                name: "IX_BankAccounts_AccountId",
                schema: "Finance",
                table: "BankAccounts",
                column: "AccountId");

            // Restrict makes deleting an Accounts row fail while any bank account, partner or
            // register still points at it, rather than cascading the delete or setting the link to
            // NULL. Rows whose AccountId is NULL are not checked.
            migrationBuilder.AddForeignKey(
                name: "FK_BankAccounts_Accounts_AccountId",
                schema: "Finance",
                table: "BankAccounts",
                column: "AccountId",
                principalSchema: "Accounting",
                principalTable: "Accounts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_BusinessPartners_Accounts_AccountId",
                schema: "MDM",
                table: "BusinessPartners",
                column: "AccountId",
                principalSchema: "Accounting",
                principalTable: "Accounts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_CashRegisters_Accounts_AccountId",
                schema: "dbo",
                table: "CashRegisters",
                column: "AccountId",
                principalSchema: "Accounting",
                principalTable: "Accounts",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first because a column can't be dropped while a constraint still
            // refers to it.
            migrationBuilder.DropForeignKey(
                name: "FK_BankAccounts_Accounts_AccountId",
                schema: "Finance",
                table: "BankAccounts");

            migrationBuilder.DropForeignKey(
                name: "FK_BusinessPartners_Accounts_AccountId",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropForeignKey(
                name: "FK_CashRegisters_Accounts_AccountId",
                schema: "dbo",
                table: "CashRegisters");

            // Indexes are dropped before the columns because a column can't be removed while an
            // index still covers it.
            migrationBuilder.DropIndex(
                name: "IX_CashRegisters_AccountId",
                schema: "dbo",
                table: "CashRegisters");

            migrationBuilder.DropIndex(
                name: "IX_BusinessPartners_AccountId",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropIndex(
                name: "IX_BankAccounts_AccountId",
                schema: "Finance",
                table: "BankAccounts");

            // Dropping the columns discards every account link stored since Up ran, so rolling
            // back and reapplying leaves all three columns NULL.
            migrationBuilder.DropColumn(
                name: "AccountId",
                schema: "dbo",
                table: "CashRegisters");

            migrationBuilder.DropColumn(
                name: "AccountId",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "AccountId",
                schema: "Finance",
                table: "BankAccounts");
        }
    }
}
