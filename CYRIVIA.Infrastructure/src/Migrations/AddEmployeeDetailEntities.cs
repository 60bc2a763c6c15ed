/*
 * Reverts the employee-detail schema change. EF Core calls the Down override when the database is
 * migrated back past this migration. It first drops four tables from the HR schema, then removes
 * 48 columns from HR.Employees, one operation per column. Each call only records an operation on
 * the MigrationBuilder; EF Core turns the list into PostgreSQL DDL after the method returns, in
 * the order the calls were made. Nothing is copied out beforehand, so rolling back permanently
 * discards every row in those tables and every value in those columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CYRIVIA.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class AddEmployeeDetailEntities : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes its rows, indexes and constraints. Anyone who needs
            // that data must export it before reverting. The schema argument qualifies the name as
            // "HR"."EmployeeDocumentChecklists"; without it, the name would resolve against the
            // model's default schema instead of HR.
            migrationBuilder.DropTable(
                name: "EmployeeDocumentChecklists",
                schema: "HR");

            // The provider quotes identifiers, so table names must match the created tables
            // exactly, case included. A mismatch makes PostgreSQL report a missing relation, and
            // that rollback step fails.
            migrationBuilder.DropTable(
                name: "EmployeeEducations",
                schema: "HR");

            migrationBuilder.DropTable(
                name: "EmployeeEmergencyContacts",
                schema: "HR");

            // This is the last of the four table drops. Everything after it alters the existing
            // Employees table rather than removing whole tables.
            migrationBuilder.DropTable(
                name: "EmployeeFamilyMembers",
                schema: "HR");

            // From here on, each call becomes its own ALTER TABLE "HR"."Employees" DROP COLUMN
            // statement. Schema and table are repeated on every call because each operation stands
            // alone and carries no context from the previous one.
            migrationBuilder.DropColumn(
                name: "Address",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "BankBranch",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "BankName",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "BirthPlace",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "BloodType",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "ChronicDiseases",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "City",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "ContractType",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "DisabilityDegree",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "DisabilityType",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "District",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "DriverLicenseClass",
                schema: "HR",
                table: "Employees");

            // DriverLicenseDate goes together with DriverLicenseClass above. The two are
            // independent columns, so each needs its own drop.
            migrationBuilder.DropColumn(
                name: "DriverLicenseDate",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "EducationLevel",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "EmploymentType",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "FatherName",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "GraduationYear",
                schema: "HR",
                table: "Employees");

            // GrossSalary and NetSalary lose their stored amounts like every other column here.
            // Running the migration forward again recreates the columns empty or with their
            // defaults, not with the old figures.
            migrationBuilder.DropColumn(
                name: "GrossSalary",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "HomePhone",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "IBAN",
                schema: "HR",
                table: "Employees");

            // Dropping IsDisabled does not depend on the DisabilityType and DisabilityDegree drops
            // earlier in the list. Each column goes separately regardless of order, so the list
            // can be reordered without changing the result.
            migrationBuilder.DropColumn(
                name: "IsDisabled",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "LastDepartmentName",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "LastHealthCheckDate",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "LastSchoolName",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "MaritalStatus",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "MilitaryEndDate",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "MilitaryPostponementDate",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "MilitaryStartDate",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "MilitaryStatus",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "MobilePhone",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "MotherName",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "Nationality",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "NetSalary",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "NextHealthCheckDate",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "Notes",
                schema: "HR",
                table: "Employees");

            // NumberOfChildren is an ordinary column on Employees. Removing it leaves the
            // EmployeeFamilyMembers data untouched only in the sense that that table has already
            // been dropped above.
            migrationBuilder.DropColumn(
                name: "NumberOfChildren",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "PaymentMethod",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "PersonalEmail",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "PostalCode",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "SalaryCurrency",
                schema: "HR",
                table: "Employees");

            // Column names are matched verbatim, so these identifiers must keep exactly the
            // spelling they were created with. Renaming them here without renaming them where they
            // are added would break the rollback.
            migrationBuilder.DropColumn(
                name: "SgkIsyeriNo",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "SgkMeslekKodu",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "SgkSigortaKolu",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "TerminationCodeSGK",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "TerminationReason",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "VergiDairesi",
                schema: "HR",
                table: "Employees");

            migrationBuilder.DropColumn(
                name: "VergiNo",
                schema: "HR",
                table: "Employees");

            // This is the final operation. With EF Core's default transaction per migration and
            // PostgreSQL's transactional DDL, a failure on any drop in this method rolls back the
            // whole Down, leaving every table and column as it was before.
            migrationBuilder.DropColumn(
                name: "WorkEmail",
                schema: "HR",
                table: "Employees");
        }
    }
}
