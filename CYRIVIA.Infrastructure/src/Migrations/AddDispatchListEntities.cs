/*
 * Reverses a schema change by dropping the DispatchListItems table and then the DispatchLists
 * table from the dbo schema.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddDispatchListEntities : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each drop names the dbo schema explicitly, so it targets dbo whatever the
            // connection's default schema is.
            migrationBuilder.DropTable(
                name: "DispatchListItems",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "DispatchLists",
                schema: "dbo");
        }
    }
}
