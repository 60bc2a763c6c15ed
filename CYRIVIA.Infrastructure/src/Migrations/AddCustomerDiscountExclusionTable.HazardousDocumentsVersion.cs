/*
 * An Entity Framework Core migration bound to CyriviaDbContext that, in Up, adds compliance, SDS,
 * TDS and status columns to HazardousDocuments, creates the CustomerDiscountExclusions table, and
 * indexes both tables. Down reverses all of it in the opposite order: it drops the new table
 * first, then the HazardousDocuments indexes, then the columns. Up adds each column before any
 * index on it. Down removes each index before its column, because SQL Server refuses to drop a
 * column that an index still uses.
 */
namespace CYRIVIA.Infrastructure.Migrations
{
    using CYRIVIA.Infrastructure.Data;
    using System;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;

    #nullable disable

    /// <inheritdoc />
    [DbContext(typeof(CyriviaDbContext))]
    [Migration("20251207100303_AddCustomerDiscountExclusionTable")]
    public partial class AddCustomerDiscountExclusionTable : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable additions need no default value, so existing HazardousDocuments rows simply
            // read NULL for this column and the other nullable columns below.
            migrationBuilder.AddColumn<string>(
                name: "ComplianceCheckedBy",
                table: "HazardousDocuments",
                type: "nvarchar(450)",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "ComplianceCheckedDate",
                table: "HazardousDocuments",
                type: "datetime2",
                nullable: true);

            // decimal(5,2) keeps two fractional digits and at most three integer digits, so values
            // run from -999.99 to 999.99; 87.5 is stored as 87.50, while 1000 overflows and the
            // write fails.
            migrationBuilder.AddColumn<decimal>(
                name: "ComplianceScore",
                table: "HazardousDocuments",
                type: "decimal(5,2)",
                nullable: true);

            // A non-nullable column added to a table that may already hold rows needs a default;
            // every existing document gets false here, and so does any later insert that omits the
            // column.
            migrationBuilder.AddColumn<bool>(
                name: "HasValidSDS",
                table: "HazardousDocuments",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "HasValidTDS",
                table: "HazardousDocuments",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // nvarchar(max) has no length limit, but SQL Server cannot use such a column as an
            // index key, so this column and RequiredDocuments stay unindexed.
            migrationBuilder.AddColumn<string>(
                name: "NonComplianceReasons",
                table: "HazardousDocuments",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "RequiredDocuments",
                table: "HazardousDocuments",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "SDSExpiryDate",
                table: "HazardousDocuments",
                type: "datetime2",
                nullable: true);

            // The explicit maxLength repeats the 500 in the store type, so the model and the
            // column agree on the limit; longer values fail on write.
            migrationBuilder.AddColumn<string>(
                name: "SDSFilePath",
                table: "HazardousDocuments",
                type: "nvarchar(500)",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "SDSIssueDate",
                table: "HazardousDocuments",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SDSVersion",
                table: "HazardousDocuments",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            // The default of 1 fills Status for every pre-existing row and for any insert that
            // omits it; the meaning of the number lies with whatever code reads Status.
            migrationBuilder.AddColumn<int>(
                name: "Status",
                table: "HazardousDocuments",
                type: "int",
                nullable: false,
                defaultValue: 1);

            migrationBuilder.AddColumn<string>(
                name: "TDSFilePath",
                table: "HazardousDocuments",
                type: "nvarchar(500)",
                maxLength: 500,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "TDSIssueDate",
                table: "HazardousDocuments",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TDSVersion",
                table: "HazardousDocuments",
                type: "nvarchar(20)",
                maxLength: 20,
                nullable: true);

            // The table has no database-side default for ExclusionId, so each insert must bring
            // its own Guid. StartDate and EndDate use the date type, which drops any time of day.
            // Only EndDate may be NULL. CreatedDate falls back to the server's UTC clock when an
            // insert omits it. IsActive defaults to true and IsDeleted to false.
            migrationBuilder.CreateTable(
                name: "CustomerDiscountExclusions",
                columns: table => new
                {
                    ExclusionId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CustomerCode = table.Column<string>(type: "nvarchar(20)", maxLength: 20, nullable: false),
                    StartDate = table.Column<DateTime>(type: "date", nullable: false),
                    EndDate = table.Column<DateTime>(type: "date", nullable: true),
                    Reason = table.Column<string>(type: "nvarchar(500)", maxLength: 500, nullable: true),
                    AppliedBy = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    IsActive = table.Column<bool>(type: "bit", nullable: false, defaultValue: true),
                    CreatedDate = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    CreatedBy = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ModifiedDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ModifiedBy = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    IsDeleted = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    DeletedDate = table.Column<DateTime>(type: "datetime2", nullable: true),
                    DeletedBy = table.Column<string>(type: "nvarchar(450)", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key makes ExclusionId unique and non-null; no other column in
                    // this table is constrained to be unique.
                    table.PrimaryKey("PK_CustomerDiscountExclusions", x => x.ExclusionId);
                });

            // This index and the others on HazardousDocuments are non-unique, so several documents
            // may share a path or Status, and many rows may hold NULL.
            migrationBuilder.CreateIndex(
                name: "IX_HazardousDocuments_SDSFilePath",
                table: "HazardousDocuments",
                column: "SDSFilePath");

            migrationBuilder.CreateIndex(
                name: "IX_HazardousDocuments_Status",
                table: "HazardousDocuments",
                column: "Status");

            migrationBuilder.CreateIndex(
                name: "IX_HazardousDocuments_TDSFilePath",
                table: "HazardousDocuments",
                column: "TDSFilePath");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerDiscountExclusions_CustomerCode",
                table: "CustomerDiscountExclusions",
                column: "CustomerCode");

            // With the columns ordered this way, a query that matches CustomerCode and IsActive
            // exactly and then compares StartDate can seek straight to the range. For example,
            // CustomerCode = 'C1' AND IsActive = 1 AND StartDate <= a given day. A query that
            // leaves out CustomerCode cannot seek on this index.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerDiscountExclusions_CustomerCode_IsActive_StartDate",
                table: "CustomerDiscountExclusions",
                columns: new[] { "CustomerCode", "IsActive", "StartDate" });

            // This index and the next three each cover a single column, so filters on EndDate,
            // IsActive, IsDeleted or StartDate alone can use an index without CustomerCode.
            migrationBuilder.CreateIndex(
                name: "IX_CustomerDiscountExclusions_EndDate",
                table: "CustomerDiscountExclusions",
                column: "EndDate");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerDiscountExclusions_IsActive",
                table: "CustomerDiscountExclusions",
                column: "IsActive");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerDiscountExclusions_IsDeleted",
                table: "CustomerDiscountExclusions",
                column: "IsDeleted");

            migrationBuilder.CreateIndex(
                name: "IX_CustomerDiscountExclusions_StartDate",
                table: "CustomerDiscountExclusions",
                column: "StartDate");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its primary key and all of its indexes, so none of
            // them needs its own DropIndex call.
            migrationBuilder.DropTable(
                name: "CustomerDiscountExclusions");

            // These three indexes must go before SDSFilePath, Status and TDSFilePath are dropped
            // below; otherwise SQL Server rejects the column drops.
            migrationBuilder.DropIndex(
                name: "IX_HazardousDocuments_SDSFilePath",
                table: "HazardousDocuments");

            migrationBuilder.DropIndex(
                name: "IX_HazardousDocuments_Status",
                table: "HazardousDocuments");

            migrationBuilder.DropIndex(
                name: "IX_HazardousDocuments_TDSFilePath",
                table: "HazardousDocuments");

            // Dropping a column discards its data, so running Down and then Up again brings back
            // only the defaults and NULLs, not the earlier values.
            migrationBuilder.DropColumn(
                name: "ComplianceCheckedBy",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "ComplianceCheckedDate",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "ComplianceScore",
                table: "HazardousDocuments");

            // For columns added with a default, such as this one, HasValidTDS and Status, the SQL
            // Server provider first removes the default constraint, which would otherwise block
            // the drop.
            migrationBuilder.DropColumn(
                name: "HasValidSDS",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "HasValidTDS",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "NonComplianceReasons",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "RequiredDocuments",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "SDSExpiryDate",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "SDSFilePath",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "SDSIssueDate",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "SDSVersion",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "Status",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "TDSFilePath",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "TDSIssueDate",
                table: "HazardousDocuments");

            migrationBuilder.DropColumn(
                name: "TDSVersion",
                table: "HazardousDocuments");
        }
    }
}
