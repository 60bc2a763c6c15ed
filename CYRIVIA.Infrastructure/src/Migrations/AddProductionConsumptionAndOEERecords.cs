/*
 * Undoes a database migration by dropping the OEERecords and ProductionConsumptions tables from
 * the Production schema, deleting their rows.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    public partial class AddProductionConsumptionAndOEERecords : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The schema is named explicitly; without it, the drop would target a table of this
            // name in the default schema.
            migrationBuilder.DropTable(
                name: "OEERecords",
                schema: "Production");

            migrationBuilder.DropTable(
                name: "ProductionConsumptions",
                schema: "Production");
        }
    }
}
