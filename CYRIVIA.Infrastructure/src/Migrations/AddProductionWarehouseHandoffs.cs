/*
 * Reverts the migration by dropping the ProductionWarehouseHandoffs table from the Warehouse
 * schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddProductionWarehouseHandoffs : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The schema must be named here, because without it the drop would target the default
            // schema; all rows in the table are lost.
            migrationBuilder.DropTable(
                name: "ProductionWarehouseHandoffs",
                schema: "Warehouse");
        }
    }
}
