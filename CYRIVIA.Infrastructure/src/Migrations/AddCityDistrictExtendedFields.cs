/*
 * Extends the MDM schema's Districts and Cities tables with geographic and contact columns, and
 * removes them again on rollback. Entity Framework Core runs Up when this migration is applied to
 * a database bound to CyriviaDbContext and Down when it is reverted, picking the migration by the
 * identifier in its Migration attribute. Up only adds columns and Down only drops the same
 * thirteen. Applying and then reverting therefore restores the earlier table shapes but discards
 * any values written in between.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260315034654_AddCityDistrictExtendedFields")]
    public partial class AddCityDistrictExtendedFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Districts gets two nullable int columns, Area and Population. Existing rows receive
            // NULL, so no default is needed and the add succeeds on a table that already holds
            // data.
            migrationBuilder.AddColumn<int>(
                name: "Area",
                schema: "MDM",
                table: "Districts",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Population",
                schema: "MDM",
                table: "Districts",
                type: "int",
                nullable: true);

            // Altitude, Area and Population on Cities are plain int, so they hold whole numbers
            // within the 32-bit signed range.
            migrationBuilder.AddColumn<int>(
                name: "Altitude",
                schema: "MDM",
                table: "Cities",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Area",
                schema: "MDM",
                table: "Cities",
                type: "int",
                nullable: true);

            // The text columns are nvarchar(max) with no length cap. Each is nullable, so existing
            // city rows stay valid with NULL.
            migrationBuilder.AddColumn<string>(
                name: "GoogleMapsUrl",
                schema: "MDM",
                table: "Cities",
                type: "nvarchar(max)",
                nullable: true);

            // IsCoastal and IsMetropolitan are non-nullable bit columns. The default of false lets
            // them be added to a populated table, filling each existing row with false instead of
            // failing the NOT NULL rule.
            migrationBuilder.AddColumn<bool>(
                name: "IsCoastal",
                schema: "MDM",
                table: "Cities",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsMetropolitan",
                schema: "MDM",
                table: "Cities",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Latitude and Longitude use decimal(18,4), which allows fourteen digits before the
            // point and four after. A coordinate such as 41.012345 is therefore kept only to about
            // 41.0123.
            migrationBuilder.AddColumn<decimal>(
                name: "Latitude",
                schema: "MDM",
                table: "Cities",
                type: "decimal(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "Longitude",
                schema: "MDM",
                table: "Cities",
                type: "decimal(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OpenStreetMapUrl",
                schema: "MDM",
                table: "Cities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "PhoneAreaCode",
                schema: "MDM",
                table: "Cities",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Population",
                schema: "MDM",
                table: "Cities",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Region",
                schema: "MDM",
                table: "Cities",
                type: "nvarchar(max)",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes exactly the columns Up added, so any data stored in them is lost on
            // rollback. This migration creates no key or index on them, so the drop order carries
            // no dependency.
            migrationBuilder.DropColumn(
                name: "Area",
                schema: "MDM",
                table: "Districts");

            migrationBuilder.DropColumn(
                name: "Population",
                schema: "MDM",
                table: "Districts");

            migrationBuilder.DropColumn(
                name: "Altitude",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "Area",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "GoogleMapsUrl",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "IsCoastal",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "IsMetropolitan",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "Latitude",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "Longitude",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "OpenStreetMapUrl",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "PhoneAreaCode",
                schema: "MDM",
                table: "Cities");

            migrationBuilder.DropColumn(
                name: "Population",
                schema: "MDM",
                table: "Cities");

            // Dropping Region, the last column Up added, returns Cities to the shape it had before
            // this migration.
            migrationBuilder.DropColumn(
                name: "Region",
                schema: "MDM",
                table: "Cities");
        }
    }
}
