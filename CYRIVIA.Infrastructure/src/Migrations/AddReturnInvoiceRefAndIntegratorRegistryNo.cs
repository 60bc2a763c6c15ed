/*
 * Entity Framework Core schema migration: Up adds two nullable columns to Sales.SalesInvoices and
 * two required text columns to dbo.IntegratorSettings, and Down drops the same four columns to
 * restore the previous schema. The attributes bind it to CyriviaDbContext and set the migration
 * ID, which orders it among migrations and is recorded in the history table once applied.
 */
using System;
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260321203408_AddReturnInvoiceRefAndIntegratorRegistryNo")]
    public partial class AddReturnInvoiceRefAndIntegratorRegistryNo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing invoice rows are left without a value and no default is
            // needed.
            migrationBuilder.AddColumn<DateTime>(
                name: "OriginalInvoiceDate",
                schema: "Sales",
                table: "SalesInvoices",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OriginalInvoiceNumber",
                schema: "Sales",
                table: "SalesInvoices",
                type: "nvarchar(max)",
                nullable: true);

            // Non-nullable on a table that may already hold rows, so defaultValue supplies the
            // value those rows get; without it, adding the column to a populated table would fail.
            migrationBuilder.AddColumn<string>(
                name: "Headquarters",
                schema: "dbo",
                table: "IntegratorSettings",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");

            // Same as Headquarters: the default fills existing rows so the required column can be
            // added.
            migrationBuilder.AddColumn<string>(
                name: "RegistryNo",
                schema: "dbo",
                table: "IntegratorSettings",
                type: "nvarchar(max)",
                nullable: false,
                defaultValue: "");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards the data stored in it, so running Down and then Up again
            // does not bring those values back.
            migrationBuilder.DropColumn(
                name: "OriginalInvoiceDate",
                schema: "Sales",
                table: "SalesInvoices");

            migrationBuilder.DropColumn(
                name: "OriginalInvoiceNumber",
                schema: "Sales",
                table: "SalesInvoices");

            migrationBuilder.DropColumn(
                name: "Headquarters",
                schema: "dbo",
                table: "IntegratorSettings");

            migrationBuilder.DropColumn(
                name: "RegistryNo",
                schema: "dbo",
                table: "IntegratorSettings");
        }
    }
}
