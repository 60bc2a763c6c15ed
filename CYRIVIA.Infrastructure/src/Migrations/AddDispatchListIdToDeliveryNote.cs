/*
 * Adds an optional link from each sales delivery note to a dispatch list. Up adds the column
 * first, indexes it, then ties it by foreign key to the dispatch list's Id, while Down undoes
 * these steps in the reverse order.
 */
#nullable disable

using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260324213031_AddDispatchListIdToDeliveryNote")]
    public partial class AddDispatchListIdToDeliveryNote : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing delivery notes get NULL and need no dispatch
            // list.
            migrationBuilder.AddColumn<int>(
                name: "DispatchListId",
                schema: "Sales",
                table: "DeliveryNotes",
                type: "int",
                nullable: true);

            // Indexes the new column for lookups and joins by dispatch list.
            migrationBuilder.CreateIndex(
                name: "IX_DeliveryNotes_DispatchListId",
                schema: "Sales",
                table: "DeliveryNotes",
                column: "DispatchListId");

            // Must come after the column exists; the key crosses from the Sales schema to dbo.
            migrationBuilder.AddForeignKey(
                name: "FK_DeliveryNotes_DispatchLists_DispatchListId",
                schema: "Sales",
                table: "DeliveryNotes",
                column: "DispatchListId",
                principalSchema: "dbo",
                principalTable: "DispatchLists",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first, because the column can't be dropped while the key still
            // refers to it.
            migrationBuilder.DropForeignKey(
                name: "FK_DeliveryNotes_DispatchLists_DispatchListId",
                schema: "Sales",
                table: "DeliveryNotes");

            migrationBuilder.DropIndex(
                name: "IX_DeliveryNotes_DispatchListId",
                schema: "Sales",
                table: "DeliveryNotes");

            // Any dispatch-list links stored on delivery notes are lost here.
            migrationBuilder.DropColumn(
                name: "DispatchListId",
                schema: "Sales",
                table: "DeliveryNotes");
        }
    }
}
