/*
 * Rolls back the migration by removing the System.CodeSequences table and the DowntimeReason
 * column of Production.OEERecords.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddCodeSequencesTable : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored sequence row as well.
            migrationBuilder.DropTable(
                name: "CodeSequences",
                schema: "System");

            // Any recorded downtime reasons are lost when this column is dropped.
            migrationBuilder.DropColumn(
                name: "DowntimeReason",
                schema: "Production",
                table: "OEERecords");
        }
    }
}
