/*
 * Rolls back the barcode generation schema by dropping two tables from the MDM schema when this
 * Entity Framework Core migration is reverted.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddBarcodeGenerationSystem : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // MigrationBuilder runs operations in call order, so BrandBarcodeConfigs is dropped
            // before BarcodePrefixes.
            migrationBuilder.DropTable(
                name: "BrandBarcodeConfigs",
                schema: "MDM");

            migrationBuilder.DropTable(
                name: "BarcodePrefixes",
                schema: "MDM");
        }
    }
}
