/*
 * EF Core migration for the Sales schema that lets sales invoices and delivery notes exist without
 * a sales order by making their SalesOrderId nullable. It also adds dispatch and e-invoice columns
 * to SalesInvoices and a driver column to DeliveryNotes. Up drops both order foreign keys, alters
 * the columns, adds the new columns and then re-creates the keys. Down undoes this in the same
 * drop, change, re-create order. Down restores the keys with Restrict, while Up re-creates them
 * without an onDelete argument, so EF's default NoAction applies.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddEInvoiceFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQL Server rejects ALTER COLUMN on a column that a foreign key constraint uses, so
            // both keys must be dropped before SalesOrderId can change and re-added only after it
            // has changed.
            migrationBuilder.DropForeignKey(
                name: "FK_DeliveryNotes_SalesOrders_SalesOrderId",
                table: "DeliveryNotes",
                schema: "Sales");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesInvoices_SalesOrders_SalesOrderId",
                table: "SalesInvoices",
                schema: "Sales");

            // Only nullability changes here; the type stays int, so existing order references keep
            // their values.
            migrationBuilder.AlterColumn<int>(
                name: "SalesOrderId",
                table: "SalesInvoices",
                type: "int",
                schema: "Sales",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "int");

            // Delivery note references are held as one free-form string, not as a relation, so the
            // database has no key that checks these ids.
            migrationBuilder.AddColumn<string>(
                name: "DeliveryNoteIds",
                table: "SalesInvoices",
                type: "nvarchar(max)",
                schema: "Sales",
                nullable: true);

            // Nullable, so existing invoices simply get no dispatch date.
            migrationBuilder.AddColumn<DateTime>(
                name: "DispatchDate",
                table: "SalesInvoices",
                type: "datetime2",
                schema: "Sales",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "DispatchNumber",
                table: "SalesInvoices",
                type: "nvarchar(max)",
                schema: "Sales",
                nullable: true);

            // Non-nullable, so rows already in the table need a value; the default of 0 fills
            // them, and the schema change fails without it.
            migrationBuilder.AddColumn<int>(
                name: "EInvoiceScenario",
                table: "SalesInvoices",
                type: "int",
                schema: "Sales",
                nullable: false,
                defaultValue: 0);

            // Existing invoices receive an empty string, which meets the non-null rule without
            // inventing a type code.
            migrationBuilder.AddColumn<string>(
                name: "InvoiceTypeCode",
                table: "SalesInvoices",
                type: "nvarchar(max)",
                schema: "Sales",
                nullable: false,
                defaultValue: "");

            // Same change as for invoices, so a delivery note can also exist without an order.
            migrationBuilder.AlterColumn<int>(
                name: "SalesOrderId",
                table: "DeliveryNotes",
                type: "int",
                schema: "Sales",
                nullable: true,
                oldClrType: typeof(int),
                oldType: "int");

            // Nullable, so notes created before this migration stay valid without a driver value.
            migrationBuilder.AddColumn<string>(
                name: "DriverTcNo",
                table: "DeliveryNotes",
                type: "nvarchar(max)",
                schema: "Sales",
                nullable: true);

            // With no onDelete given, the database uses NoAction; rows whose SalesOrderId is null
            // are not checked against SalesOrders.
            migrationBuilder.AddForeignKey(
                name: "FK_DeliveryNotes_SalesOrders_SalesOrderId",
                table: "DeliveryNotes",
                column: "SalesOrderId",
                schema: "Sales",
                principalSchema: "Sales",
                principalTable: "SalesOrders",
                principalColumn: "Id");

            migrationBuilder.AddForeignKey(
                name: "FK_SalesInvoices_SalesOrders_SalesOrderId",
                table: "SalesInvoices",
                column: "SalesOrderId",
                schema: "Sales",
                principalSchema: "Sales",
                principalTable: "SalesOrders",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down also has to drop the keys first, for the same ALTER COLUMN reason as in Up.
            migrationBuilder.DropForeignKey(
                name: "FK_DeliveryNotes_SalesOrders_SalesOrderId",
                table: "DeliveryNotes",
                schema: "Sales");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesInvoices_SalesOrders_SalesOrderId",
                table: "SalesInvoices",
                schema: "Sales");

            // Dropping the added columns discards any data written to them since Up ran; running
            // Up again brings them back empty or with their defaults.
            migrationBuilder.DropColumn(
                name: "DeliveryNoteIds",
                table: "SalesInvoices",
                schema: "Sales");

            migrationBuilder.DropColumn(
                name: "DispatchDate",
                table: "SalesInvoices",
                schema: "Sales");

            migrationBuilder.DropColumn(
                name: "DispatchNumber",
                table: "SalesInvoices",
                schema: "Sales");

            migrationBuilder.DropColumn(
                name: "EInvoiceScenario",
                table: "SalesInvoices",
                schema: "Sales");

            migrationBuilder.DropColumn(
                name: "InvoiceTypeCode",
                table: "SalesInvoices",
                schema: "Sales");

            migrationBuilder.DropColumn(
                name: "DriverTcNo",
                table: "DeliveryNotes",
                schema: "Sales");

            // The column turns back into non-null int, and rows holding null at that point are
            // given the default of 0 instead.
            migrationBuilder.AlterColumn<int>(
                name: "SalesOrderId",
                table: "SalesInvoices",
                type: "int",
                schema: "Sales",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "int",
                oldNullable: true);

            migrationBuilder.AlterColumn<int>(
                name: "SalesOrderId",
                table: "DeliveryNotes",
                type: "int",
                schema: "Sales",
                nullable: false,
                defaultValue: 0,
                oldClrType: typeof(int),
                oldType: "int",
                oldNullable: true);

            // Restrict makes the database reject deleting a sales order that a delivery note still
            // references, which is stricter than the default NoAction that Up uses.
            migrationBuilder.AddForeignKey(
                name: "FK_DeliveryNotes_SalesOrders_SalesOrderId",
                table: "DeliveryNotes",
                column: "SalesOrderId",
                schema: "Sales",
                principalSchema: "Sales",
                principalTable: "SalesOrders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Invoices get the same Restrict rule, so deleting a sales order is refused while an
            // invoice still points at it.
            migrationBuilder.AddForeignKey(
                name: "FK_SalesInvoices_SalesOrders_SalesOrderId",
                table: "SalesInvoices",
                column: "SalesOrderId",
                schema: "Sales",
                principalSchema: "Sales",
                principalTable: "SalesOrders",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
