/*
 * Adds an optional currency reference to price list items in the MDM schema and removes it again
 * on rollback. Up adds a nullable CurrencyId column, indexes it and ties it to Currencies.Id with
 * a foreign key. Down undoes these steps in reverse order.
 */
using Microsoft.EntityFrameworkCore;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251223190223_AddCurrencyToPriceListItem")]
    public partial class AddCurrencyToPriceListItem : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get null and need no default currency.
            migrationBuilder.AddColumn<int>(
                name: "CurrencyId",
                schema: "MDM",
                table: "PriceListItems",
                type: "int",
                nullable: true);

            // Indexes the foreign key column, which speeds up joins and the parent-row checks made
            // when a currency is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_PriceListItems_CurrencyId",
                schema: "MDM",
                table: "PriceListItems",
                column: "CurrencyId");

            // Restrict makes deleting a currency fail while any item still points to it; items
            // with a null CurrencyId are not checked.
            migrationBuilder.AddForeignKey(
                name: "FK_PriceListItems_Currencies_CurrencyId",
                schema: "MDM",
                table: "PriceListItems",
                column: "CurrencyId",
                principalSchema: "MDM",
                principalTable: "Currencies",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because it depends on the column and uses the index.
            migrationBuilder.DropForeignKey(
                name: "FK_PriceListItems_Currencies_CurrencyId",
                schema: "MDM",
                table: "PriceListItems");

            migrationBuilder.DropIndex(
                name: "IX_PriceListItems_CurrencyId",
                schema: "MDM",
                table: "PriceListItems");

            // Dropping the column discards every stored currency assignment.
            migrationBuilder.DropColumn(
                name: "CurrencyId",
                schema: "MDM",
                table: "PriceListItems");
        }
    }
}
