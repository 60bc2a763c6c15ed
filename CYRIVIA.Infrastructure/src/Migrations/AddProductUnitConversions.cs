/*
 * Reverts this migration by dropping the ProductUnitConversions table from the MDM schema, so any
 * rows it holds are lost.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddProductUnitConversions : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The schema must be given, or the drop looks for the table in the default schema
            // instead.
            migrationBuilder.DropTable(
                name: "ProductUnitConversions",
                schema: "MDM");
        }
    }
}
