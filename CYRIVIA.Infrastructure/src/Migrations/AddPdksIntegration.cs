/*
 * Undoes the Pdks integration schema by dropping the PdksConnectionSettings and
 * PdksPersonnelMappings tables from dbo, then removing the PdksEnrollId column from HR.Employees,
 * which discards the data they hold.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddPdksIntegration : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "PdksConnectionSettings",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "PdksPersonnelMappings",
                schema: "dbo");

            // Dropping this column deletes the stored enroll id on every employee row.
            migrationBuilder.DropColumn(
                name: "PdksEnrollId",
                schema: "HR",
                table: "Employees");
        }
    }
}
