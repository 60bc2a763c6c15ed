/*
 * Migration that changes the Sales schema in both directions. Up narrows DriverTcNo on
 * DeliveryNotes to 11 characters, adds a nullable SalesOrderIds text column of up to 500
 * characters, and lets SalesOrderDetailId on DeliveryNoteDetails hold null. Down reverses each of
 * these changes.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260227225236_AddMultiOrderDeliveryNoteSupport")]
    public partial class AddMultiOrderDeliveryNoteSupport : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQL Server rejects a narrowing ALTER that would truncate data, so every existing
            // value must already be 11 characters or fewer.
            migrationBuilder.AlterColumn<string>(
                name: "DriverTcNo",
                table: "DeliveryNotes",
                type: "nvarchar(11)",
                maxLength: 11,
                schema: "Sales",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(max)",
                oldNullable: true);

            // Being nullable, the new column needs no default for rows that already exist.
            migrationBuilder.AddColumn<string>(
                name: "SalesOrderIds",
                table: "DeliveryNotes",
                type: "nvarchar(500)",
                maxLength: 500,
                schema: "Sales",
                nullable: true);

            // Dropping NOT NULL lets detail rows be stored without a SalesOrderDetailId value.
            migrationBuilder.AlterColumn<int>(
                name: "SalesOrderDetailId",
                table: "DeliveryNoteDetails",
                type: "int",
                schema: "Sales",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "int");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any values stored in SalesOrderIds are lost once this column is dropped.
            migrationBuilder.DropColumn(
                name: "SalesOrderIds",
                table: "DeliveryNotes",
                schema: "Sales");

            // Widening back to nvarchar(max) keeps all existing values intact.
            migrationBuilder.AlterColumn<string>(
                name: "DriverTcNo",
                table: "DeliveryNotes",
                type: "nvarchar(max)",
                schema: "Sales",
                nullable: true,
                oldClrType: typeof(string),
                oldType: "nvarchar(11)",
                oldMaxLength: 11,
                oldNullable: true);

            // The default of 0 gives the column a value once it becomes required, since detail
            // rows left null cannot satisfy NOT NULL.
            migrationBuilder.AlterColumn<int>(
                name: "SalesOrderDetailId",
                table: "DeliveryNoteDetails",
                type: "int",
                schema: "Sales",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "int",
                oldNullable: true);
        }
    }
}
