/*
 * Extends the Finance.Checks table with four columns for entry and exit data on a check: an entry
 * date, entry and exit receipt numbers, and a separate-drawer flag. Up adds them and Down drops
 * the same four, so applying then reverting leaves the table as it was, minus any values stored in
 * these columns.
 */
using System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CYRIVIA.Infrastructure.Migrations;

    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260307082631_AddCheckEntryExitFields")]
    public partial class AddCheckEntryExitFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist take NULL and no default is needed.
            migrationBuilder.AddColumn<DateTime>(
                name: "EntryDate",
                schema: "Finance",
                table: "Checks",
                type: "datetime2",
                nullable: true);

            // The nvarchar length and maxLength both hold 50, and a longer value is rejected by
            // the database.
            migrationBuilder.AddColumn<string>(
                name: "EntryReceiptNumber",
                schema: "Finance",
                table: "Checks",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ExitReceiptNumber",
                schema: "Finance",
                table: "Checks",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);

            // Non-nullable, so defaultValue false is what lets existing rows get a value when the
            // column is added.
            migrationBuilder.AddColumn<bool>(
                name: "HasSeparateDrawer",
                schema: "Finance",
                table: "Checks",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards every stored value, so reverting this migration cannot be undone
            // without data loss.
            migrationBuilder.DropColumn(
                name: "EntryDate",
                schema: "Finance",
                table: "Checks");

            migrationBuilder.DropColumn(
                name: "EntryReceiptNumber",
                schema: "Finance",
                table: "Checks");

            migrationBuilder.DropColumn(
                name: "ExitReceiptNumber",
                schema: "Finance",
                table: "Checks");

            migrationBuilder.DropColumn(
                name: "HasSeparateDrawer",
                schema: "Finance",
                table: "Checks");
        }
    }
