/*
 * An Entity Framework Core migration that extends the Sales schema. Up adds five nullable approver
 * contact columns to SalesOrders and a nullable CustomerBranchId to SalesInvoices and
 * DeliveryNotes; each branch column is indexed and linked by a foreign key to
 * MDM.BusinessPartners. Down undoes this in reverse dependency order: first the foreign keys, then
 * the indexes, then the columns. Every added column is nullable, so existing rows stay valid with
 * NULL and no default value is needed.
 */
using CYRIVIA.Infrastructure.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20260216014827_AddOrderContactPerson")]
    public partial class AddOrderContactPerson : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // ApprovedByContactId is a plain int with no index or foreign key here, so the
            // database does not check it against any table.
            migrationBuilder.AddColumn<int>(
                name: "ApprovedByContactId",
                schema: "Sales",
                table: "SalesOrders",
                type: "int",
                nullable: true);

            // Each maxLength matches its nvarchar size (email 100, name 100, phone 20, title 50),
            // which keeps the EF model and the column in agreement. SQL Server rejects a longer
            // value with a truncation error instead of storing it.
            migrationBuilder.AddColumn<string>(
                name: "ApprovedByEmail",
                schema: "Sales",
                table: "SalesOrders",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ApprovedByName",
                schema: "Sales",
                table: "SalesOrders",
                type: "nvarchar(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ApprovedByPhone",
                schema: "Sales",
                table: "SalesOrders",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ApprovedByTitle",
                schema: "Sales",
                table: "SalesOrders",
                type: "nvarchar(50)",
                maxLength: 50,
                nullable: true);

            // The branch column is nullable, so existing invoices and delivery notes keep NULL and
            // a branch stays optional on new rows.
            migrationBuilder.AddColumn<int>(
                name: "CustomerBranchId",
                schema: "Sales",
                table: "SalesInvoices",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "CustomerBranchId",
                schema: "Sales",
                table: "DeliveryNotes",
                type: "int",
                nullable: true);

            // The indexes are created before the foreign keys. They speed up lookups by branch and
            // the reference checks SQL Server runs when a BusinessPartners row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_SalesInvoices_CustomerBranchId",
                schema: "Sales",
                table: "SalesInvoices",
                column: "CustomerBranchId");

            migrationBuilder.CreateIndex(
                name: "IX_DeliveryNotes_CustomerBranchId",
                schema: "Sales",
                table: "DeliveryNotes",
                column: "CustomerBranchId");

            // Restrict makes deleting a BusinessPartners row fail while any delivery note still
            // references it as a branch, instead of cascading or clearing the column. The invoice
            // key below behaves the same way.
            migrationBuilder.AddForeignKey(
                name: "FK_DeliveryNotes_BusinessPartners_CustomerBranchId",
                schema: "Sales",
                table: "DeliveryNotes",
                column: "CustomerBranchId",
                principalSchema: "MDM",
                principalTable: "BusinessPartners",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_SalesInvoices_BusinessPartners_CustomerBranchId",
                schema: "Sales",
                table: "SalesInvoices",
                column: "CustomerBranchId",
                principalSchema: "MDM",
                principalTable: "BusinessPartners",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign keys go first because SQL Server refuses to drop an index or column that
            // a constraint still depends on.
            migrationBuilder.DropForeignKey(
                name: "FK_DeliveryNotes_BusinessPartners_CustomerBranchId",
                schema: "Sales",
                table: "DeliveryNotes");

            migrationBuilder.DropForeignKey(
                name: "FK_SalesInvoices_BusinessPartners_CustomerBranchId",
                schema: "Sales",
                table: "SalesInvoices");

            migrationBuilder.DropIndex(
                name: "IX_SalesInvoices_CustomerBranchId",
                schema: "Sales",
                table: "SalesInvoices");

            migrationBuilder.DropIndex(
                name: "IX_DeliveryNotes_CustomerBranchId",
                schema: "Sales",
                table: "DeliveryNotes");

            // Dropping these columns discards any approver and branch values stored since Up ran,
            // so rolling back loses that data.
            migrationBuilder.DropColumn(
                name: "ApprovedByContactId",
                schema: "Sales",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "ApprovedByEmail",
                schema: "Sales",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "ApprovedByName",
                schema: "Sales",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "ApprovedByPhone",
                schema: "Sales",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "ApprovedByTitle",
                schema: "Sales",
                table: "SalesOrders");

            migrationBuilder.DropColumn(
                name: "CustomerBranchId",
                schema: "Sales",
                table: "SalesInvoices");

            migrationBuilder.DropColumn(
                name: "CustomerBranchId",
                schema: "Sales",
                table: "DeliveryNotes");
        }
    }
}
