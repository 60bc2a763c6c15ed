/*
 * Undoes the vehicle and driver schema by detaching Sales.DeliveryNotes from the Logistics Drivers
 * and Vehicles tables, dropping both tables, then removing the DeliveryNotes indexes and columns
 * that pointed at them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddVehicleAndDriver : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys go first because PostgreSQL refuses to drop a table that another
            // table's constraint still references.
            migrationBuilder.DropForeignKey(
                name: "FK_DeliveryNotes_Drivers_DriverId",
                schema: "Sales",
                table: "DeliveryNotes");

            migrationBuilder.DropForeignKey(
                name: "FK_DeliveryNotes_Vehicles_VehicleId",
                schema: "Sales",
                table: "DeliveryNotes");

            migrationBuilder.DropTable(
                name: "Drivers",
                schema: "Logistics");

            migrationBuilder.DropTable(
                name: "Vehicles",
                schema: "Logistics");

            // Each index is dropped before its column, since dropping the column first would
            // already remove the index and make this DropIndex fail.
            migrationBuilder.DropIndex(
                name: "IX_DeliveryNotes_DriverId",
                schema: "Sales",
                table: "DeliveryNotes");

            migrationBuilder.DropIndex(
                name: "IX_DeliveryNotes_VehicleId",
                schema: "Sales",
                table: "DeliveryNotes");

            // Once both columns are gone, DeliveryNotes rows keep no driver or vehicle reference.
            migrationBuilder.DropColumn(
                name: "DriverId",
                schema: "Sales",
                table: "DeliveryNotes");

            migrationBuilder.DropColumn(
                name: "VehicleId",
                schema: "Sales",
                table: "DeliveryNotes");
        }
    }
}
