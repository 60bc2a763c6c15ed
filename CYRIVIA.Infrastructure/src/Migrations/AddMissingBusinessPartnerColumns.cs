/*
 * Reverts a schema change on the MDM, Production and Sales schemas, and EF Core runs `Down` when
 * this migration is rolled back. It undoes the change in a set order. First it removes the foreign
 * keys that point at the extra tables, then those tables in `dbo`, then the indexes on the key
 * columns, and last the added columns themselves. Every step only removes objects, so any data
 * held in them is lost and cannot be restored by running the migration again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddMissingBusinessPartnerColumns : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Foreign keys go first because `DeliveryZones` and `ProductionGroups` are dropped
            // below. A table still referenced by a foreign key cannot be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_BusinessPartners_DeliveryZones_DeliveryZoneId",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropForeignKey(
                name: "FK_ProductionOrders_Employees_AssignedEmployeeId",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropForeignKey(
                name: "FK_ProductionOrders_ProductionGroups_ProductionGroupId",
                schema: "Production",
                table: "ProductionOrders");

            // Only the constraint to `ShiftDefinitions` is removed here; that table is not dropped
            // in this method, and only the `ShiftId` column that referenced it goes later.
            migrationBuilder.DropForeignKey(
                name: "FK_ProductionOrders_ShiftDefinitions_ShiftId",
                schema: "Production",
                table: "ProductionOrders");

            // The three tables live in `dbo`, unlike the tables they were linked to, so the schema
            // must match exactly or the drop targets a missing object.
            migrationBuilder.DropTable(
                name: "DeliveryZones",
                schema: "dbo");

            migrationBuilder.DropTable(
                name: "ProductionGroups",
                schema: "dbo");

            // Dropping `ProductionOrderLines` also discards all its rows along with any
            // constraints defined on the table itself.
            migrationBuilder.DropTable(
                name: "ProductionOrderLines",
                schema: "dbo");

            // Indexes on the foreign-key columns are removed before the columns, so each column
            // drop below does not meet an index still built on it.
            migrationBuilder.DropIndex(
                name: "IX_ProductionOrders_AssignedEmployeeId",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropIndex(
                name: "IX_ProductionOrders_ProductionGroupId",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropIndex(
                name: "IX_ProductionOrders_ShiftId",
                schema: "Production",
                table: "ProductionOrders");

            // This is the single index on `BusinessPartners`, paired with the `DeliveryZoneId`
            // column dropped further down.
            migrationBuilder.DropIndex(
                name: "IX_BusinessPartners_DeliveryZoneId",
                schema: "MDM",
                table: "BusinessPartners");

            // The case-packing columns on sales order lines are removed with their stored values.
            migrationBuilder.DropColumn(
                name: "CaseQuantity",
                schema: "Sales",
                table: "SalesOrderDetails");

            migrationBuilder.DropColumn(
                name: "UnitsPerCase",
                schema: "Sales",
                table: "SalesOrderDetails");

            // This is the first of the ProductionOrders columns. Its index and foreign key to
            // `Employees` were already dropped above, which lets it go without a dependency error.
            migrationBuilder.DropColumn(
                name: "AssignedEmployeeId",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "IsPackagingComplete",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "IsProductionComplete",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "LaborCost",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "MaterialCost",
                schema: "Production",
                table: "ProductionOrders");

            // `ProductionGroupId` can be removed only because its constraint, index and referenced
            // table are all already gone.
            migrationBuilder.DropColumn(
                name: "ProductionGroupId",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "ScrapPercentage",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "ScrapQuantity",
                schema: "Production",
                table: "ProductionOrders");

            // `ShiftId` is dropped after its index and constraint, for the same reason as the
            // other key columns.
            migrationBuilder.DropColumn(
                name: "ShiftId",
                schema: "Production",
                table: "ProductionOrders");

            migrationBuilder.DropColumn(
                name: "TotalCost",
                schema: "Production",
                table: "ProductionOrders");

            // The BusinessPartners columns cover credit, payment and delivery details. Their
            // values are discarded on rollback.
            migrationBuilder.DropColumn(
                name: "AveragePaymentDays",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "CreditBlockReason",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "CreditRating",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "CreditStatus",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "CreditUsed",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "DeliveryDays",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "DeliveryNotes",
                schema: "MDM",
                table: "BusinessPartners");

            // `DeliveryZoneId` follows the drop of its foreign key, its index and the
            // `DeliveryZones` table.
            migrationBuilder.DropColumn(
                name: "DeliveryZoneId",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "IsCreditBlocked",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "LastPaymentDate",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "PaymentDueDays",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "PreferredDeliveryTimeEnd",
                schema: "MDM",
                table: "BusinessPartners");

            migrationBuilder.DropColumn(
                name: "PreferredDeliveryTimeStart",
                schema: "MDM",
                table: "BusinessPartners");

            // `RouteOrder` is the last column removed. After this step no object named in this
            // method remains in the database.
            migrationBuilder.DropColumn(
                name: "RouteOrder",
                schema: "MDM",
                table: "BusinessPartners");
        }
    }
}
