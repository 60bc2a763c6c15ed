/*
 * Undoes the production management schema changes by dropping four dbo tables and removing the
 * BOMType column from Production.BillOfMaterials.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddProductionManagementEntities : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "BOMOutputs",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "PackagingOrderLines",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "ProductionOrderOutputs",
                schema: "dbo");

            // Dropped after PackagingOrderLines, so any foreign key from those lines to this table
            // is already gone.
            migrationBuilder.DropTable(
                name: "PackagingOrders",
                schema: "dbo");

            // Every stored BOMType value is lost.
            migrationBuilder.DropColumn(
                name: "BOMType",
                schema: "Production",
                table: "BillOfMaterials");
        }
    }
}
