/*
 * Adds billing and shipping purpose flags to the addresses table and sets their starting values
 * from the existing IsHeadquarters column, while Down removes both flags again.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260324195544_AddAddressPurposeFlags")]
    public partial class AddAddressPurposeFlags : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of true fills every existing row,
            // and it stays on the column for later inserts.
            migrationBuilder.AddColumn<bool>(
                name: "IsBillingAddress",
                table: "addresses",
                type: "bit",
                nullable: false,
                defaultValue: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsShippingAddress",
                table: "addresses",
                type: "bit",
                nullable: false,
                defaultValue: true);

            // This must run after both AddColumn calls so the columns exist; a row with
            // IsHeadquarters = 0 ends with both flags 0, while headquarters rows keep 1.
            migrationBuilder.Sql(
                "UPDATE addresses SET IsBillingAddress = 0, IsShippingAddress = 0 WHERE IsHeadquarters = 0;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any flag values, so running Up again derives them from
            // IsHeadquarters.
            migrationBuilder.DropColumn(
                name: "IsBillingAddress",
                table: "addresses");

            migrationBuilder.DropColumn(
                name: "IsShippingAddress",
                table: "addresses");
        }
    }
}
