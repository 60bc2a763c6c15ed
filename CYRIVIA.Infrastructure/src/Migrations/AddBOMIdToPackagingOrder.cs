/*
 * Adds an optional link from each packaging order to a bill of materials, as a nullable column, an
 * index and a foreign key. The foreign key crosses schemas, from dbo.PackagingOrders to
 * Production.BillOfMaterials. Down undoes the same three steps in reverse order.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260228074748_AddBOMIdToPackagingOrder")]
    public partial class AddBOMIdToPackagingOrder : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing PackagingOrders rows get NULL and need no
            // backfill; a NULL BOMId means the order has no bill of materials.
            migrationBuilder.AddColumn<int>(
                name: "BOMId",
                schema: "dbo",
                table: "PackagingOrders",
                type: "int",
                nullable: true);

            // Indexing BOMId speeds up lookups of packaging orders by bill of materials.
            migrationBuilder.CreateIndex(
                name: "IX_PackagingOrders_BOMId",
                schema: "dbo",
                table: "PackagingOrders",
                column: "BOMId");

            migrationBuilder.AddForeignKey(
                name: "FK_PackagingOrders_BillOfMaterials_BOMId",
                schema: "dbo",
                table: "PackagingOrders",
                column: "BOMId",
                principalSchema: "Production",
                principalTable: "BillOfMaterials",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first, because the column cannot be dropped while the foreign
            // key still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_PackagingOrders_BillOfMaterials_BOMId",
                schema: "dbo",
                table: "PackagingOrders");

            migrationBuilder.DropIndex(
                name: "IX_PackagingOrders_BOMId",
                schema: "dbo",
                table: "PackagingOrders");

            // Dropping the column discards every stored BOMId, so a rollback loses these links.
            migrationBuilder.DropColumn(
                name: "BOMId",
                schema: "dbo",
                table: "PackagingOrders");
        }
    }
}
