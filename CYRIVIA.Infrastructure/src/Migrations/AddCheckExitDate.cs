/*
 * An Entity Framework Core migration that adds a nullable ExitDate column to the Finance.Checks
 * table when applied and removes it again when rolled back.
 */
using System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260307102742_AddCheckExitDate")]
    public partial class AddCheckExitDate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing check rows receive NULL and no default
            // value is needed.
            migrationBuilder.AddColumn<DateTime>(
                name: "ExitDate",
                schema: "Finance",
                table: "Checks",
                type: "datetime2",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column on rollback discards any exit dates already stored.
            migrationBuilder.DropColumn(
                name: "ExitDate",
                schema: "Finance",
                table: "Checks");
        }
    }
}
