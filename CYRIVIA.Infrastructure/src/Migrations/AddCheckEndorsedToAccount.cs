/*
 * An Entity Framework Core migration that lets a check in Finance.Checks be endorsed to a ledger
 * account, alongside its customer and supplier endorsement columns. Up adds the nullable account
 * column, indexes all three endorsement columns, and ties each to its parent table with a foreign
 * key. Down undoes these steps in reverse: constraints first, then indexes, then the added column.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260307174150_AddCheckEndorsedToAccount")]
    public partial class AddCheckEndorsedToAccount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing check rows stay valid with NULL and need no default value.
            migrationBuilder.AddColumn<int>(
                name: "EndorsedToAccountId",
                schema: "Finance",
                table: "Checks",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Checks_EndorsedToAccountId",
                schema: "Finance",
                table: "Checks",
                column: "EndorsedToAccountId");

            // This column and the supplier one below are only indexed and constrained here, not
            // added, so they must already exist in Finance.Checks or this step fails.
            migrationBuilder.CreateIndex(
                name: "IX_Checks_EndorsedToCustomerId",
                schema: "Finance",
                table: "Checks",
                column: "EndorsedToCustomerId");

            migrationBuilder.CreateIndex(
                name: "IX_Checks_EndorsedToSupplierId",
                schema: "Finance",
                table: "Checks",
                column: "EndorsedToSupplierId");

            // No onDelete is passed, so EF Core's default NoAction applies. This key crosses
            // schemas, from Finance into Accounting.
            migrationBuilder.AddForeignKey(
                name: "FK_Checks_Accounts_EndorsedToAccountId",
                schema: "Finance",
                table: "Checks",
                column: "EndorsedToAccountId",
                principalSchema: "Accounting",
                principalTable: "Accounts",
                principalColumn: "Id");

            // Restrict blocks deleting a business partner while any check still names it as the
            // endorsed customer.
            migrationBuilder.AddForeignKey(
                name: "FK_Checks_BusinessPartners_EndorsedToCustomerId",
                schema: "Finance",
                table: "Checks",
                column: "EndorsedToCustomerId",
                principalSchema: "MDM",
                principalTable: "BusinessPartners",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Points at the same BusinessPartners table as the customer key, so one partner row
            // can be referenced through either column.
            migrationBuilder.AddForeignKey(
                name: "FK_Checks_BusinessPartners_EndorsedToSupplierId",
                schema: "Finance",
                table: "Checks",
                column: "EndorsedToSupplierId",
                principalSchema: "MDM",
                principalTable: "BusinessPartners",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first because they depend on the indexed column that is dropped
            // last.
            migrationBuilder.DropForeignKey(
                name: "FK_Checks_Accounts_EndorsedToAccountId",
                schema: "Finance",
                table: "Checks");

            migrationBuilder.DropForeignKey(
                name: "FK_Checks_BusinessPartners_EndorsedToCustomerId",
                schema: "Finance",
                table: "Checks");

            migrationBuilder.DropForeignKey(
                name: "FK_Checks_BusinessPartners_EndorsedToSupplierId",
                schema: "Finance",
                table: "Checks");

            migrationBuilder.DropIndex(
                name: "IX_Checks_EndorsedToAccountId",
                schema: "Finance",
                table: "Checks");

            migrationBuilder.DropIndex(
                name: "IX_Checks_EndorsedToCustomerId",
                schema: "Finance",
                table: "Checks");

            migrationBuilder.DropIndex(
                name: "IX_Checks_EndorsedToSupplierId",
                schema: "Finance",
                table: "Checks");

            // Only the account column is removed, since Up did not create the customer and
            // supplier columns.
            migrationBuilder.DropColumn(
                name: "EndorsedToAccountId",
                schema: "Finance",
                table: "Checks");
        }
    }
}
