/*
 * Reverts the product module schema by dropping eight dbo tables in the listed sequence, one
 * DropTable call per table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <summary>
    /// Add product module entities: Barcode, Cost, and related tables
    /// </summary>
    public partial class AddProductModuleEntities : Migration
    {
        /// <summary>
        /// Runs when this migration is rolled back; each drop removes the table along with all of
        /// its rows.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A table that references another must be dropped before the one it references, so
            // keep this order when adding tables.
            migrationBuilder.DropTable(name: "LabelTemplates", schema: "dbo");
            migrationBuilder.DropTable(name: "OperationSteps", schema: "dbo");
            migrationBuilder.DropTable(name: "ProductCartons", schema: "dbo");
            migrationBuilder.DropTable(name: "ProductCostDetails", schema: "dbo");
            migrationBuilder.DropTable(name: "ProductPackagings", schema: "dbo");
            migrationBuilder.DropTable(name: "OperationProcedures", schema: "dbo");
            migrationBuilder.DropTable(name: "ProductCosts", schema: "dbo");
            migrationBuilder.DropTable(name: "ProductBarcodes", schema: "dbo");
        }
    }
}
